/*
 * Registers story conditions, plus the action `stamp`, with the StoryCond and StoryActions
 * registries. Each entry is a Kind: a dry description, usage text, an optional Check over the
 * argument array that returns an error string or null, a Test over the player and the arguments,
 * and sometimes a Why that explains a failure. The same class also measures live play time. Count
 * gathers seconds in memory and moves whole seconds into the played_s variable. Played, `since`,
 * `played` and `stamp` read the sum. The `before` condition shares one cached spot search through
 * BeforeOf.
 */
using System;
using UnityEngine;

namespace WeldaVex
{
  internal static class StoryTrackConds
  {
    // played_s: the character's seconds of live, unpaused play. The stored number grows
    // from Count; Played adds the unsaved seconds. Pauses and idle time don't count.
    internal const string PlayedVar = "played_s";

    internal static float BeforeEvery = 2f; // how often «before» searches for the thing again, at most

    /// <summary>
    /// Set by the first Register call, so repeated calls register nothing twice.
    /// </summary>
    private static bool _done;
    /// <summary>
    /// Starts far in the past, so even a first query with a null thing sees a stale cache and runs
    /// the search.
    /// </summary>
    private static float _beforeAt = -99f;
    /// <summary>
    /// Fractional seconds counted but not yet written to played_s; Count adds to it and Played
    /// reads it.
    /// </summary>
    private static float _unsaved;
    /// <summary>
    /// Earliest Time.time of the next flush; zero lets the first flush happen once a whole second
    /// has gathered.
    /// </summary>
    private static float _saveAt;
    private static string _beforeOf;
    private static bool _beforeOk;
    private static Vector3 _beforeMid, _beforeWay;

    // «before <thing>»: the spot in front of the thing and the unit pointing out of it.
    // The search runs at most every BeforeEvery and keeps its answer for the last thing
    // asked about.
    private static bool BeforeOf(string thing, out Vector3 mid, out Vector3 way)
    {
      // Searches again when the thing differs from the cached one or the answer is older than
      // BeforeEvery. With BeforeEvery 2, queries at 10.0 and 11.5 share one search and a query at
      // 12.1 searches again. Two things asked alternately search on every call.
      if (thing!=_beforeOf || Time.time-_beforeAt>BeforeEvery)
      {
        _beforeOf=thing; _beforeAt=Time.time;
        // A failed search is cached too, so a missing thing is not looked up again until the cache
        // goes stale.
        _beforeOk=StoryWhere.Before(thing, out _beforeMid, out _beforeWay);
      }
      mid=_beforeMid; way=_beforeWay;
      return _beforeOk;
    }

    /// <summary>
    /// For example, `stamp foo` and `since foo` both use the variable at_foo.
    /// </summary>
    private static string StampVar(string stamp) { return "at_"+stamp; }

    internal static void Register()
    {
      if (_done) return;
      _done=true;
      // Module conditions are registered before the ones below.
      StoryModules.Conds();

      StoryCond.Register("world", new StoryCond.Kind {
        Dry="world world:{1}", Usage="world <назва>   (світовий прапорець сюжету)", Min=1,
        World=true,
        Check=(a) => { return Story.GoodName(a[1])?null:"погана назва «"+a[1]+"»"; },
        Test=(p,a) => StoryWorld.Flag(a[1])
      });
      StoryCond.Register("wvar", new StoryCond.Kind {
        Dry="world wvar:{1}", Usage="wvar <назва> [>=|<|…] N   (світове число)", Min=2,
        World=true,
        Check=(a) => { return Story.GoodName(a[1])?StoryCond.CmpCheck(a, 2):"погана назва «"+a[1]+"»"; },
        Test=(p,a) => StoryCond.Compare(StoryWorld.Var(a[1]), a, 2)
      });
      StoryCond.Register("chose", new StoryCond.Kind {
        Dry="me chose:{1}", Usage="chose <вибір> [шлях]   (яким шляхом гравець пішов; без шляху — чи вибрав узагалі)", Min=1,
        Check=(a) => { return Story.GoodName(a[1])?null:"погана назва «"+a[1]+"»"; },
        Test=(p,a) => { string s=StoryQuests.Chosen(p, a[1]); return a.Length>2?s==a[2]:s.Length>0; }
      });
      StoryCond.Register("step", new StoryCond.Kind {
        Dry="step", Usage="step <квест> <етап>   (гравець зараз на цьому етапі квесту)", Min=2,
        Check=(a) => { return Story.GoodName(a[1])&&Story.GoodName(a[2])?null:"погана назва «"+a[1]+" "+a[2]+"»"; },
        Test=(p,a) => StoryQuests.IsAt(p, a[1], a[2])
      });
      StoryCond.Register("quest", new StoryCond.Kind {
        Dry="quest", Usage="quest <id> [done|active|failed|started]   (без стану: done; квест сервера читає світ)", Min=1,
        Check=(a) => a.Length>2&&Array.IndexOf(new string[] { "done", "active", "failed", "started" }, a[2])<0?"стан квесту: done | active | failed | started":null,
        Test=(p,a) => { string want=a.Length>2?a[2]:"done", now=StoryQuests.StateOf(p, a[1]);
                        return want=="started"?now.Length>0:now==want; }
      });
      StoryCond.Register("played", new StoryCond.Kind {
        Dry="free", Usage="played [>=|<|…] N   (хвилин живої гри цим персонажем)", Min=1,
        Check=(a) => StoryCond.CmpCheck(a, 1),
        Test=(p,a) => StoryCond.Compare(Played(p)/60, a, 1)
      });
      StoryCond.Register("before", new StoryCond.Kind {
        Dry="at {1}", Usage="before <річ> [метрів=6] [пів-ширини=2]   (прямо перед нею, із зовнішнього боку)", Min=1,
        Check=(a) => a.Length>2&&Errands.I(a[2], -1)<1||a.Length>3&&Errands.I(a[3], -1)<1?"before: метри — числа від 1":null,
        Test=(p,a) => { float near=a.Length>2?Errands.I(a[2], 6):6f, half=a.Length>3?Errands.I(a[3], 2):2f;
                        Vector3 at;
                        // A cheap distance gate runs before the cached spot search: the player
                        // must be within near+half+2 metres of the thing, 10 m with the defaults.
                        if (!StoryWhere.Find(a[1], out at)||Utils.DistanceXZ(at, p.transform.position)>near+half+2f) return false;
                        Vector3 mid, way;
                        if (!BeforeOf(a[1], out mid, out way)) return false;
                        // Height is dropped so only the ground-plane offset from the front spot
                        // counts.
                        Vector3 d=p.transform.position-mid; d.y=0f;
                        float along=Vector3.Dot(d, way);
                        // along is the distance outward from the front spot, and the cross product
                        // gives the sideways axis. With the defaults, a player 4 m out and 1.5 m
                        // to the side passes; 7 m out, or 3 m to the side, fails.
                        return along>=0f&&along<=near&&Mathf.Abs(Vector3.Dot(d, Vector3.Cross(Vector3.up, way)))<=half; }
      });
      StoryCond.Register("near", new StoryCond.Kind {
        Dry="at {1}", Usage="near <місце> [метрів=15]   (hall, hall.<назва>, місце автора)", Min=1,
        Check=(a) => a.Length>2&&Errands.I(a[2], -1)<1?"near: метри — число від 1":null,
        Test=(p,a) => { Vector3 at; float r=a.Length>2?Errands.I(a[2], 15):15f;
                        return StoryWhere.Find(a[1], out at)&&Utils.DistanceXZ(at, p.transform.position)<=r; }
      });
      StoryCond.Register("npcclip", new StoryCond.Kind {
        Dry="free", Usage="npcclip <хто> <кліп>   (цей кліп чи його частина зараз на людині)", Min=2,
        Test=(p,a) => StoryHold.InClip(Npcs.Find(a[1]), a[2])
      });
      StoryCond.Register("npcprop", new StoryCond.Kind {
        Dry="free", Usage="npcprop <хто>   (людина зараз тримає річ у руці чи на руці: своя річ або річ сцени; та, що лежить на землі, — ні)", Min=1,
        Test=(p,a) => StoryProps.InHand(Npcs.Find(a[1]))
      });
      StoryCond.Register("npcat", new StoryCond.Kind {
        Dry="free", Usage="npcat <місце> [метрів]   (людина, з якою говориш, зараз у цьому місці: без метрів — на його землі за кресленням; річ чи мітка без метрів — 15 м)", Min=1,
        Check=(a) => a.Length>2&&Errands.I(a[2], -1)<1?"npcat: метри — число від 1":null,
        Test=(p,a) => { NpcActor him=NpcTalk.Him; if (him==null) return false;
                        string mark;
                        Loc where=StoryWhere.Place(a[1], out mark);
                        // A bare place with no mark and no meters is tested against its planned
                        // ground. Any other case falls back to a radius, 15 m by default.
                        if (where!=null&&mark.Length==0&&a.Length<=2) return where.Holds(him.transform.position);
                        Vector3 at; float r=a.Length>2?Errands.I(a[2], 15):15f;
                        return StoryWhere.Find(a[1], out at)&&Utils.DistanceXZ(at, him.transform.position)<=r; }
      });
      StoryCond.Register("calm", new StoryCond.Kind {
        Dry="free", Usage="calm   (жива, не в підземеллі, не спить, не б'ється, не на кораблі, не будує, не біля станка, не сидить, вікна закриті)",
        Test=(p,a) => Calm(p), Why=(p,a) => WhyNotCalm(p)
      });
      StoryCond.Register("inside", new StoryCond.Kind {
        Dry="at {1}", Usage="inside <місце>   (гравець у будівлі цього місця: стоїть на її підлозі й під її дахом; поруч під виступом даху — ні)", Min=1,
        Test=(p,a) => Inside(p, a[1])
      });
      StoryCond.Register("touched", new StoryCond.Kind {
        Dry="moment", Usage="touched <місце.назва>   (гравець щойно натиснув E на цій сюжетній речі: сцена, що чекає дотику, «until touched …»)", Min=1,
        Test=(p,a) => LocTouch.UsedKey==a[1]&&Time.time-LocTouch.UsedAt<2f
      });
      StoryCond.Register("sky", new StoryCond.Kind {
        Dry="free", Usage="sky   (над головою небо: не під дахом, не в підземеллі)",
        Test=(p,a) => !Senses.Indoors&&!Senses.Underground,
        Why=(p,a) => Senses.Underground?"у підземеллі":"під дахом"
      });
      StoryCond.Register("since", new StoryCond.Kind {
        Dry="after stamp:{1}", Usage="since <мітка> [>=|<|…] N   (хвилин живої гри від дії «stamp <мітка>»; без мітки — ні)", Min=2,
        Check=(a) => Story.GoodName(a[1])?StoryCond.CmpCheck(a, 2):"погана назва «"+a[1]+"»",
        Test=(p,a) => { int at=Story.Var(p, StampVar(a[1])); return at>0&&StoryCond.Compare((Played(p)-at)/60, a, 2); },
        Why=(p,a) => { int at=Story.Var(p, StampVar(a[1])); return at>0?"минуло "+((Played(p)-at)/60)+" хв":"мітки «"+a[1]+"» нема"; }
      });
      StoryActions.Register("stamp", new StoryActions.Kind {
        Dry="set me stamp:{1}", Usage="stamp <мітка>   (запам'ятати хвилину живої гри: умова «since <мітка> N»)", Min=1,
        Check=(a) => Story.GoodName(a[1])?null:"погана назва «"+a[1]+"»",
        Do=(p,q,w,rest) => { Story.SetVar(p, StampVar(w[1]), Mathf.Max(1, Played(p)), false); return null; }
      });

      StoryCond.Register("placed", new StoryCond.Kind {
        Dry="world placed:{1} : the world places it by itself", Usage="placed <місце>   (світ уже вибрав, де воно стоїть — збудоване чи ще ні)", Min=1, World=true,
        Check=(a) => PlaceCheck(a[1]), Test=(p,a) => { Vector3 at; Quaternion rot;
                                                       // True when the place exists and Where gives it a
                                                       // position and rotation.
                                                       Loc where=Locs.Get(a[1]); return where!=null&&where.Where(out at, out rot); }
      });
      StoryCond.Register("gate", new StoryCond.Kind {
        Dry="world gate:{1}={2}", Usage="gate <місце> open|shut   (головна брама місця, рядок gate: — її власний ключ світу)", Min=2, World=true,
        Check=(a) => PlaceCheck(a[1])??((a[2]=="open"||a[2]=="shut")?null:"gate <місце> open|shut"),
        Test=(p,a) => LocState.GateOpenOf(Locs.Get(a[1]))==(a[2]=="open")
      });
      StoryCond.Register("hearth", new StoryCond.Kind {
        Dry="world hearth:{1} : a player lights the place's hearth (its «hearthwait:» may forbid it)", Usage="hearth <місце> [>=|<|…] N   (вогнище місця: 0 холодне, 1 Хель, 2 Варти)", Min=2, World=true,
        Check=(a) => PlaceCheck(a[1])??StoryCond.CmpCheck(a, 2),
        Test=(p,a) => StoryCond.Compare(LocHearth.LevelOf(Locs.Get(a[1])), a, 2)
      });
      StoryCond.Register("state", new StoryCond.Kind {
        Dry="world state:{1} : the place's own «becomes:» rules", Usage="state <місце> [>=|<|…] N[.K]   (стан місця й субстан: 1.2 — «закинута · розпалена»)", Min=2, World=true,
        Check=(a) => PlaceCheck(a[1])??StateCheck(a),
        Test=(p,a) => StateTest(Locs.Get(a[1]), a)
      });
      StoryCond.Register("been", new StoryCond.Kind {
        Dry="me been:{1} : he walks in", Usage="been <місце>   (гравець уже стояв на землі цього місця)", Min=1,
        Check=(a) => PlaceCheck(a[1]),
        Test=(p,a) => { Loc where=Locs.Get(a[1]); return where!=null&&Story.Flag(p, BeenFlag(where)); }
      });
      StoryCond.Register("lived", new StoryCond.Kind {
        Dry="lived", Usage="lived <квест>.<етап>[.<шлях>]   (цей запис уже є у власному літописі: етап чи шлях із saga: пройдено)", Min=1,
        Check=(a) => Story.GoodName(a[1])&&a[1].IndexOf('.')>0?null:"lived <квест>.<етап>[.<шлях>]",
        Test=(p,a) => p!=null&&Story.Of(p).Saga.Contains(a[1])
      });
      StoryCond.Register("read", new StoryCond.Kind {
        Dry="me read:{1} : he reads it (E)", Usage="read <місце>.<деталь>   (гравець прочитав слова цієї деталі: E на ній)", Min=1,
        Check=(a) => LocTouch.ReadCheck(a[1]),
        Test=(p,a) => LocTouch.ReadBy(p, a[1]).Length>0
      });
      // `asked <talk>` without a place: heard anywhere in that talk
      StoryCond.Register("asked", new StoryCond.Kind {
        Dry="me asked:{1} : he asks it in the talk", Usage="asked <розмова> [місце розмови]   (гравець уже чув це місце розмови: до нього привела відповідь; без місця — будь-яке)", Min=1,
        Check=(a) => { if (!Story.GoodName(a[1])||a.Length>2&&!Story.GoodName(a[2])) return "asked <розмова> [місце розмови]";
                       // Check also passes the talk and place pair to NpcTalk.Note when a place is
                       // given.
                       if (a.Length>2) NpcTalk.Note(a[1], a[2]);
                       return null; },
        Test=(p,a) => a.Length>2?NpcTalk.Heard(p, a[1], a[2]):NpcTalk.HeardAny(p, a[1])
      });
    }

    /// <summary>
    /// Calm holds exactly when WhyNotCalm finds no reason.
    /// </summary>
    internal static bool Calm(Player p) { return WhyNotCalm(p)==null; }

    private static string PlaceCheck(string id)
    {
      return Locs.Get(id)!=null?null:"нема місця «"+id+"» (locations.list)";
    }

    // «state <місце> 1.2»: compare as one number — the place's state takes the hundreds,
    // its substate the rest
    private static string StateCheck(string[] a)
    {
      // An unreadable number or a bad comparison both produce the same usage message.
      string[] w=Hundreds(a);
      return w==null||StoryCond.CmpCheck(w, 2)!=null?"state <місце> [>=|<|…] N[.K]":null;
    }

    private static bool StateTest(Loc l, string[] a)
    {
      string[] w=Hundreds(a);
      // State and substate become one number before comparing. State 1 with substate 2 gives 102,
      // so it compares against the rewritten argument.
      return l!=null&&w!=null&&StoryCond.Compare(LocState.StateOf(l)*100+LocState.SubOf(l), w, 2);
    }

    // the same condition with the number rewritten as hundreds (state*100+sub)
    private static string[] Hundreds(string[] a)
    {
      // The array is cloned so the caller's arguments stay unchanged.
      string[] w=(string[])a.Clone();
      int last=w.Length-1;
      string s=w[last], op="";
      // Leading comparison characters are peeled off and kept. ">=1.2" gives op ">=" and s "1.2".
      while (s.Length>0&&(s[0]=='<'||s[0]=='>'||s[0]=='=')) { op+=s[0]; s=s.Substring(1); }
      int st, sub;
      // Null here makes StateCheck report an error and StateTest return false.
      if (!LocState.SubNumber(s, out st, out sub)) return null;
      // If SubNumber reads 1.2 as state 1 and substate 2, the last argument becomes ">=102".
      w[last]=op+(st*100+sub);
      return w;
    }

    // been.<place>.<world uid> — so another world starts without it
    private static string BeenFlag(Loc l)
    {
      // Without a ZNet instance the uid part is 0.
      return "been."+l.Id+"."+(ZNet.instance!=null?ZNet.instance.GetWorldUID():0L);
    }

    // marks every built place whose no-build ground the player stands on
    internal static void Been(Player p)
    {
      // Only built places not yet flagged are tested, so each flag is set at most once per place
      // and world.
      foreach (Loc where in Locs.All)
        if (where.Built&&!Story.Flag(p, BeenFlag(where))&&where.InNoBuild(p.transform.position))
          Story.SetFlag(p, BeenFlag(where), true);
    }

    // the player is under this place's roof and inside its own square
    internal static bool Inside(Player p, string place) { return LocState.InsideOf(p, place); }

    private static float _lastInput=-999f;   // while it is moving the mouse or a key is held, the hour counts

    // The player's seconds of live play: stored + unsaved.
    internal static int Played(Player p)
    {
      // The unsaved part is floored, so Played rises second by second between saves.
      return Story.Var(p, PlayedVar)+Mathf.FloorToInt(_unsaved);
    }

    // time counts while there was input within the last minute and the game isn't paused;
    // the whole unsaved seconds enter the stored number at most every half a minute
    internal static void Count(Player p)
    {
      // Any held key, or mouse movement above 0.01 on the two axes combined, counts as input.
      if (Input.anyKey||Mathf.Abs(Input.GetAxis("Mouse X"))+Mathf.Abs(Input.GetAxis("Mouse Y"))>0.01f) _lastInput=Time.time;
      // Time counts only within 60 seconds of the last input and while the game is not paused.
      if (Time.time-_lastInput<60f&&!Game.IsPaused()) _unsaved+=Time.deltaTime;
      // A flush happens at most every 30 seconds and only once at least one whole second has
      // gathered.
      if (Time.time<_saveAt||_unsaved<1f) return;
      _saveAt=Time.time+30f;
      int whole=Mathf.FloorToInt(_unsaved);
      // The fraction stays unsaved. 31.7 seconds stores 31 and keeps 0.7.
      _unsaved-=whole;
      Story.SetVar(p, PlayedVar, Story.Var(p, PlayedVar)+whole, true);
    }

    // adds whole minutes to the stored seconds
    internal static void AddMinutes(Player p, int min)
    {
      // Writes straight to the stored seconds, so 5 minutes adds 300, and leaves the unsaved part
      // alone.
      Story.SetVar(p, PlayedVar, Story.Var(p, PlayedVar)+min*60, false);
    }

    // Why the player doesn't count as calm, or null when he does.
    internal static string WhyNotCalm(Player p)
    {
      // The checks run in order and the first that matches gives the reason, so a dead player
      // reports that even if he is also underground.
      if (p==null) return "нема гравця";
      if (p.IsDead()) return "мертвий";
      if (p.InInterior()) return "у підземеллі";
      if (p.IsSleeping()) return "спить";
      if (p.IsTeleporting()) return "телепорт";
      if (p.GetStandingOnShip()!=null||p.IsAttachedToShip()) return "на кораблі";
      if (p.InCutscene()) return "сцена гри";
      if (p.InPlaceMode()) return "будує";
      if (p.GetCurrentCraftingStation()!=null) return "біля станка";
      if (p.IsAttached()||p.IsSitting()) return "сидить";
      // Any open inventory, store, map, menu, text input, console or focused chat blocks calm.
      if (InventoryGui.IsVisible()||StoreGui.IsVisible()||Minimap.IsOpen()||Menu.IsVisible()||TextInput.IsVisible()||Console.IsVisible()||Chat.instance!=null&&Chat.instance.HasFocus())
        return "відкрите вікно";
      if (Senses.Pressed(p))
      {
        // The foe is preferred over the boss. The message names the object without its "(Clone)"
        // suffix, gives its localized name and the rounded distance in metres.
        Character foe=Senses.Foe!=null?Senses.Foe:Senses.Boss;
        return "бій або ворог поруч"+(foe!=null?": "+foe.name.Replace("(Clone)", "")
                                       +" "+Localization.instance.Localize(foe.m_name)
                                       +" за "+Mathf.RoundToInt(Vector3.Distance(foe.transform.position, p.transform.position))+" м":" (хто — не видно)");
      }
      return null;
    }
  }
}
