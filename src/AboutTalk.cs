/*
 * Picks another player the local player is looking at and scores talk themes about them. The
 * themes draw on health, bed state, recent hits, weather, held gear, ravens, shared history and
 * memories, and one line is composed from one of the three best. Try returns that line as a Shot,
 * and Said may then have one of the target's ravens answer, playing both lines through
 * CrossTalk.Script. HitYou and YouHit store hit timestamps that Try and StruckLately read.
 * LastTheme and RetortAt keep per-target state across calls, which damps repeated themes and
 * spaces out replies.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
  internal static class AboutTalk
  {
    /// <summary>
    /// Widest aim cone in degrees, for near targets. It is also passed to HaveEnemyInRange as a
    /// radius and caps the random score fuzz.
    /// </summary>
    private const float NearAngle = 15f;

    /// <summary>
    /// Narrowest aim cone in degrees, so a far target still needs the view within 3.5°.
    /// </summary>
    private const float FarAngle = 3.5f;

    /// <summary>
    /// Maximum distance between the two players' positions for a target to count.
    /// </summary>
    internal static float Range = 25f;
    /// <summary>
    /// Chance that Try goes on once it has a target; a roll above it aborts.
    /// </summary>
    internal static float Chance = 0.85f;

    /// <summary>
    /// Base reply chance in Said, before the familiarity multiplier and the raven bonus.
    /// </summary>
    internal static float RetortChance = 0.35f;
    /// <summary>
    /// Seconds after a reply during which the same target's ravens don't reply again.
    /// </summary>
    internal static float RetortPause = 180f;
    /// <summary>
    /// Time.time of the last reply, keyed by the target's player ID.
    /// </summary>
    private static readonly Dictionary<long, float> RetortAt =
      new Dictionary<long, float>();

    /// <summary>
    /// Theme last spoken about each target. Try penalises it next time unless its score is 90 or
    /// more.
    /// </summary>
    private static readonly Dictionary<long, string> LastTheme =
      new Dictionary<long, string>();

    /// <summary>
    /// Hits coming from the local player itself are ignored.
    /// </summary>
    internal static void HitYou(Player by)
    {
      if (by != null && by != Player.m_localPlayer)
        HitYouAt[by.GetPlayerID()] = Time.time;
    }
    internal static void YouHit(Player whom)
    {
      if (whom != null && whom != Player.m_localPlayer)
        YouHitAt[whom.GetPlayerID()] = Time.time;
    }

    /// <summary>
    /// True when this player hit the local player less than HitMemory seconds ago.
    /// </summary>
    internal static bool StruckLately(Player by) =>
      by != null && Fresh(HitYouAt, by.GetPlayerID());

    /// <summary>
    /// Seconds for which a recorded hit counts as recent.
    /// </summary>
    internal static float HitMemory = 60f;
    private static readonly Dictionary<long, float> HitYouAt =
      new Dictionary<long, float>();
    private static readonly Dictionary<long, float> YouHitAt =
      new Dictionary<long, float>();
    /// <summary>
    /// Stale entries are never removed; they just fail this test.
    /// </summary>
    private static bool Fresh(Dictionary<long, float> d, long id) =>
      d.TryGetValue(id, out float t) && Time.time - t < HitMemory;

    /// <summary>
    /// Returns the living player closest to the camera's line of sight within Range, or null. The
    /// allowed angle is atan(1.2/dist) clamped to 3.5–15°. At 4 m that gives 15° (raw 16.7°), at 10
    /// m about 6.8°, and at 25 m 3.5° (raw 2.75°). The smallest angle wins, and a player hidden
    /// behind geometry is skipped.
    /// </summary>
    internal static Player Target(Player p)
    {
      Camera cam = Utils.GetMainCamera();
      if (p == null || cam == null) return null;
      // The mask is built once; -1 marks it as not yet built.
      if (_blockMask < 0)
        _blockMask = LayerMask.GetMask(
          "Default", "static_solid", "terrain", "piece", "Default_small");

      Vector3 eye = cam.transform.position;
      Vector3 look = cam.transform.forward;
      Player best = null;
      float bestAngle = float.MaxValue;

      foreach (Player q in Player.GetAllPlayers())
      {
        if (q == null || q == p || q.IsDead() || Shadow.Flagged(q)) continue;
        // Range uses player positions, while the cone uses distance from the camera.
        if (Vector3.Distance(p.transform.position, q.transform.position) > Range)
          continue;

        Vector3 center = q.GetCenterPoint();
        Vector3 to = center - eye;
        float dist = to.magnitude;
        // Points almost at the camera give too short a direction for a useful angle.
        if (dist < 0.5f) continue;

        float aim = Mathf.Clamp(
          Mathf.Atan2(1.2f, dist) * Mathf.Rad2Deg, FarAngle, NearAngle);
        float off = Vector3.Angle(look, to);
        if (off > aim) continue;
        // The cheap angle tests run first, so the linecast only runs for a candidate that would
        // beat the current best.
        if (off >= bestAngle) continue;

        if (Physics.Linecast(eye, center, _blockMask)) continue;

        best = q;
        bestAngle = off;
      }
      return best;
    }

    private static int _blockMask = -1;

    /// <summary>
    /// Builds a remark by the speaker's raven (munin selects the seat) about the player in view, or
    /// returns null. Hurt (100), sleep (95), hityou (92) and youhit (90) have fixed scores. Every
    /// other theme gets a base score plus 0–15 of fuzz, so close themes reorder between calls.
    /// </summary>
    internal static Shot Try(Player p, bool munin)
    {
      if (p == null || Plugin.Instance == null) return null;
      if (Trust.Hostile(Trust.Worn(munin))) return null;

      // The speaker needs at least 35% health, and no enemies within 15 units.
      if (p.GetHealthPercentage() < 0.35f) return null;
      if (BaseAI.HaveEnemyInRange(p, p.transform.position, NearAngle)) return null;

      Player target = Target(p);
      if (target == null) return null;
      // Read before the Chance roll but only used for about_hurt.
      bool hurt = target.GetHealthPercentage() < 0.35f;
      if (UnityEngine.Random.value > Chance) return null;

      string dir = Plugin.Instance.PhraseDir;

      var vars = new Dictionary<string, string>();
      vars["name"] = p.GetPlayerName();
      vars["friend"] = target.GetPlayerName();

      var cands = new List<Theme>();
      float Fuzz() => UnityEngine.Random.Range(0f, NearAngle);

      if (hurt)
        cands.Add(new Theme("about_hurt", 100f));

      if (target.InBed())
        cands.Add(new Theme("about_sleep", 95f));

      long tgtId = target.GetPlayerID();
      if (Fresh(HitYouAt, tgtId))
        cands.Add(new Theme("about_hityou", 92f));
      if (Fresh(YouHitAt, tgtId))
        cands.Add(new Theme("about_youhit", 90f));

      float dist =
        Vector3.Distance(p.transform.position, target.transform.position);
      if (dist < 3f)
        cands.Add(new Theme("about_close", 50f + Fuzz()));

      if (p.GetStandingOnShip() != null && dist < 12f)
        cands.Add(new Theme("about_ship", 58f + Fuzz()));

      string env = EnvMan.instance != null &&
        EnvMan.instance.GetCurrentEnvironment() != null
          ? EnvMan.instance.GetCurrentEnvironment().m_name
          : "";
      // Storm or thunder takes precedence over night; only one of the two themes is added.
      if (env.IndexOf("storm", StringComparison.OrdinalIgnoreCase) >= 0 ||
          env.IndexOf("thunder", StringComparison.OrdinalIgnoreCase) >= 0)
        cands.Add(new Theme("about_storm", 42f + Fuzz()));
      else if (EnvMan.IsNight())
        cands.Add(new Theme("about_night", 32f + Fuzz()));

      // Axes and pickaxes give work themes. Any other accepted item gives the weapon theme, with
      // its name in vars.
      if (Held(target, out var heldSkill) is string held)
      {
        if (heldSkill == Skills.SkillType.Axes)
          cands.Add(new Theme("about_axe", 40f + Fuzz()));
        else if (heldSkill == Skills.SkillType.Pickaxes)
          cands.Add(new Theme("about_pick", 40f + Fuzz()));
        else
        {
          vars["weapon"] = held;
          cands.Add(new Theme("about_weapon", 30f + Fuzz()));
        }
      }

      int fr = -1;
      string fname = null, fcall = null;
      Nicks.Kind kind = Nicks.Kind.Simple;

      var seats = new List<int>();   // 0 = Hugin, 1 = Munin
      // Collects the seats where the target shows a raven model.
      foreach (bool m in new[] { false, true })
        if (Shoulder.ModelOf(target, m) != null)
          seats.Add(m ? 1 : 0);

      if (seats.Count > 0)
      {
        // A random seat is the default. The loop then switches to the seat whose nickname kind
        // ranks highest above Simple, keeping the earlier seat on ties.
        fr = seats[UnityEngine.Random.Range(0, seats.Count)];
        foreach (int s in seats)
          if (Nicks.Of(target, s == 1, out _, out _, out Nicks.Kind seatKind) &&
              seatKind > kind)
          {
            fr = s;
            kind = seatKind;
          }

        // If the chosen seat has no nickname, the kin raven name is used and kind falls back to
        // Simple.
        if (!Nicks.Of(target, fr == 1, out fname, out fcall, out kind))
        {
          fname = Plugin.RavenName(fr == 1);
          kind = Nicks.Kind.Simple;
        }
        vars["fraven"] = fname;
        vars["fraven_kin"] = Plugin.RavenName(fr == 1);

        cands.Add(new Theme(
          kind == Nicks.Kind.Legend ? "about_raven_legend" :
          kind == Nicks.Kind.Deed ? "about_raven_gold" : "about_raven",
          (kind == Nicks.Kind.Legend ? 75f :
           kind == Nicks.Kind.Deed ? 65f : 50f) + Fuzz()));

        // Envy is added when the target's raven is a Legend and the speaker's raven has no
        // nickname or a lower kind. This relies on the enum's numeric order.
        if (kind == Nicks.Kind.Legend &&
            (!Nicks.Of(p, munin, out _, out _, out Nicks.Kind mine) ||
             mine < Nicks.Kind.Legend))
          cands.Add(new Theme("about_envy", 70f + Fuzz()));
      }
      else
        cands.Add(new Theme("about_noraven", 55f + Fuzz()));

      // An opinion scores 88 for hate, 80 for adore and 72 for any other tag returned.
      string opinion = People.AboutTheme(p, munin, target);
      if (opinion != null)
        cands.Add(new Theme(opinion,
          (opinion == "about_hate" ? 88f :
           opinion == "about_adore" ? 80f : 72f) + Fuzz()));

      if (Bonds.FriendOf(p, munin, target, out bool bondMicko))
      {
        vars["bond_raven"] = Nicks.Name(target, bondMicko);
        cands.Add(new Theme("about_bond_friend", 74f + Fuzz()));
      }

      if (JointPlay.RecordWith(p, munin, target, out bool chaseMicko, out int wins,
                               out int losses))
      {
        vars["chase_raven"] = Nicks.Name(target, chaseMicko);
        vars["wins"] = wins.ToString();
        vars["losses"] = losses.ToString();
        cands.Add(new Theme(
          wins > losses ? "about_chase_lead" :
          wins < losses ? "about_chase_behind" : "about_chase_even",
          62f + Fuzz()));
      }

      int talked = CrossTalk.TalksWith(p, target);
      var tied = RavenSeat.On(p, munin);
      Memory.Mem meFriend = null;
      Memory.Mem meBoss = null;
      if (tied != null)
        foreach (var m in Memory.Load(tied))
        {
          // A friend memory must match the target's name exactly. A boss memory only has to
          // contain it in Extra, and the one with the highest Day is kept.
          if (m.Kind == "friend" && m.Who == target.GetPlayerName())
            meFriend = m;
          if (m.Kind == "boss" && m.Extra.Contains(target.GetPlayerName()) &&
              (meBoss == null || m.Day > meBoss.Day))
            meBoss = m;
        }

      // No talks and no friend memory gives about_new, and five or more talks gives about_pals.
      // Everything else gives about_known, including zero talks with a friend memory.
      if (talked == 0 && meFriend == null)
        cands.Add(new Theme("about_new", 60f + Fuzz()));
      else if (talked >= 5)
        cands.Add(new Theme("about_pals", 55f + Fuzz()));
      else
        cands.Add(new Theme("about_known", 40f + Fuzz()));

      if (meFriend != null)
      {
        vars["since"] = Memory.When(meFriend.Day);
        cands.Add(new Theme("about_since", 45f + Fuzz()));
      }

      if (meBoss != null)
      {
        // The boss theme needs the boss in Strike.Bosses, and that same index must exist in
        // Memory.BossAcc.
        int bi = Array.IndexOf(Strike.Bosses, meBoss.Who);
        if (bi >= 0 && bi < Memory.BossAcc.Length)
        {
          vars["mboss"] = Memory.BossAcc[bi];
          vars["m_when"] = Memory.When(meBoss.Day);
          cands.Add(new Theme("about_boss", 70f + Fuzz()));
        }
      }

      string head = Helmet(target);
      if (head != null)
      {
        vars["helmet"] = head;
        cands.Add(new Theme("about_helmet", 35f + Fuzz()));
      }
      else
        cands.Add(new Theme("about_nohelmet", 40f + Fuzz()));

      cands.Add(new Theme("about_any", 20f + Fuzz()));

      // The theme last used for this target loses 35 points unless it scored 90 or more, so urgent
      // themes can repeat. Example: about_any at 20+12=32 drops to -3, below every other theme
      // added here.
      if (LastTheme.TryGetValue(tgtId, out string last))
        foreach (var c in cands)
          if (c.Tag == last && c.Score < 90f) c.Score -= 35f;

      cands.Sort((a, b) => b.Score.CompareTo(a.Score));
      if (cands.Count > 3) cands.RemoveRange(3, cands.Count - 3);

      // Trust level is at least 1, and exactly 1 when no raven seat is found.
      int tlvl = tied != null ? Mathf.Max(1, Trust.Level(tied)) : 1;
      bool f1 = Grammar.Female(p), f2 = Grammar.Female(target);

      while (cands.Count > 0)
      {
        // The top candidate is picked 60% of the time, the second 25% and the third 15%. With
        // fewer candidates, a pick past the end falls back to the last index; with two, r 0–59
        // picks 0 and 60–99 picks 1.
        int r = UnityEngine.Random.Range(0, 100);
        int pick = r < 60 || cands.Count == 1 ? 0 :
                   r < 85 || cands.Count == 2 ? 1 : 2;
        string line = Composer.ComposeCross(dir, munin, cands[pick].Tag,
          tlvl, f1, f2, vars, Voice.Code(tied), true);
        // An empty line drops that candidate and the roll repeats on the rest. Null is returned
        // only after all kept themes fail.
        if (!string.IsNullOrEmpty(line))
        {
          // State changes only on success, so a failed attempt leaves the repeat damping alone.
          LastTheme[tgtId] = cands[pick].Tag;
          People.OnThought(target, munin, cands[pick].Tag);
          // Raven names the chosen seat only for raven-nickname and envy themes, so Said can
          // prefer that raven; otherwise it stays -1.
          return new Shot
          {
            Target = target, Theme = cands[pick].Tag, Line = line,
            Raven = cands[pick].Tag.StartsWith("about_raven") ||
                    cands[pick].Tag == "about_envy" ? fr : -1
          };
        }
        cands.RemoveAt(pick);
      }
      return null;
    }

    /// <summary>
    /// Returns the localized name of the item in the target's right hand, read from its ZDO, and
    /// puts its skill type in skill. It returns null for an empty hand, torches, fishing gear,
    /// tools other than axes and pickaxes, prefabs it can't find, and names that are empty or start
    /// with "[". Any exception also gives null.
    /// </summary>
    internal static string Held(Player t, out Skills.SkillType skill)
    {
      // skill is set before the try so every return path leaves it defined. It can still hold an
      // excluded item's skill when null is returned.
      skill = Skills.SkillType.None;
      try
      {
        ZNetView z = t.GetComponent<ZNetView>();
        if (z == null || !z.IsValid() || ObjectDB.instance == null) return null;
        int hash = z.GetZDO().GetInt(ZDOVars.s_rightItem, 0);
        if (hash == 0) return null;

        GameObject prefab = ObjectDB.instance.GetItemPrefab(hash);
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || drop.m_itemData == null ||
            drop.m_itemData.m_shared == null) return null;

        ItemDrop.ItemData.SharedData s = drop.m_itemData.m_shared;
        skill = s.m_skillType;
        bool tool = skill == Skills.SkillType.Axes ||
                    skill == Skills.SkillType.Pickaxes;
        if (s.m_itemType == ItemDrop.ItemData.ItemType.Torch ||
            skill == Skills.SkillType.Fishing ||
            (s.m_itemType == ItemDrop.ItemData.ItemType.Tool && !tool))
          return null;

        // Uses the raw shared name when Localization is not ready.
        string name = Localization.instance != null
          ? Lang.Game(s.m_name) : s.m_name;
        return string.IsNullOrEmpty(name) || name.StartsWith("[") ? null : name;
      }
      catch { return null; }
    }

    /// <summary>
    /// Same lookup as Held but for the helmet slot, with no item-type filter.
    /// </summary>
    private static string Helmet(Player t)
    {
      try
      {
        ZNetView z = t.GetComponent<ZNetView>();
        if (z == null || !z.IsValid() || ObjectDB.instance == null) return null;
        int hash = z.GetZDO().GetInt(ZDOVars.s_helmetItem, 0);
        if (hash == 0) return null;

        GameObject prefab = ObjectDB.instance.GetItemPrefab(hash);
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || drop.m_itemData == null ||
            drop.m_itemData.m_shared == null) return null;

        string name = Localization.instance != null
          ? Lang.Game(drop.m_itemData.m_shared.m_name) : drop.m_itemData.m_shared.m_name;
        return string.IsNullOrEmpty(name) || name.StartsWith("[") ? null : name;
      }
      catch { return null; }
    }

    /// <summary>
    /// Decides whether one of the target's ravens answers a Shot and, if so, plays remark and reply
    /// as a script. It returns true only then. The chance is 0.35 × 0.8 = 0.28 with no past talks,
    /// or 0.35 × 1.4 + 0.15 = 0.64 after five or more talks when the named raven can talk.
    /// </summary>
    internal static bool Said(Player p, bool munin, Shot shot)
    {
      if (shot == null || shot.Target == null || Plugin.Instance == null) return false;
      Player s = shot.Target;
      long id = s.GetPlayerID();
      // The pause applies per target, whoever is speaking.
      if (RetortAt.TryGetValue(id, out float last) &&
          Time.time - last < RetortPause) return false;

      var can = new List<int>();
      foreach (bool m in new[] { false, true })
        if (CrossTalk.CanTalk(s, m)) can.Add(m ? 1 : 0);
      if (can.Count == 0) return false;

      int talked = CrossTalk.TalksWith(p, s);
      float chance = RetortChance *
        (talked == 0 ? 0.8f : talked < 5 ? 1f : 1.4f);
      if (shot.Raven >= 0 && can.Contains(shot.Raven)) chance += 0.15f;
      if (UnityEngine.Random.value > chance) return false;

      // The raven named in the remark answers 75% of the time if it can talk. Otherwise the only
      // seat that can talk answers, and when both can, Munin answers 55% of the time.
      int raven;
      if (shot.Raven >= 0 && can.Contains(shot.Raven) &&
          UnityEngine.Random.value < 0.75f)
        raven = shot.Raven;
      else if (can.Count == 1)
        raven = can[0];
      else
        raven = UnityEngine.Random.value < 0.55f ? 1 : 0;
      bool munin2 = raven == 1;

      var me = RavenSeat.On(p, munin);
      var who = new CrossTalk.Who
      {
        P = p, Munin = munin,
        Level = me != null ? Mathf.Max(1, Trust.Level(me)) : 1
      };

      // The replier's level comes from the target's shoulder seat, with a floor of 1.
      var her = new CrossTalk.Who
      {
        P = s, Munin = munin2, Level = Mathf.Max(1, Shoulder.LevelOn(s, munin2))
      };

      string reply = Back(her, who, shot.Theme);
      if (string.IsNullOrEmpty(reply)) return false;
      // The pause starts only once a reply exists, so a failed compose doesn't block the next
      // remark.
      RetortAt[id] = Time.time;

      // Who and To index this list, with the speaker at 0 and the replier at 1.
      CrossTalk.Script("about",
        new List<CrossTalk.Who> { who, her },
        new List<CrossTalk.Line>
        {
          new CrossTalk.Line {Who = 0, To = 1, Text = shot.Line},
          new CrossTalk.Line {Who = 1, To = 0, Text = reply},
        });
      return true;
    }

    /// <summary>
    /// Maps a theme to a reply topic and tries that topic's tag, then about_back_any. Unlisted
    /// themes such as about_hate, about_noraven and about_any map to "any". Returns null if neither
    /// tag gives a line.
    /// </summary>
    private static string Back(CrossTalk.Who s, CrossTalk.Who to, string theme)
    {
      string topic;
      switch (theme)
      {
        case "about_hurt":
          topic = "hurt";
          break;
        case "about_sleep":
          topic = "sleep";
          break;
        case "about_boss":
          topic = "boss";
          break;
        case "about_raven":
        case "about_raven_gold":
        case "about_raven_legend":
        case "about_chase_lead":
        case "about_chase_behind":
        case "about_chase_even":
          topic = "raven";
          break;
        case "about_new":
          topic = "new";
          break;
        case "about_helmet":
        case "about_nohelmet":
          topic = "helmet";
          break;
        case "about_pals":
        case "about_bond_friend":
        case "about_respect":
        case "about_adore":
          topic = "friend";
          break;
        case "about_known":
        case "about_since":
          topic = "known";
          break;
        case "about_axe":
        case "about_pick":
          topic = "work";
          break;
        case "about_weapon":
          topic = "weapon";
          break;
        case "about_close":
          topic = "close";
          break;
        case "about_ship":
          topic = "ship";
          break;
        case "about_night":
        case "about_storm":
          topic = "night";
          break;
        case "about_envy":
          topic = "envy";
          break;
        case "about_hityou":
        case "about_youhit":
          topic = "hit";
          break;
        default:
          topic = "any";
          break;
      }

      string dir = Plugin.Instance.PhraseDir;
      var vars = new Dictionary<string, string>();
      vars["name"] = s.P.GetPlayerName();
      vars["friend"] = to.P.GetPlayerName();
      // raven and addr refer to the speaker's raven, the one being answered; me is the replier's
      // own name.
      vars["raven"] = Nicks.Name(to.P, to.Munin);
      vars["addr"] = Nicks.Call(to.P, to.Munin);
      vars["me"] = Nicks.Name(s.P, s.Munin);

      foreach (string tag in new[] { "about_back_" + topic, "about_back_any" })
      {
        string line = Composer.ComposeCross(dir, s.Munin, tag, s.Level,
          Grammar.Female(s.P), Grammar.Female(to.P), vars,
          Voice.CodeOn(s.P, s.Munin), false);
        if (!string.IsNullOrEmpty(line)) return line;
      }
      return null;
    }

    /// <summary>
    /// Result of Try. Raven holds the seat the line names, or -1 when it names none.
    /// </summary>
    internal sealed class Shot
    {
      public Player Target;
      public string Theme;
      public string Line;
      public int Raven = -1;
    }

    /// <summary>
    /// Score is mutable so Try can apply the repeat penalty after scoring.
    /// </summary>
    private sealed class Theme
    {
      public string Tag;
      public float Score;
      public Theme(string t, float s) { Tag = t; Score = s; }
    }
  }
}
