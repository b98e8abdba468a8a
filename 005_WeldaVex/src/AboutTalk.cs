using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex;

static class AboutTalk
{
  internal static float Range = 25f;
  internal static float Chance = 0.85f;
  const float NearAngle = 15f; // widest cone, for a body close up
  const float FarAngle = 3.5f;
  internal static float RetortChance = 0.35f;
  internal static float RetortPause = 180f;
  static readonly Dictionary<long, float> RetortAt = new Dictionary<long, float>();
  // the topic last shot at each pal, so the next one steers round and does not repeat
  static readonly Dictionary<long, string> LastTheme = new Dictionary<long, string>();
  // when each pal last hit you / you last hit them — remembered for HitMemory seconds
  static readonly Dictionary<long, float> HitYouAt = new Dictionary<long, float>();
  static readonly Dictionary<long, float> YouHitAt = new Dictionary<long, float>();
  internal static float HitMemory = 60f;

  // a pal hit you — remember when
  internal static void HitYou(Player by)
  {
    if (by != null && by != Player.m_localPlayer) HitYouAt[by.GetPlayerID()] = Time.time;
  }

  // you hit a pal
  internal static void YouHit(Player whom)
  {
    if (whom != null && whom != Player.m_localPlayer) YouHitAt[whom.GetPlayerID()] = Time.time;
  }

  static bool Fresh(Dictionary<long, float> d, long id)
  {
    // True only while the hit is younger than HitMemory; an unknown id counts as not fresh.
    return d.TryGetValue(id, out var t) && Time.time - t < HitMemory;
  }

  static int _blockMask = -1;

  // the player you are looking at, or null if none is near enough and in view
  internal static Player Target(Player p)
  {
    var cam = Utils.GetMainCamera();
    if (p == null || cam == null) return null;
    // what blocks the view between you and the one you look at: the world,
    // the terrain, built pieces
    if (_blockMask < 0)
      _blockMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "Default_small");
    Vector3 at = cam.transform.position, fwd = cam.transform.forward;
    Player best = null;
    float bestAng = float.MaxValue;
    foreach (var c in Player.GetAllPlayers())
    {
      // Dead players and those Shadow flags are never a target.
      if (c == null || c == p || c.IsDead() || Shadow.Flagged(c)) continue;
      if (Vector3.Distance(p.transform.position, c.transform.position) > Range) continue;
      var head = c.GetCenterPoint();
      var to = head - at;
      // Skips a body almost at the camera, where the angle is meaningless.
      if (to.magnitude < 0.5f) continue;
      // the cone narrows when they are far, so distance does not widen the eye
      float limit = Mathf.Clamp(Mathf.Atan2(1.2f, to.magnitude) * Mathf.Rad2Deg, FarAngle, NearAngle);
      float a = Vector3.Angle(fwd, to);
      // Keeps the one nearest the centre of view; the linecast runs only for a better candidate.
      if (a > limit || a >= bestAng) continue;
      // Any hit on the block layers means something stands between the eye and the head.
      if (Physics.Linecast(at, head, _blockMask)) continue;
      best = c;
      bestAng = a;
    }
    return best;
  }

  // a line your raven says about the pal you are looking at, or null.
  // munin picks which raven speaks
  internal static Shot Try(Player p, bool munin)
  {
    if (p == null || Plugin.Instance == null) return null;
    if (Trust.Hostile(Trust.Worn(munin))) return null;
    if (p.GetHealthPercentage() < 0.35f) return null;      // fighting for your own skin
    // NearAngle is passed here as the enemy search range.
    if (BaseAI.HaveEnemyInRange(p, p.transform.position, NearAngle)) return null; // somebody's hitting you
    var c = Target(p);
    if (c == null) return null;
    if (Random.value > Chance) return null;

    var dir = Plugin.Instance.PhraseDir;
    var args = new Dictionary<string, string>();
    args["name"] = p.GetPlayerName();
    args["friend"] = c.GetPlayerName();

    var ok = new List<Theme>();
    // The jitter reuses NearAngle only as a number, giving 0 to 15 points of random score.
    System.Func < float > jitter = () => Random.Range(0f, NearAngle);

    if (c.GetHealthPercentage() < 0.35f)
      ok.Add(new Theme("about_hurt", 100f));
    if (c.InBed())
      ok.Add(new Theme("about_sleep", 95f));
    var hid = c.GetPlayerID();
    if (Fresh(HitYouAt, hid))
      ok.Add(new Theme("about_hityou", 92f));
    if (Fresh(YouHitAt, hid))
      ok.Add(new Theme("about_youhit", 90f));

    var dist = Vector3.Distance(p.transform.position, c.transform.position);
    if (dist < 3f)
      ok.Add(new Theme("about_close", 50f + jitter()));
    if (p.GetStandingOnShip() != null && dist < 12f)
      ok.Add(new Theme("about_ship", 58f + jitter()));

    // the sky: a storm, or else the night
    var envName = EnvMan.instance != null && EnvMan.instance.GetCurrentEnvironment() != null
        ? EnvMan.instance.GetCurrentEnvironment().m_name : "";
    // Storm wins over night; only one of the two sky themes is ever added.
    if (envName.IndexOf("storm", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
        envName.IndexOf("thunder", System.StringComparison.OrdinalIgnoreCase) >= 0)
      ok.Add(new Theme("about_storm", 42f + jitter()));
    else if (EnvMan.IsNight())
      ok.Add(new Theme("about_night", 32f + jitter()));

    // what the pal holds: an axe, a pickaxe, or a weapon
    Skills.SkillType skill;
    var weapon = Held(c, out skill);
    if (weapon != null)
    {
      if (skill == Skills.SkillType.Axes) ok.Add(new Theme("about_axe", 40f + jitter()));
      else if (skill == Skills.SkillType.Pickaxes) ok.Add(new Theme("about_pick", 40f + jitter()));
      else
      {
        args["weapon"] = weapon;
        ok.Add(new Theme("about_weapon", 30f + jitter()));
      }
    }

    // the pal's ravens: one of them, by the name they give it and how famous it is
    int seen = -1;
    string fName = null;
    string fCall = null;
    Nicks.Kind fKind = Nicks.Kind.Simple;
    var ever = new List<int>();
    // ever holds 0 for Hugin and 1 for Munin, only for seats that show a model.
    foreach (var mb in new[] { false, true })
      if (Shoulder.ModelOf(c, mb) != null) ever.Add(mb ? 1 : 0);
    if (ever.Count > 0)
    {
      seen = ever[Random.Range(0, ever.Count)];
      foreach (var i in ever)
        if (Nicks.Of(c, i == 1, out _, out _, out var what) && what > fKind) { seen = i; fKind = what; }
      // With no nick, the raven is named by its kind and counts as Simple.
      if (!Nicks.Of(c, seen == 1, out fName, out fCall, out fKind))
      {
        fName = Plugin.RavenName(seen == 1);
        fKind = Nicks.Kind.Simple;
      }
      args["fraven"] = fName; // the name the pal gives it
      args["fraven_kin"] = Plugin.RavenName(seen == 1); // its kind
      ok.Add(new Theme(fKind == Nicks.Kind.Legend ? "about_raven_legend"
          : fKind == Nicks.Kind.Deed ? "about_raven_gold" : "about_raven",
        (fKind == Nicks.Kind.Legend ? 75f : fKind == Nicks.Kind.Deed ? 65f : 50f) + jitter()));
      // a legend on their shoulder, and none as great on yours
      if (fKind == Nicks.Kind.Legend && (!Nicks.Of(p, munin, out _, out _, out var ownWhat) || ownWhat < Nicks.Kind.Deed))
        ok.Add(new Theme("about_envy", 70f + jitter()));
    }
    else ok.Add(new Theme("about_noraven", 55f + jitter()));

    // how well you know the pal: talks together, and what your raven remembers
    int together = CrossTalk.TalksWith(p, c);
    var theirSpot = RavenSeat.On(p, munin);
    Memory.Mem friend = null, boss = null;
    // Memories are read from your own raven's seat; with no seat, friend and boss stay null.
    if (theirSpot != null)
      foreach (var m in Memory.Load(theirSpot))
      {
        if (m.Kind == "friend" && m.Who == c.GetPlayerName()) friend = m;
        // Of several boss memories naming the pal, the latest day is kept.
        if (m.Kind == "boss" && m.Extra.Contains(c.GetPlayerName()) && (boss == null || m.Day > boss.Day)) boss = m;
      }
    if (together == 0 && friend == null) ok.Add(new Theme("about_new", 60f + jitter()));
    else if (together >= 5) ok.Add(new Theme("about_pals", 55f + jitter()));
    else ok.Add(new Theme("about_known", 40f + jitter()));

    if (friend != null)
    {
      args["since"] = Memory.When(friend.Day);
      ok.Add(new Theme("about_since", 45f + jitter()));
    }

    if (boss != null)
    {
      int bi = System.Array.IndexOf(Strike.Bosses, boss.Who);
      // The boss is used only if it is in Strike.Bosses and has a matching entry in
      // Memory.BossAcc.
      if (bi >= 0 && bi < Memory.BossAcc.Length)
      {
        args["mboss"] = Memory.BossAcc[bi];
        args["m_when"] = Memory.When(boss.Day);
        ok.Add(new Theme("about_boss", 70f + jitter()));
      }
    }

    // what the pal wears on the head
    var hat = Helmet(c);
    if (hat != null)
    {
      args["helmet"] = hat;
      ok.Add(new Theme("about_helmet", 35f + jitter()));
    }
    else ok.Add(new Theme("about_nohelmet", 40f + jitter()));

    ok.Add(new Theme("about_any", 20f + jitter()));

    // steer round what you said LAST time, so a pal you visit twice does not hear the
    // same one back. a high-stakes theme keeps its score
    if (LastTheme.TryGetValue(hid, out var prev))
      foreach (var t in ok) if (t.Tag == prev && t.Score < 90f) t.Score -= 35f;

    ok.Sort((a, b) => b.Score.CompareTo(a.Score));
    // Only the top three survive; jitter of up to 15 lets near scores trade places from one look
    // to the next.
    if (ok.Count > 3) ok.RemoveRange(3, ok.Count - 3); // you pick from the best THREE

    // Level is at least 1, even without a seat.
    int level = theirSpot != null ? Mathf.Max(1, Trust.Level(theirSpot)) : 1;
    bool th = Grammar.Female(p), tf = Grammar.Female(c);
    while (ok.Count > 0)
    {
      int r = Random.Range(0, 100);
      // r in 0..99: 0-59 takes the best (60%), 60-84 the second (25%), 85-99 the third (15%); with
      // fewer themes the roll falls back to the last one there is.
      int pick = r < 60 || ok.Count == 1 ? 0 : r < 85 || ok.Count == 2 ? 1 : 2;
      var line = Composer.ComposeCross(dir, munin, ok[pick].Tag, level, th, tf, args, Voice.Code(theirSpot), true);
      if (!string.IsNullOrEmpty(line))
      {
        LastTheme[hid] = ok[pick].Tag;
        return new Shot
        {
          Target = c, Theme = ok[pick].Tag, Line = line,
          Raven = ok[pick].Tag.StartsWith("about_raven") || ok[pick].Tag == "about_envy" ? seen : -1
        };
      }
      // Removing the picked theme shrinks the list, so the next roll chooses among the ones left;
      // the loop always ends, at worst with null.
      ok.RemoveAt(pick); // no lines of this one's family — try the next, do not say nothing
    }
    return null;
  }

  // the name of what the pal holds in the right hand, or null; skill tells what it is for
  internal static string Held(Player t, out Skills.SkillType skill)
  {
    skill = Skills.SkillType.None;
    try
    {
      var nv = t.GetComponent<ZNetView>();
      if (nv == null || !nv.IsValid() || ObjectDB.instance == null) return null;
      // The held item comes from the networked object data, so it works for other players too; 0
      // means empty hands.
      int hash = nv.GetZDO().GetInt(ZDOVars.s_rightItem, 0);
      if (hash == 0) return null;
      var prefab = ObjectDB.instance.GetItemPrefab(hash);
      var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
      if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) return null;
      var sh = drop.m_itemData.m_shared;
      skill = sh.m_skillType;
      bool isTool = skill == Skills.SkillType.Axes || skill == Skills.SkillType.Pickaxes;
      // a torch, a fishing rod, or a tool that is no axe or pickaxe is not worth a word
      if (sh.m_itemType == ItemDrop.ItemData.ItemType.Torch || skill == Skills.SkillType.Fishing
          || (sh.m_itemType == ItemDrop.ItemData.ItemType.Tool && !isTool)) return null;
      var n = Localization.instance != null ? Localization.instance.Localize(sh.m_name) : sh.m_name;
      // A name still in brackets did not localize and is dropped.
      return string.IsNullOrEmpty(n) || n.StartsWith("[") ? null : n;
    }
    catch { return null; }
  }

  // the name of the head piece the pal wears, or null
  static string Helmet(Player t)
  {
    try
    {
      var nv = t.GetComponent<ZNetView>();
      if (nv == null || !nv.IsValid() || ObjectDB.instance == null) return null;
      int hash = nv.GetZDO().GetInt(ZDOVars.s_helmetItem, 0);
      if (hash == 0) return null;
      var prefab = ObjectDB.instance.GetItemPrefab(hash);
      var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
      if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) return null;
      var n = Localization.instance != null ? Localization.instance.Localize(drop.m_itemData.m_shared.m_name) : drop.m_itemData.m_shared.m_name;
      return string.IsNullOrEmpty(n) || n.StartsWith("[") ? null : n;
    }
    catch { return null; }
  }

  sealed class Theme
  {
    public string Tag; public float Score;
    public Theme(string t, float s) { Tag = t; Score = s; }
  }

  internal sealed class Shot
  {
    public Player Target;
    public string Theme, Line;
    public int Raven = -1; // the pal's raven the line is about, or -1
  }

  // maybe one of the pal's ravens answers the line back; true if it did
  internal static bool Said(Player p, bool munin, Shot shot)
  {
    if (shot == null || shot.Target == null || Plugin.Instance == null) return false;
    var t = shot.Target;
    long hid = t.GetPlayerID();
    // One retort per pal per RetortPause seconds, counted from the last answer actually given.
    if (RetortAt.TryGetValue(hid, out var last) && Time.time - last < RetortPause) return false;

    // which of the pal's ravens can talk
    var said = new List<int>();
    foreach (var i in new[] { false, true })
      if (CrossTalk.CanTalk(t, i)) said.Add(i ? 1 : 0);
    if (said.Count == 0) return false;
    // the more you have talked together, the oftener one answers
    int closeness = CrossTalk.TalksWith(p, t);
    // Odds with the default 0.35: a stranger 0.28, fewer than five talks 0.35, five or more 0.49,
    // plus 0.15 when the line was about a raven that can answer.
    float odds = RetortChance * (closeness == 0 ? 0.8f : closeness < 5 ? 1f : 1.4f);
    if (shot.Raven >= 0 && said.Contains(shot.Raven)) odds += 0.15f;
    if (Random.value > odds) return false;
    // The raven the line was about answers three times in four; otherwise the only talking raven,
    // or a 55/45 pick between the two.
    int pick = shot.Raven >= 0 && said.Contains(shot.Raven) && Random.value < 0.75f ? shot.Raven
      : said.Count == 1 ? said[0] : (Random.value < 0.55f ? 1 : 0);
    var theo = RavenSeat.On(p, munin);
    var A = new CrossTalk.Who { P = p, Munin = munin, Level = theo == null ? 1 : Mathf.Max(1, Trust.Level(theo)) };
    var B = new CrossTalk.Who { P = t, Munin = pick == 1, Level = Mathf.Max(1, Shoulder.LevelOn(t, pick == 1)) };

    // B answers A: the pal's raven replies to yours.
    var line = Back(B, A, shot.Theme);
    if (string.IsNullOrEmpty(line)) return false;

    // The pause is stamped only after a reply was found, so a theme with no lines does not block
    // the next chance.
    RetortAt[hid] = Time.time;
    var who = new List<CrossTalk.Who> { A, B };
    var lines = new List<CrossTalk.Line>
    {
      new CrossTalk.Line { Who = 0, To = 1, Text = shot.Line },
      new CrossTalk.Line { Who = 1, To = 0, Text = line }
    };
    CrossTalk.Script("about", who, lines);
    return true;
  }

  // the answering raven's reply to a theme, from its own family of lines or else the
  // "any" family; null if neither has one
  static string Back(CrossTalk.Who s, CrossTalk.Who to, string theme)
  {
    string tag;
    switch (theme)
    {
      case "about_hurt": tag = "hurt"; break;
      case "about_sleep": tag = "sleep"; break;
      case "about_boss": tag = "boss"; break;
      case "about_raven": case "about_raven_gold": case "about_raven_legend": tag = "raven"; break;
      case "about_new": tag = "new"; break;
      case "about_helmet": case "about_nohelmet": tag = "helmet"; break;
      case "about_pals": tag = "friend"; break;
      case "about_known": case "about_since": tag = "known"; break;
      case "about_axe": case "about_pick": tag = "work"; break;
      case "about_weapon": tag = "weapon"; break;
      case "about_close": tag = "close"; break;
      case "about_ship": tag = "ship"; break;
      case "about_night": case "about_storm": tag = "night"; break;
      case "about_envy": tag = "envy"; break;
      case "about_hityou": case "about_youhit": tag = "hit"; break;
      default: tag = "any"; break;
    }
    var dir = Plugin.Instance.PhraseDir;
    var args = new Dictionary<string, string>();
    args["name"] = s.P.GetPlayerName();        // the answering raven's keeper
    args["friend"] = to.P.GetPlayerName();     // the one spoken to
    args["raven"] = Nicks.Name(to.P, to.Munin);   // the raven spoken to, by name
    args["addr"] = Nicks.Call(to.P, to.Munin);    // the raven spoken to, as it is called
    args["me"] = Nicks.Name(s.P, s.Munin);     // the answering raven's own name
    // Its own theme's family first, then the general one; the first line that composes wins.
    foreach (var fam in new[] { "about_back_" + tag, "about_back_any" })
    {
      var line = Composer.ComposeCross(dir, s.Munin, fam, s.Level,
        Grammar.Female(s.P), Grammar.Female(to.P), args, Voice.CodeOn(s.P, s.Munin), false);
      if (!string.IsNullOrEmpty(line)) return line;
    }
    return null;
  }
}
