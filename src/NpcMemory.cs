/*
 * Keeps each NPC's memories of events as one delimited string in its locker under KMemory, parsing
 * it on every Read and rewriting it on every Write. Remember and Forget change the list only on an
 * owned actor; Tell and TellHome instead send a "remember" command string that Act parses back
 * into a Remember call. Read drops entries older than their kind's FadeDays, and Write evicts the
 * weakest fading entries beyond Most. Readers such as About, Find, OfYou, Values, Themes and
 * HomeEvents turn the stored entries into dialogue lines, template values, talk themes and a home
 * board.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace WeldaVex {
  /// <summary>
  /// Kinds and Lines are shared static tables; AddKind writes into both, so a kind added there
  /// gains rules and a shown line at the same time.
  /// </summary>
  internal static class NpcMemory {
    // item:PREFAB*N у what замість ГОТОВОГО тексту. Він мусить перекладатись
    // там, де його показати.
    internal static string Thing(string prefab, int count) {
      // The count is written with the invariant culture so that Said can parse it back with the
      // same culture.
      return ThingMark + prefab + "*" + count.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A worded kind stores a text key or an item mark in What, so that What must be passed through
    /// Said before it is shown; other kinds keep What as plain text.
    /// </summary>
    private static bool IsWorded(string kind) {
      return Worded.Contains(kind) || kind.StartsWith("quarrel_", StringComparison.Ordinal) || kind.StartsWith("task_", StringComparison.Ordinal);
    }

    /// <summary>
    /// Splits at the last '*' so the prefab part can hold other characters. For example, "item:X*3"
    /// gives Words("X", 3). "item:X" with no star, or one whose count does not parse, falls back to
    /// a count of 1. Anything without the mark is treated as a Lang key.
    /// </summary>
    internal static string Said(string what) {
      if (string.IsNullOrEmpty(what)) return "";
      if (!what.StartsWith(ThingMark, StringComparison.Ordinal)) return Lang.T(what);
      var v = what.Substring(ThingMark.Length);
      var star = v.LastIndexOf('*');
      int n;
      return star > 0 && int.TryParse(v.Substring(star + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out n)
        ? NpcRequests.Words(v.Substring(0, star), n)
        : NpcRequests.Words(v, 1);
    }

    private static string Said(string kind, string what) {
      return IsWorded(kind) ? Said(what) : what;
    }

    /// <summary>
    /// Weight ranks a memory for eviction and for talk themes. FadeDays of 0 makes it permanent:
    /// Read never drops it and Write never evicts it. Yours marks a memory that concerns a player.
    /// Toward is the attitude change given to that player.
    /// </summary>
    internal sealed class Kind {
      public float Weight;
      // >0 — забувається через стільки ДНІВ.
      public float FadeDays;
      public bool Yours;
      public float Toward;
    }

    /// <summary>
    /// This is the locker key under which the whole serialized memory string is stored.
    /// </summary>
    internal readonly static int KMemory = "RavenWatch_npcMemory".GetStableHashCode();
    /// <summary>
    /// Only entries that can fade count toward this cap; permanent ones are never evicted.
    /// </summary>
    private const int Most = 10;
    private const string ThingMark = "item:";
    private static readonly HashSet<string> Worded = new HashSet<string> {
      "neighbour_left", "news_newcomer", "praised_by", "vouched", "gift_liked", "gift_insult", "request_done", "request_lapsed", "goal_done",
    };
    internal static readonly Dictionary<string, Kind> Kinds = new Dictionary<string, Kind> {
      {"rescued", new Kind { Weight = 10, Yours = true, Toward = 40 }},
      {"revived", new Kind { Weight = 8, Yours = true, Toward = 25 }},
      {"hired", new Kind { Weight = 6, Yours = true, Toward = 15 }},
      {"fired", new Kind { Weight = 6, Yours = true, Toward = -50 }},
      {"settled", new Kind { Weight = 3 }},
      {"request_done", new Kind { Weight = 5, FadeDays = 20, Yours = true, Toward = 8 }},
      {"promise_kept", new Kind { Weight = 6, FadeDays = 25, Yours = true, Toward = 10 }},
      {"promise_broken", new Kind { Weight = 6, FadeDays = 15, Yours = true, Toward = -8 }},
      {"heard_kept", new Kind { Weight = 2, FadeDays = 8, Yours = true, Toward = 3 }},
      {"heard_broken", new Kind { Weight = 2, FadeDays = 8, Yours = true, Toward = -3 }},
      {"neighbour_left", new Kind { Weight = 5, FadeDays = 15 }},
      {"fight_won", new Kind { Weight = 3, FadeDays = 6 }},
      {"fight_lost", new Kind { Weight = 4, FadeDays = 8 }},
      {"starved", new Kind { Weight = 4, FadeDays = 10 }},
      {"unpaid", new Kind { Weight = 4, FadeDays = 10 }},
      {"missed", new Kind { Weight = 2, FadeDays = 4, Yours = true }},
      {"goal_done", new Kind { Weight = 6, FadeDays = 30, Toward = 15 }},
      {"quarrel_food", new Kind { Weight = 5, FadeDays = 4 }},
      {"quarrel_place", new Kind { Weight = 4, FadeDays = 3 }},
      {"quarrel_work", new Kind { Weight = 4, FadeDays = 3 }},
      {"quarrel_table", new Kind { Weight = 5, FadeDays = 4 }},
      {"quarrel_raid", new Kind { Weight = 6, FadeDays = 5 }},
      {"quarrel_pay", new Kind { Weight = 5, FadeDays = 4 }},
      {"quarrel_teased", new Kind { Weight = 4, FadeDays = 3 }},
      {"quarrel_butted", new Kind { Weight = 3, FadeDays = 3 }},
      {"quarrel_gossip", new Kind { Weight = 5, FadeDays = 5 }},
      {"praised_by", new Kind { Weight = 3, FadeDays = 6 }},
      {"gift_liked", new Kind { Weight = 4, FadeDays = 20, Yours = true, Toward = 6 }},
      {"gift_insult", new Kind { Weight = 3, FadeDays = 5, Yours = true, Toward = -3 }},
      {"stayed", new Kind { Weight = 5, FadeDays = 20, Yours = true, Toward = 4 }},
      {"brushed_off", new Kind { Weight = 2, FadeDays = 2, Yours = true, Toward = -3 }},
      {"insulted", new Kind { Weight = 6, FadeDays = 4, Yours = true, Toward = -5 }},
      {"clothes_taken", new Kind { Weight = 3, FadeDays = 5, Yours = true, Toward = -4 }},
      {"raven_mocked", new Kind { Weight = 2, FadeDays = 5, Yours = true }},
      {"zoned_out", new Kind { Weight = 6, FadeDays = 3, Yours = true }},
      {"secret_told", new Kind { Weight = 4, Yours = true, Toward = 5 }},
      {"vouched", new Kind { Weight = 3, FadeDays = 8, Yours = true, Toward = 8 }},
      {"request_lapsed", new Kind { Weight = 2, FadeDays = 6 }},
    };
    /// <summary>
    /// Listeners are called at the end of Remember, but only for memories tied to a player. They
    /// receive the actor, kind, player and the entry's current count.
    /// </summary>
    internal static readonly List<Action<NpcActor, string, long, int>> Taken = new List<Action<NpcActor, string, long, int>>();
    /// <summary>
    /// These are fallback rules for the prefix families "news_" and "you_land_", which have no
    /// entries of their own in Kinds.
    /// </summary>
    private static readonly Kind News = new Kind { Weight = 4, FadeDays = 5 };
    private static readonly Kind Land = new Kind { Weight = 3, FadeDays = 5, Yours = true };

    /// <summary>
    /// An exact match in Kinds wins over a prefix match. A null result means the kind has no rules:
    /// it never fades, is never evicted and gives no attitude change.
    /// </summary>
    internal static Kind KindOf(string kind) {
      Kind k;
      if (Kinds.TryGetValue(kind, out k)) return k;
      if (kind.StartsWith("news_", StringComparison.Ordinal)) return News;
      if (kind.StartsWith("you_land_", StringComparison.Ordinal)) return Land;
      return null;
    }

      /// <summary>
      /// Only entries for which this holds are counted and evicted in Write.
      /// </summary>
      private static bool Pushable(string kind) {
        var k=KindOf(kind);
        return k!=null && k.FadeDays>0;
      }

    /// <summary>
    /// The command string has the layout verb, kind, player, text, which Act splits back by index.
    /// Clean removes commas and semicolons, but spaces are kept, so Act rejoins every word from
    /// index 3 onward.
    /// </summary>
    internal static void Tell(NpcActor a, string kind, long player, string what = "") {
      if (a==null || !GoodKind(kind)) return;
      a.Act("remember "+kind+" "+player.ToString(CultureInfo.InvariantCulture)+(string.IsNullOrEmpty(what)?"":(" "+Clean(what))));
    }
    /// <summary>
    /// A repeat of the same kind and player bumps Count and refreshes At instead of adding an
    /// entry.
    /// </summary>
    internal static void Remember(NpcActor a, string kind, long player = 0L, string what = "") {
      if (a==null || !a.Owned || !GoodKind(kind)) return;
      var list=Read(a);
      if (list==null) return;
      var now=(long)NpcRescue.Now;
      var old=list.Find(x=>x.Kind==kind && x.Player==player);
      // "first" is true for a new entry, or for a repeat more than one game day after the previous
      // one. Attitude is therefore changed at most once per day for each kind and player, however
      // often the memory repeats.
      var first=old==null || now-old.At>(EnvMan.instance!=null?EnvMan.instance.m_dayLengthSec:1800f);
      if (old!=null) {
        old.Count++;
        old.At=now;
        if (!string.IsNullOrEmpty(what)) old.What=Clean(what);
      } else {
        list.Add(new Entry { Kind=kind, Player=player, At=now, What=Clean(what??"") });
      }
      Write(a, list);
      Npcs.Log(a.Id+": remembers "+kind+(player!=0?(" ("+player+")"):"")+(string.IsNullOrEmpty(what)?"":(" — "+what)));
      // The story event carries the updated count, so listeners see 1 for a new memory and the
      // running total for a repeat.
      StoryBus.Raise("npc_remember_"+kind, a.Id, old!=null?old.Count:1, a.transform.position);
      var k=KindOf(kind);
      if (first && player!=0 && k!=null && k.Toward!=0) NpcAttitude.Add(a, player, k.Toward, 100f);
      if (player != 0) foreach (var f in Taken) f(a, kind, player, old!=null?old.Count:1);

    }

      /// <summary>
      /// Sends the memory to every resident linked to the same heart as a, skipping a itself. A
      /// null actor looks up ZDOID.None.
      /// </summary>
      internal static void TellHome(NpcActor a, string kind, long player, string what) {
        var heart=a!=null ? NpcKit.GetRef(a.Zdo, NpcResident.KHeart) : ZDOID.None;
        foreach (var o in NpcHeart.Residents(heart)) if (o!=a) Tell(o, kind, player, what);
      }

    /// <summary>
    /// Word 0 is the verb, word 1 the kind, word 2 the player id (left at 0 if it is missing or
    /// does not parse), and the rest is the text. Any verb other than "forget" is handled as
    /// remember.
    /// </summary>
    internal static void Act(NpcActor a, string[] w) {
      long player=0;
      if (w.Length>2) long.TryParse(w[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out player);
      if (w[0]=="forget") {
        if (w.Length>1) Forget(a, w[1], player);
        return;
      }
      if (w.Length>1) Remember(a, w[1], player, w.Length>3 ? string.Join(" ", w, 3, w.Length-3) : "");
    }

    /// <summary>
    /// A player of 0 removes the kind for every player. The list is rewritten only when something
    /// was actually removed.
    /// </summary>
    internal static void Forget(NpcActor a, string kind, long player) {
      if (a==null || !a.Owned) return;
      var list=Read(a);
      if (list==null || list.RemoveAll(x=>x.Kind==kind && (player==0 || x.Player==player))==0) return;
      Write(a, list);
      Npcs.Log(a.Id+": forgets "+kind);
    }

    /// <summary>
    /// Returns the most recent matching entry, or null. Player 0 matches entries tied to any
    /// player.
    /// </summary>
    internal static Entry Find(NpcActor a, string kind, long player) {
      var list=Read(a);
      if (list==null) return null;
      Entry best=null;
      foreach (var e in list) if (e.Kind==kind && (player==0 || e.Player==player) && (best==null || e.At>best.At)) best=e;
      return best;
    }

    internal sealed class Entry {
      public long Player;
      public long At;
      public string Kind="";
      public string What="";
      public int Count=1;
    }

    /// <summary>
    /// Collects the entries tied to this player, plus the general entries (player 0) whose kind is
    /// not Yours. With player 0 only that general set is returned.
    /// </summary>
    internal static List<Entry> About(NpcActor a, long player) {
      var res=new List<Entry>();
      var list=Read(a);
      if (list!=null) foreach (var e in list) if ((player!=0 && e.Player==player) || (e.Player==0 && !Yours(e.Kind))) res.Add(e);
      return res;
    }

    private static bool Yours(string kind) { var k=KindOf(kind); return k!=null && k.Yours; }

    /// <summary>
    /// Overwrites any existing rules and line for the same id.
    /// </summary>
    internal static void AddKind(string id, Kind k, string line, bool against=false) { Kinds[id]=k; Lines[id]=new Shown(line,against); }

    /// <summary>
    /// Each text is a Lang key whose "{a|b}" and "x|y" variants are resolved later by Grammar.Fix
    /// and Form. A true flag marks a memory that counts against the player.
    /// </summary>
    private static readonly Dictionary<string, Shown> Lines = new Dictionary<string, Shown> {
      {"rescued", new Shown(Lang.K("ти врятува{в|ла} його|її"))},
      {"revived", new Shown(Lang.K("ти постави{в|ла} його|її на ноги"))},
      {"hired", new Shown(Lang.K("ти взя{в|ла} його|її до себе"))},
      {"fired", new Shown(Lang.K("ти прогна{в|ла} його|її"), true)},
      {"request_done", new Shown(Lang.K("ти прин{іс|есла} те, що просив|просила"))},
      {"promise_kept", new Shown(Lang.K("ти дотрима{в|ла} слова"))},
      {"promise_broken", new Shown(Lang.K("ти не дотрима{в|ла} слова"), true)},
      {"heard_kept", new Shown(Lang.K("чув|чула, що ти тримаєш слово"))},
      {"heard_broken", new Shown(Lang.K("чув|чула, що ти не тримаєш слова"), true)},
      {"goal_done", new Shown(Lang.K("ти допом{іг|огла} здійснити мрію"))},
      {"secret_told", new Shown(Lang.K("розповів|розповіла тобі те, чого не казав|казала нікому"))},
      {"missed", new Shown(Lang.K("тебе довго не було"), true)},
      {"brushed_off", new Shown(Lang.K("ти відмахну{вся|лась} від його|її турботи"), true)},
      {"insulted", new Shown(Lang.K("ти нагруби{в|ла} йому|їй"), true)},
      {"clothes_taken", new Shown(Lang.K("ти забра{в|ла} одяг, який да{в|ла}"), true)},
      {"zoned_out", new Shown(Lang.K("ти стоя{в|ла} перед ним|нею й мовча{в|ла}"), true)},
      {"raven_mocked", new Shown(Lang.K("твій ворон щось сказав йому|їй просто в очі"), true)},
      {"vouched", new Shown(Lang.K("за тебе перед ним|нею заступились"))},
      {"gift_liked", new Shown(Lang.K("ти подарува{в|ла} те, що він|вона любить"))},
      {"gift_insult", new Shown(Lang.K("ти подарува{в|ла} те, чого він|вона терпіти не може"), true)},
      {"stayed", new Shown(Lang.K("ти вмови{в|ла} його|її лишитися"))},
    };
    private sealed class Shown { public string Text; public bool Against;
      public Shown(string t, bool against=false) { Text=t; Against=against; }
    }
    internal sealed class Line { public string Text=""; public bool Against; public long At; }

    /// <summary>
    /// Returns null for kinds that have no shown line.
    /// </summary>
    internal static string LineOf(NpcActor a, Player p, string kind) {
      Shown s;
      if (!Lines.TryGetValue(kind, out s)) return null;
      return a.Form(Grammar.Fix(Lang.T(s.Text), p)); // He/she тут означить тебе, не його
    }

        /// <summary>
        /// Keeps only the entries tied to this exact player, so general memories are left out even
        /// though About returns them. The result is sorted newest first.
        /// </summary>
        internal static List<Line> OfYou(NpcActor a, Player p) {
      var res=new List<Line>();
      if (a==null || p==null) return res;
      foreach (var e in About(a, p.GetPlayerID())) {
        Shown s;
        if (e.Player==p.GetPlayerID() && Lines.TryGetValue(e.Kind, out s))
          res.Add(new Line { Text=a.Form(Grammar.Fix(Lang.T(s.Text), p)), Against=s.Against, At=e.At });
      }
      res.Sort((x, y) => y.At.CompareTo(x.At));
      return res;
    }

    internal sealed class Event {
      public string Kind="";
      public string What="";
      public long At;
      public readonly List<string> Who=new List<string>();
    }

        /// <summary>
        /// The optional word "me" at index 2 moves the NPC selector to index 3 and limits the check
        /// to memories about the asking player.
        /// </summary>
        internal static void Register() {
      StoryCond.Register("npcremembers", new StoryCond.Kind { Usage="npcremembers <подія> [me] [npc]   (пам'ятає це — про будь-кого; me — саме про тебе)", Min=1,
        Test=(p, w) => { var me=w.Length>2 && w[2]=="me"; var a=NpcLevers.Who(w, me?3:2); return a!=null && (me ? p!=null && Find(a, w[1], p.GetPlayerID())!=null : Find(a, w[1], 0)!=null); } });
    }

        /// <summary>
        /// Merges general memories across the residents by kind plus text. Each merged event takes
        /// the latest time and the names of everyone who holds it. For example, two residents who
        /// both remember "starved" with empty text become one line, "Голодували: A, B". Only kinds
        /// that BoardWords can word are kept, and the result is the newest first, up to "most"
        /// events.
        /// </summary>
        internal static List<System.Collections.Generic.KeyValuePair<string, long>> HomeEvents(System.Collections.Generic.List<NpcActor> folk, int most) {
      var byKey=new Dictionary<string, Event>();
      foreach (var a in folk) {
        if (a==null) continue;
        foreach (var e in About(a, 0)) {
          // BoardWords is called with an empty name list here only as a filter; a null result
          // means the kind is not shown on the board.
          if (e.Player!=0 || BoardWords(e.Kind, e.What, "")==null) continue;
          var key=e.Kind+"|"+e.What;
          Event ev;
          if (!byKey.TryGetValue(key, out ev)) byKey[key]=ev=new Event { Kind=e.Kind, What=e.What, At=e.At };
          if (e.At>ev.At) ev.At=e.At;
          if (!ev.Who.Contains(a.Name)) ev.Who.Add(a.Name);
        }
      }
      var ls=new List<Event>(byKey.Values);
      ls.Sort((x, y) => y.At.CompareTo(x.At));
      var res=new List<System.Collections.Generic.KeyValuePair<string, long>>();
      for (int i=0; i<ls.Count && i<most; i++) res.Add(new System.Collections.Generic.KeyValuePair<string, long>(BoardWords(ls[i].Kind, ls[i].What, string.Join(", ", ls[i].Who.ToArray())), ls[i].At));
      return res;
    }

   /// <summary>
   /// Translates worded text first, then picks a template by kind. A null result means the kind has
   /// no board line.
   /// </summary>
   private static string BoardWords(string kind, string what, string who) {
      what=Said(kind, what);
      switch (kind) {
        case "neighbour_left": return Lang.F("Пішли з оселі: {0}", what);
        case "news_newcomer": return Lang.F("Нова людина в оселі: {0}", what);
        case "fight_won": return Lang.T("Напад на оселю відбито");
        case "fight_lost": return Lang.T("Напад на оселю не вдалося відбити");
        case "starved": return Lang.F("Голодували: {0}", who);
        case "unpaid": return Lang.F("Лишились без платні: {0}", who);
        case "goal_done": return what.Length>0 ? Lang.F("Збулась мрія: {0} ({1})", who, what) : Lang.F("Збулась мрія: {0}", who);
      }
      if (kind.StartsWith("news_boss_", StringComparison.Ordinal)) return Lang.T("Прийшла звістка: повалено володаря цих земель");
      return null;
    }

    /// <summary>
    /// Compares day numbers, not elapsed time. With 1800-second days, at=3500 falls on day 1 and
    /// now=3700 on day 2, so the result is "yesterday" although only 200 seconds have passed. Gaps
    /// from 2 to 4 days and from 5 days up each get their own fixed phrase.
    /// </summary>
    internal static string Ago(long at) {
      float day=EnvMan.instance!=null ? EnvMan.instance.m_dayLengthSec : 1800f;
      var days=(long)(NpcRescue.Now/day)-(long)(at/day);
      if (days<=0) return Lang.T("сьогодні");
      if (days==1) return Lang.T("учора");
      return days<5 ? Lang.T("кілька днів тому") : Lang.T("давно");
    }

        /// <summary>
        /// Fills the m_, ago_ and n_ keys for each kind. A general entry is skipped once the kind
        /// is already filled, so a player-specific entry keeps its values. It also replaces general
        /// values filled earlier in the loop.
        /// </summary>
        internal static void Values(NpcActor a, Player to, Dictionary<string, string> v) {
      foreach (var e in About(a, to!=null ? to.GetPlayerID() : 0)) {
        var k=e.Kind;
        if (v.ContainsKey("ago_"+k) && e.Player==0) continue;
        v["m_"+k]=Said(k, e.What);
        v["ago_"+k]=Ago(e.At);
        v["n_"+k]=e.Count.ToString(CultureInfo.InvariantCulture);
      }
    }

        /// <summary>
        /// Only memories with a "mem_" phrase for this actor are offered. When the NPC is asked
        /// directly, the timer is ignored and the top two memories are added.
        /// </summary>
        internal static void Themes(NpcActor a, Player p, System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, float>> themes) {
      if (!NpcVoice.Asked && NextRecall.TryGetValue(a, out var next) && Time.time<next) return;
      var all=About(a, p.GetPlayerID());
      all.RemoveAll(x=>!NpcPhrases.Has(a, "mem_"+x.Kind));
      if (all.Count==0) return;
      if (NpcVoice.Asked) {
        var mem=new List<System.Collections.Generic.KeyValuePair<string, float>>();
        float day=EnvMan.instance!=null ? EnvMan.instance.m_dayLengthSec : 1800f;
        foreach (var e in all) {
          var k=KindOf(e.Kind);
          var age=(float)((NpcRescue.Now-e.At)/day);
          var rank=k!=null ? k.Weight : 5f;
          // The age bucket is scaled by Weight/5, clamped to between 0.4 and 1.6. For example,
          // "rescued" (weight 10) at half a day old scores 55 × 1.6 = 88. A kind with no rules
          // uses a rank of 5, which gives a factor of 1.
          mem.Add(new System.Collections.Generic.KeyValuePair<string, float>("mem_"+e.Kind, (age<1 ? 55f : age<2 ? 35f : age<5 ? 22f : 12f)*Mathf.Clamp(rank/5f, 0.4f, 1.6f)));
        }
        mem.Sort((x, y) => y.Value.CompareTo(x.Value));
        for (int i=0; i<mem.Count && i<2; i++) themes.Add(mem[i]);
        return;
      }
      // The timer table is bounded by clearing it all once it passes 128 actors.
      if (NextRecall.Count>128) NextRecall.Clear();
      // Unprompted recall is held off for a random 300 to 600 seconds per actor.
      NextRecall[a]=Time.time+UnityEngine.Random.Range(300f, 600f);
      // "Fresh" means a news or land memory from the same calendar day as now, measured by Ago
      // labels. Such a memory is preferred and scores 55; otherwise any memory is picked at random
      // with a score of 22.
      var fresh=all.FindAll(x=>((x.Kind.StartsWith("news_", StringComparison.Ordinal) || x.Kind.StartsWith("you_land_", StringComparison.Ordinal)) && Ago(x.At)==Ago((long)NpcRescue.Now)));
      var pick=fresh.Count>0 ? fresh[UnityEngine.Random.Range(0, fresh.Count)] : all[UnityEngine.Random.Range(0, all.Count)];
      themes.Add(new System.Collections.Generic.KeyValuePair<string, float>("mem_"+pick.Kind, fresh.Count>0 ? 55f : 22f));
    }

    private static readonly System.Collections.Generic.Dictionary<NpcActor, float> NextRecall=new System.Collections.Generic.Dictionary<NpcActor, float>();

        /// <summary>
        /// Only residents within 40 units of home record the fight. The same fight kind is not
        /// recorded again within NpcMind.FightMemo of the last one, whichever player that one was
        /// tied to.
        /// </summary>
        internal static void FightEnded(NpcActor me, string kind) {
      if (!NpcResident.Is(me) || Utils.DistanceXZ(me.transform.position, NpcRules.Home(me))>=40) return;
      var seen=Find(me, kind, 0);
      if (seen==null || NpcRescue.Now-seen.At>NpcMind.FightMemo) Remember(me, kind, 0, "");
    }

    /// <summary>
    /// A null list means the locker value is not available yet, which is reported separately from
    /// an empty memory.
    /// </summary>
    internal static string Describe(NpcActor a) {
      var list=Read(a);
      if (list==null) return Lang.T("Шафка ще не тут.");
      if (list.Count==0) return a.Name+": "+Lang.T("нічого не пам'ятає.");
      var sb=new StringBuilder(a.Name+":");
      foreach (var e in list) sb.Append("\n  ").Append(e.Kind).Append(e.Player!=0?(" ("+e.Player+")"):"").Append(e.Count>1?(" ×"+e.Count):"").Append(" — ").Append(Ago(e.At)).Append(e.What.Length>0?(": "+e.What):"");
      return sb.ToString();
    }

    /// <summary>
    /// Returns null when the locker has no value, so callers can tell that apart from an empty
    /// list. A part with fewer than 4 fields is skipped, and a field that fails to parse becomes 0.
    /// An entry past its kind's FadeDays is dropped here, but it leaves the stored string only at
    /// the next Write.
    /// </summary>
    private static List<Entry> Read(NpcActor a) {
      var raw=NpcLocker.Get(a, KMemory);
      if (raw==null) return null;
      var res=new List<Entry>();
      float day=EnvMan.instance!=null ? EnvMan.instance.m_dayLengthSec : 1800f;
      var now=NpcRescue.Now;
      foreach (var part in raw.Split(';')) {
        var f=part.Split(',');
        if (f.Length<4) continue;
        var e=new Entry { Kind=f[0], What=f.Length>4 ? f[4] : "" };
        long.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out e.Player);
        long.TryParse(f[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out e.At);
        int.TryParse(f[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out e.Count);
        var k=KindOf(e.Kind);
        // For example, "fight_won" fades after 6 days, which is 10800 seconds with 1800-second
        // days.
        if (k!=null && k.FadeDays>0 && now-e.At>k.FadeDays*day) continue;
        res.Add(e);
      }
      return res;
    }

    private static void Write(NpcActor a, List<Entry> list) {
      float day=EnvMan.instance!=null ? EnvMan.instance.m_dayLengthSec : 1800f;
      var now=NpcRescue.Now;
      // Repeatedly removes the fading entry with the lowest score, Weight minus 0.2 per day of
      // age. For example, "request_done" (5) at 10 days old scores 3, while "fight_won" (3) at 1
      // day scores 2.8, so "fight_won" is removed first.
      while (list.FindAll(x=>Pushable(x.Kind)).Count>Most) {
        Entry worst=null;
        var low=float.MaxValue;
        foreach (var e in list) {
          if (!Pushable(e.Kind)) continue;
          var score=KindOf(e.Kind).Weight-(float)((now-e.At)/day)*0.2f;
          if (score<low) { low=score; worst=e; }
        }
        list.Remove(worst);
      }
      var parts=new List<string>();
      // The field order must match Read: kind, player, time, count, text. What comes last, and
      // Clean has stripped its separators.
      foreach (var e in list) parts.Add(e.Kind+","+e.Player.ToString(CultureInfo.InvariantCulture)+","+e.At.ToString(CultureInfo.InvariantCulture)+","+e.Count.ToString(CultureInfo.InvariantCulture)+","+e.What);
      NpcLocker.Set(a, KMemory, string.Join(";", parts.ToArray()));
    }

    /// <summary>
    /// Restricting kinds to letters, digits and underscores keeps them free of the spaces, commas
    /// and semicolons that Act and the stored string use as separators.
    /// </summary>
    private static bool GoodKind(string kind) {
      if (string.IsNullOrEmpty(kind)) return false;
      foreach (var ch in kind) if (!char.IsLetterOrDigit(ch) && ch!='_') return false;
      return true;
    }

    /// <summary>
    /// Commas and semicolons are replaced so the text cannot break the stored field layout.
    /// </summary>
    private static string Clean(string s) {
      return string.IsNullOrEmpty(s) ? "" : s.Replace(';', ' ').Replace(',', ' ').Replace('|', '¦').Trim();
    }
  }
}
