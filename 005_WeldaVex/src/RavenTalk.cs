/*
 * Runs spoken exchanges between a player's two shoulder ravens, plus short perch talks. Game
 * events arrive through OnEvent, Fed and NewLand and are kept as timed reasons in Reasons and
 * ReasonArgs. Tick, called with the local player, advances the sailing, hour and portal trackers;
 * once the idle timer or a waiting reason is due and Director and CanTalk allow it, Start tries
 * reasons in priority order. Play then picks a weighted scene parsed from dialogues.txt, composes
 * its lines in Make while Patterns.Fits and Composer.Extra are set, shows them, and sends them by
 * RPC to nearby clients. Until Init sets the folder, Scenes uses the built-in Defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using UnityEngine;

namespace WeldaVex
{
  // Hugin and Munin talking to each other, out loud, where the player can hear them.
  // A scene is a short list of steps, each a tagged line for one of the ravens; the wording
  // comes from the ravens' own pattern files, the scenes themselves from dialogues.txt.
  internal static class RavenTalk
  {
    internal const float HearRange = 30f;
    // How long both ravens must have sat on the shoulders before a talk starts, seconds.
    internal const float SettleSeconds = 4f;
    /// <summary>
    /// Caps the steps kept per scene when parsing, the lines composed per talk, and the line count
    /// read from an incoming RPC.
    /// </summary>
    internal const int MaxLines = 4;           // beyond that it stops being a talk

    /// <summary>
    /// Register and Send must both use this exact RPC name, or remote clients never receive talks.
    /// </summary>
    private const string RpcTalk = "RavenWatch_Talk";

    /// <summary>
    /// Key in Player.m_customData. It holds scene ids joined by commas, and Remember keeps the
    /// latest eight, oldest first.
    /// </summary>
    private const string RecentKey = "RavenWatch_talkRecent"; // scene ids, csv, per player
    private const string FileName = "dialogues.txt";
    // Revision 4 gave the perch its talk (perch, perch_a, perch_b).
    private const int Revision = 5;

    // Scenes are re-read whenever the file's timestamp changes, so the file can be edited
    // while the game runs.
    private static List<Scene> _scenes;
    /// <summary>
    /// DateTime.MinValue stands for no file. Because _scenes starts null, the first call to Scenes
    /// always parses, whatever the stamp is.
    /// </summary>
    private static DateTime _stamp = DateTime.MinValue;

    /// <summary>
    /// Set by Init. While it is null, Scenes stays on Defaults and Make skips the boss creature
    /// forms.
    /// </summary>
    private static string _dir;

    // State.
    // Reasons waiting to be talked about, each with the time it expires at.
    private static readonly Dictionary<string, float> Reasons = new Dictionary<string, float>();
    // The situation a waiting reason was noticed in (a boss, a biome, a food).
    private static readonly Dictionary<string, string> ReasonArgs = new Dictionary<string, string>();
    /// <summary>
    /// A value of -1 means no idle talk is scheduled. Tick then sets it to now plus a random
    /// EveryMin..EveryMax minutes, so a roll of 15 gives now + 900 s.
    /// </summary>
    private static float _nextIdle = -1f;
    /// <summary>
    /// The earliest time Tick may try again after a refusal. Push pulls it to at most 20 s ahead,
    /// so a fresh reason is not held back by a 30–60 s back-off.
    /// </summary>
    private static float _retryAt;
    /// <summary>
    /// A value of -1 means no reply is pending. A positive value is the time at which Tick calls
    /// Reply.
    /// </summary>
    private static float _replyAt = -1f;
    /// <summary>
    /// Which raven gives the pending reply; true means Munin.
    /// </summary>
    private static bool _replyMunin;

    /// <summary>
    /// Bounds in minutes for the random gap between idle talks.
    /// </summary>
    internal static float EveryMin = 10f;
    internal static float EveryMax = 20f;
    /// <summary>
    /// The chance AfterThought schedules a reply at all. FiresideChance below is the same kind of
    /// gate for Fireside.
    /// </summary>
    internal static float ReactChance = 0.35f;
    internal static float FiresideChance = 0.4f;

    // The default dialogues, written to a new dialogues.txt or appended to an older one.
    // Every tag is a pattern key in each raven's own file (hugin_patterns.txt / munin_patterns.txt).
    private static readonly string[] Defaults =
    {
      "[idle_a] when=idle",
      "M dlg_idle_m_open",
      "H dlg_idle_h_reply",
      "M? dlg_m_close",
      "",
      "[idle_b] when=idle",
      "H dlg_idle_h_open",
      "M dlg_idle_m_reply",
      "H? dlg_h_close",
      "M? dlg_m_close",
      "",
      "[idle_c] when=idle",
      "M dlg_player_m",
      "H dlg_player_h",
      "M? dlg_m_close",
      "",
      "[rest_a] when=rest",
      "H dlg_rest_h",
      "M dlg_rest_m",
      "H? dlg_h_soft",
      "",
      "[rest_b] when=rest",
      "M dlg_rest_m_open",
      "H dlg_rest_h_reply",
      "M? dlg_m_close",
      "",
      "[rain] when=rain",
      "M dlg_rain_m",
      "H dlg_rain_h",
      "M? dlg_rain_m2",
      "",
      "[fog] when=fog",
      "H dlg_fog_h",
      "M dlg_fog_m",
      "H? dlg_h_close",
      "",
      "[night] when=night",
      "M dlg_night_m",
      "H dlg_night_h",
      "M? dlg_m_close",
      "",
      "[boss] when=boss",
      "H dlg_boss_h",
      "M dlg_boss_m",
      "H? dlg_boss_h2",
      "",
      "[near_death] when=near_death",
      "M dlg_near_m",
      "H dlg_near_h",
      "M? dlg_m_close",
      "",
      "[death] when=death",
      "H dlg_death_h",
      "M dlg_death_m",
      "H? dlg_h_close",
      "",
      "[biome] when=biome",
      "H dlg_biome_h",
      "M dlg_biome_m",
      "H? dlg_h_close",
      "",
      "[fed_hugin] when=fed_hugin",
      "M dlg_jeal_m",
      "H dlg_jeal_h",
      "M? dlg_jeal_m2",
      "",
      "[fed_munin] when=fed_munin",
      "H dlg_jealM_h",
      "M dlg_jealM_m",
      "H? dlg_h_close",
      "",
      "[gap_h] when=gap_h",
      "H dlg_gap_h_brag",
      "M dlg_gap_m_reply",
      "H? dlg_h_close",
      "",
      "[gap_m] when=gap_m",
      "M dlg_gap_m_brag",
      "H dlg_gap_h_reply",
      "M? dlg_m_close",
      "",
      "[walk] when=walk",
      "M dlg_walk_m",
      "H dlg_walk_h",
      "M? dlg_m_close",
      "",
      "[sail] when=sail",
      "H dlg_sail_h",
      "M dlg_sail_m",
      "H? dlg_h_close",
      "",
      "[cross_h] when=cross",
      "H dlg_cross_h",
      "M dlg_cross_m_reply",
      "H? dlg_h_close",
      "",
      "[cross_m] when=cross",
      "M dlg_cross_m",
      "H dlg_cross_h_reply",
      "M? dlg_m_close",
      "",
      "[dungeon] when=dungeon",
      "H dlg_dun_h",
      "M dlg_dun_m",
      "H? dlg_dun_h2",
      "",
      "[fall] when=fall",
      "M dlg_fall_m",
      "H dlg_fall_h",
      "M? dlg_fall_m2",
      "",
      "[heavy] when=heavy",
      "M dlg_heavy_m",
      "H dlg_heavy_h",
      "M? dlg_heavy_m2",
      "",
      "[portal] when=portal",
      "M dlg_portal_m",
      "H dlg_portal_h",
      "M? dlg_portal_m2",
      "",
      "[fish] when=fish",
      "M dlg_fish_m",
      "H dlg_fish_h",
      "M? dlg_fish_m2",
      "",
      "[chop] when=chop",
      "H dlg_chop_h",
      "M dlg_chop_m",
      "H? dlg_chop_h2",
      "",
      "[mine] when=mine",
      "M dlg_mine_m",
      "H dlg_mine_h",
      "M? dlg_mine_m2",
      "",
      "[snow] when=snow",
      "M dlg_snow_m",
      "H dlg_snow_h",
      "M? dlg_snow_m2",
      "",
      "[storm] when=storm",
      "H dlg_storm_h",
      "M dlg_storm_m",
      "H? dlg_storm_h2",
      "",
      "[dawn] when=dawn",
      "H dlg_dawn_h",
      "M dlg_dawn_m",
      "H? dlg_dawn_h2",
      "",
      "[dusk] when=dusk",
      "M dlg_dusk_m",
      "H dlg_dusk_m_h",
      "M? dlg_dusk_m2",
      "",
      "[friend] when=friend",
      "H dlg_friend_h",
      "M dlg_friend_m",
      "H? dlg_friend_h2",
      "",
      "[perch_a] when=perch",
      "H dlg_perch_h_open",
      "M dlg_perch_m_reply",
      "H? dlg_h_close",
      "",
      "[perch_b] when=perch",
      "M dlg_perch_m_open",
      "H dlg_perch_h_reply",
      "M? dlg_m_close",
      "",
    };

    // One crossing talk every ten minutes at most; the ocean never counts as a land.
    internal static float CrossMinutes = 10f;
    /// <summary>
    /// The last biome reported by an Ev.Biome event. It starts null, so the first report never
    /// counts as a crossing.
    /// </summary>
    private static string _land;
    /// <summary>
    /// Starts far in the past so that the first real crossing is not blocked by CrossMinutes.
    /// </summary>
    private static float _crossAt = -999f;

    // A moment (dungeon, fall, heavy load, portal, fish, chop, mine) has its own pause and a
    // chance to be talked about on the spot, else one raven says a line about it.
    private static readonly Dictionary<string, float> MomentAt = new Dictionary<string, float>();
    /// <summary>
    /// The chance Fork acts on a moment at all once its pause has passed; otherwise the moment is
    /// silently used up.
    /// </summary>
    internal static float MomentChance = 0.5f;
    internal static float TalkChance = 0.5f; // a noticed moment may become a talk instead of a single line
    /// <summary>
    /// Forked only tests membership in this list. "encumbered" is the name MomentLine gets for a
    /// heavy moment.
    /// </summary>
    private static readonly string[] ForkedTags =
    {
      "dungeon", "fall", "heavy", "encumbered", "portal", "fish", "chop", "mine",
    };
    /// <summary>
    /// A stretch of 15 hits with no gap over 180 s fires one chop or mine moment and starts the
    /// count over.
    /// </summary>
    internal static int WorkBlows = 15; // hits in a stretch

    // A chop/mine stretch counts hits; a pause of three minutes starts it over.
    private static int _chop;
    private static int _mine;
    /// <summary>
    /// Time of the last chop or mine hit. Work compares it to the next hit to decide whether the
    /// stretch continues.
    /// </summary>
    private static float _chopAt;
    private static float _mineAt;

    // The player the state belongs to, and when a fresh player may first be talked at.
    private static Player _for;
    /// <summary>
    /// Set to 60 s after a new player is first seen. Fork and CanTalk refuse anything before this
    /// time.
    /// </summary>
    private static float _readyAt;

    /// <summary>
    /// Time of the last Encumbered event. It starts far in the past so the first event counts as
    /// fresh.
    /// </summary>
    private static float _heavyAt = -999f;
    /// <summary>
    /// A value of -1 means no portal moment is pending. Ev.Portal stamps the time and Through
    /// watches for the arrival.
    /// </summary>
    private static float _portalAt = -1f;
    /// <summary>
    /// The day fraction from the previous Hours call. It is reset to -1 on a player change so no
    /// stale value is compared.
    /// </summary>
    private static float _dayWas = -1f;

    // How far the player walked since the ravens last said something about walking, meters.
    internal static float WalkMeters = 800f;
    // Minutes at the helm before a sailing talk.
    internal static float SailMinutes = 4f;
    /// <summary>
    /// Meters walked in the current stretch. It is reset by Ev.Afk, by a gap of more than 30 s
    /// between Travel events, or on reaching WalkMeters.
    /// </summary>
    private static float _walked;
    /// <summary>
    /// Time of the last Travel event. StillTrue keeps a waiting walk reason only while this is
    /// under 60 s old.
    /// </summary>
    private static float _walkedAt;

    internal static bool Forked(string tag) =>
      Array.IndexOf(ForkedTags, tag) >= 0;

    /// <summary>
    /// Goes up by 0.5 on each Sailing call while sailing and down by 1 otherwise, never below 0. It
    /// is compared with SailMinutes*60, so the default 240 takes 480 sailing calls in a row.
    /// </summary>
    private static float _sailed;

    // Reasons that count as events for the Director, and the order waiting reasons are tried in.
    private static readonly string[] EventReasons = { "boss", "death", "near_death", "biome" };
    /// <summary>
    /// The priority order in which Start tries waiting reasons. Situational idle reasons are
    /// appended after these.
    /// </summary>
    private static readonly string[] WaitingOrder =
      { "boss", "death", "near_death", "biome", "fed_hugin", "fed_munin", "dawn", "dusk", "sail", "walk", "cross" };

    /// <summary>
    /// Time of the last Build event. Look treats anything within 600 s as recently built.
    /// </summary>
    private static float _builtAt = -999f;

    /// <summary>
    /// Holds one delegate instance, so setting and clearing Patterns.Fits reuses it instead of
    /// converting Fits each time.
    /// </summary>
    private static readonly Func<string, bool> FitsFn = Fits;

    /// <summary>
    /// A seat item counts as the player's own raven when it is present, Active, not Away and not a
    /// Stranger to p.
    /// </summary>
    private static bool Yours(Player p, ItemDrop.ItemData r) =>
      r != null && Trust.Active(r) && !Trust.Away(r) && !Trust.Stranger(r, p);

    // What the current situation allows a line to mention (see Fits).
    private static bool _sky, _night, _day;
    /// <summary>
    /// Snapshot flags that Look sets and Fits reads. _sword means the current weapon uses the
    /// Swords skill; _built means a build in the last 600 s.
    /// </summary>
    private static bool _sword, _built;
    /// <summary>
    /// True outside, off a ship, and in one of the wooded biomes listed in Woods.
    /// </summary>
    private static bool _woods;
    /// <summary>
    /// True when the current weather reads as rain or storm.
    /// </summary>
    private static bool _wet;

    /// <summary>
    /// Each push overwrites the reason's expiry, for example 5 minutes at time 100 s gives an
    /// expiry of 400 s. A null arg removes any arg left by an earlier push of the same reason.
    /// </summary>
    internal static void Push(string reason, string arg, float minutes)
    {
      Reasons[reason] = UnityEngine.Time.time + minutes * 60f;
      if (arg != null) ReasonArgs[reason] = arg;
      else ReasonArgs.Remove(reason);
      // A new reason shortens any longer back-off to 20 s, so it gets a chance soon.
      if (_retryAt > UnityEngine.Time.time + 20f) _retryAt = UnityEngine.Time.time + 20f;
    }

    /// <summary>
    /// Removes a reason and its arg together, whether it is waiting or not.
    /// </summary>
    internal static void Forget(string reason)
    {
      Reasons.Remove(reason);
      ReasonArgs.Remove(reason);
    }

    /// <summary>
    /// Dispatches game events. Some become timed reasons, some feed trackers that push or fork
    /// later, and event types not listed are ignored.
    /// </summary>
    internal static void OnEvent(Ev type, string arg, int value)
    {
      switch (type)
      {
        case Ev.Kill:
          // A kill with value 0 or less is ignored. Otherwise it waits 5 minutes as a boss reason
          // and is also passed to CrossTalk.
          if (value <= 0) return;
          Push("boss", arg, 5f);
          CrossTalk.Boss(arg);
          return;
        case Ev.Death: Push("death", null, 30f); return;
        case Ev.NearDeath: Push("near_death", null, 4f); return;
        case Ev.Biome: Crossed(arg); return;
        case Ev.Travel: Walked(value); return;
        case Ev.Dungeon: Fork("dungeon", 10f); return;
        case Ev.Fall: Fork("fall", 5f); return;
        case Ev.Portal: _portalAt = UnityEngine.Time.time; return;
        case Ev.Fish: Fork("fish", 15f); return;
        case Ev.Chop: Work(true); return;
        case Ev.Mine: Work(false); return;
        case Ev.Encumbered: Heavy(); return;
        case Ev.Afk: _walked = 0f; return;
        case Ev.Build: _builtAt = UnityEngine.Time.time; return;
      }
    }

    /// <summary>
    /// Only a land-to-land change counts. For Meadows→Ocean→BlackForest, the Ocean step sets _land
    /// to Ocean and the next step returns because from is Ocean, so no crossing talk.
    /// </summary>
    private static void Crossed(string biome)
    {
      string from = _land;
      // _land is updated even when the crossing is then rejected, so the next comparison starts
      // from the current biome.
      _land = biome;
      if (from == null || from == biome || biome == "Ocean" || from == "Ocean") return;
      if (UnityEngine.Time.time - _crossAt < CrossMinutes * 60f) return;
      // The CrossMinutes timer restarts only when a crossing is accepted.
      _crossAt = UnityEngine.Time.time;
      Push("cross", from, 2f);
    }

    // A first visit to a land replaces a plain crossing.
    internal static void NewLand(string biome)
    {
      // Drops any waiting crossing so that only the biome talk waits for this change.
      Reasons.Remove("cross");
      ReasonArgs.Remove("cross");
      Push("biome", biome, 10f);
    }

    /// <summary>
    /// Keyed by reason in MomentAt, the same map Fork uses. It stamps the time and pushes a waiting
    /// reason unless the pause since the last one has not yet passed.
    /// </summary>
    private static void Moment(string reason, float waitMinutes, float pauseMinutes)
    {
      float at;
      if (MomentAt.TryGetValue(reason, out at) && UnityEngine.Time.time - at < pauseMinutes * 60f) return;
      MomentAt[reason] = UnityEngine.Time.time;
      Push(reason, null, waitMinutes);
    }

    /// <summary>
    /// The gates run in this order: right player and ready, pause passed, MomentChance roll,
    /// Director permission. A talk is tried only on a TalkChance roll with no bubble playing and
    /// CanTalk true; otherwise one raven says a single line.
    /// </summary>
    private static void Fork(string reason, float pauseMinutes)
    {
      float now = UnityEngine.Time.time;
      Player p = Player.m_localPlayer;
      if (p == null || p != _for || now < _readyAt) return;
      float at;
      if (MomentAt.TryGetValue(reason, out at) && now - at < pauseMinutes * 60f) return;
      // The time is stamped before the chance roll, so a failed roll still uses up the pause.
      MomentAt[reason] = now;
      if (UnityEngine.Random.value >= MomentChance) return;
      if (!Director.May(Director.Voice.Event)) return;
      if (UnityEngine.Random.value < TalkChance && !TalkBubble.Playing(p) && CanTalk(p) && Play(p, reason, Chattiness(reason))) return;
      Plugin.MomentLine(reason == "heavy" ? "encumbered" : reason);
    }

    /// <summary>
    /// Counts hits per stretch, separately for wood and for ore. For example, 14 chops, then a
    /// 4-minute pause: the next chop resets the count to 0 and counts it as 1.
    /// </summary>
    private static void Work(bool wood)
    {
      float now = UnityEngine.Time.time;
      if (wood)
      {
        if (now - _chopAt > 180f) _chop = 0;
        _chopAt = now;
        if (++_chop >= WorkBlows)
        {
          _chop = 0;
          Fork("chop", 15f);
        }
      }
      else
      {
        if (now - _mineAt > 180f) _mine = 0;
        _mineAt = now;
        if (++_mine >= WorkBlows)
        {
          _mine = 0;
          Fork("mine", 15f);
        }
      }
    }

    /// <summary>
    /// Fires only when more than 30 s have passed since the last Encumbered event. Every event
    /// refreshes the time, so reports arriving less than 30 s apart never fire again. Fork's
    /// 10-minute pause applies on top.
    /// </summary>
    private static void Heavy()
    {
      bool fresh = UnityEngine.Time.time - _heavyAt > 30f;
      _heavyAt = UnityEngine.Time.time;
      if (fresh) Fork("heavy", 10f);
    }

    // A portal moment waits until the player has arrived and stood a few seconds.
    private static void Through(Player p)
    {
      if (_portalAt < 0f) return;
      // The time is re-stamped while teleporting, so the 3-second wait counts from the moment of
      // arrival.
      if (p.IsTeleporting()) { _portalAt = UnityEngine.Time.time; return; }
      if (UnityEngine.Time.time - _portalAt < 3f) return;
      _portalAt = -1f;
      Fork("portal", 10f);
    }

    /// <summary>
    /// Detects the day fraction passing 0.25 (dawn) or 0.75 (dusk) between calls, for example
    /// 0.249→0.251 fires dawn. A step backwards or of 0.01 or more, such as the day wrapping, fires
    /// nothing.
    /// </summary>
    private static void Hours()
    {
      if (EnvMan.instance == null) return;
      float now = EnvMan.instance.GetDayFraction();
      if (_dayWas >= 0f && now > _dayWas && now - _dayWas < 0.01f)
      {
        // Dawn and dusk each wait up to 4 minutes and are not noticed again within 20 minutes.
        if (_dayWas < 0.25f && now >= 0.25f) Moment("dawn", 4f, 20f);
        if (_dayWas < 0.75f && now >= 0.75f) Moment("dusk", 4f, 20f);
      }
      _dayWas = now;
    }

    // Whether a waiting reason still describes what the player is in.
    private static bool StillTrue(Player p, string reason)
    {
      string arg;
      ReasonArgs.TryGetValue(reason, out arg);
      // Checks each reason against the present. Dawn and dusk need their hour window and not being
      // underground. A biome reason needs the player still in that biome. A crossing fails back in
      // the origin land or at sea. Sail needs a ship, and walk needs a Travel event within 60 s
      // and no ship. Other reasons stay true.
      switch (reason)
      {
        case "dawn":
        case "dusk":
          return HourFits(reason) && !Senses.Underground;
        case "biome":
          return arg == null || Here(p) == arg;
        case "cross":
          if (arg == null) return true;
          if (Here(p) == arg) return false;
          return Here(p) != "Ocean";
        case "sail":
          return p.GetStandingOnShip() != null;
        case "walk":
          return UnityEngine.Time.time - _walkedAt < 60f && p.GetStandingOnShip() == null;
        default:
          return true;
      }
    }

    /// <summary>
    /// The biome enum name, compared as a string with the args stored for biome and cross reasons.
    /// </summary>
    private static string Here(Player p) => p.GetCurrentBiome().ToString();

    /// <summary>
    /// The windows are wider than the 0.25 and 0.75 edges Hours detects, so a waiting dawn or dusk
    /// reason stays valid for a while afterwards. Any reason other than "dawn" gets the dusk
    /// window.
    /// </summary>
    private static bool HourFits(string reason)
    {
      if (EnvMan.instance == null) return false;
      float h = EnvMan.instance.GetDayFraction();
      if (reason == "dawn") return h >= 0.22f && h < 0.34f;
      return h >= 0.72f && h < 0.84f;
    }

    /// <summary>
    /// For example, 300 m reported every 10 s gives 300, 600 and then 900, which passes 800, pushes
    /// walk and resets to 0. A gap of more than 30 s starts the stretch over.
    /// </summary>
    private static void Walked(int meters)
    {
      if (UnityEngine.Time.time - _walkedAt > 30f) _walked = 0f;
      _walkedAt = UnityEngine.Time.time;
      _walked += meters;
      if (_walked < WalkMeters) return;
      _walked = 0f;
      Push("walk", null, 3f);
    }

    /// <summary>
    /// Accumulates sailing time on Senses.Sailing and, on reaching the threshold, resets and pushes
    /// a 3-minute sail reason.
    /// </summary>
    private static void Sailing(Player p)
    {
      if (!Senses.Sailing)
      {
        _sailed = Mathf.Max(0f, _sailed - 1f);
        return;
      }
      _sailed += 0.5f;
      if (_sailed < SailMinutes * 60f) return;
      _sailed = 0f;
      Push("sail", null, 3f);
    }

    /// <summary>
    /// Feeding Munin waits as fed_munin and feeding Hugin as fed_hugin, with the food name as the
    /// arg, for 3 minutes.
    /// </summary>
    internal static void Fed(bool munin, string food)
    {
      Push(munin ? "fed_munin" : "fed_hugin", food, 3f);
    }

    /// <summary>
    /// The trackers and a pending reply run on every call, even while a bubble plays. A talk is
    /// tried only when the idle timer has passed or a reason waits, and the retry time allows it.
    /// </summary>
    internal static void Tick(Player p)
    {
      if (p == null) return;
      float now = UnityEngine.Time.time;
      // A different player object clears all waiting reasons and holds talks for 60 s.
      if (p != _for)
      {
        _for = p;
        _readyAt = now + 60f;
        _dayWas = -1f;
        Reasons.Clear();
        ReasonArgs.Clear();
      }
      if (_replyAt > 0f && now >= _replyAt)
      {
        _replyAt = -1f;
        Reply(p, _replyMunin);
      }
      Sailing(p);
      Hours();
      Through(p);
      if (TalkBubble.Playing(p)) return;
      if (_nextIdle < 0f) _nextIdle = now + UnityEngine.Random.Range(EveryMin, EveryMax) * 60f;
      // Any entry in Reasons makes the call due, even an expired one; Drop removes those just
      // after.
      bool due = now >= _nextIdle || Reasons.Count > 0;
      if (!due || now < _retryAt) return;
      Drop(now);
      // Waiting boss, death, near_death or biome reasons ask the Director for the Event voice;
      // anything else asks for Talk.
      if (!Director.May(EventWaiting() ? Director.Voice.Event : Director.Voice.Talk))
      {
        _retryAt = now + 20f;
        return;
      }
      if (!CanTalk(p))
      {
        // A waiting biome reason retries after 10 s; other reasons back off a random 30–60 s.
        _retryAt = now + (Reasons.ContainsKey("biome") ? 10f : UnityEngine.Random.Range(30f, 60f));
        return;
      }
      // Only an idle-timer run reschedules idle talk. A successful talk sets a full new interval,
      // and a failed idle attempt tries again in 60 s.
      bool idle = now >= _nextIdle;
      if (Start(p, idle)) _nextIdle = now + UnityEngine.Random.Range(EveryMin, EveryMax) * 60f;
      else if (idle) _nextIdle = now + 60f;
      _retryAt = now + 20f;
    }

    /// <summary>
    /// Collects the expired keys first, then removes them, because removing from a Dictionary while
    /// enumerating it throws.
    /// </summary>
    private static void Drop(float now)
    {
      List<string> old = null;
      foreach (KeyValuePair<string, float> kv in Reasons)
      {
        if (now > kv.Value)
        {
          if (old == null) old = new List<string>();
          old.Add(kv.Key);
        }
      }
      if (old == null) return;
      foreach (string r in old)
      {
        Reasons.Remove(r);
        ReasonArgs.Remove(r);
      }
    }

    /// <summary>
    /// Reports whether any of the event-class reasons is waiting.
    /// </summary>
    private static bool EventWaiting()
    {
      foreach (string r in EventReasons)
        if (Reasons.ContainsKey(r)) return true;
      return false;
    }

    // A talk needs both of the player's own ravens settled on the shoulders and a calm moment.
    private static bool CanTalk(Player p)
    {
      if (p != _for || UnityEngine.Time.time < _readyAt) return false;
      if (p.IsDead() || p.IsSleeping()) return false;
      if (Cozy.Quieted || RavenSpeech.Has(p.gameObject)) return false;
      // When Senses is ready, its fight, attack, swim and low-health (under 0.35) flags block
      // talk. Otherwise an enemy within 25 m blocks it.
      if (Senses.Ready
        ? Senses.Fight || Senses.Attacking || Senses.Swimming || Senses.Health01 < 0.35f
        : BaseAI.HaveEnemyInRange(p, p.transform.position, 25f)) return false;
      // Seat false is Hugin's and seat true is Munin's, the same mapping Start uses for trust
      // levels.
      if (!Yours(p, RavenSeat.On(p, false)) || !Yours(p, RavenSeat.On(p, true))) return false;
      if (!Shoulder.Settled(p, false, SettleSeconds) || !Shoulder.Settled(p, true, SettleSeconds)) return false;
      return true;
    }

    /// <summary>
    /// Builds the order from waiting reasons. On idle runs it adds weather, a nearby friend, fog,
    /// night, a trust gap, and finally idle. It then plays the first reason that passes its checks,
    /// removing dropped and played reasons as it goes.
    /// </summary>
    private static bool Start(Player p, bool idle)
    {
      List<string> order = new List<string>();
      foreach (string r in WaitingOrder) if (Reasons.ContainsKey(r)) order.Add(r);
      if (idle)
      {
        bool rain, snow, storm, fog;
        Sky(out rain, out snow, out storm, out fog);
        if (storm) order.Add("storm");
        if (snow) order.Add("snow");
        if (rain) order.Add("rain");
        if (Friend(p) != null) order.Add("friend");
        if (fog) order.Add("fog");
        if (EnvMan.IsNight() && !Senses.Underground) order.Add("night");
        int hugin = Trust.Level(RavenSeat.On(p, false));
        int munin = Trust.Level(RavenSeat.On(p, true));
        // A trust gap of two or more levels gives a bragging talk, for example Hugin 5 and Munin 3
        // gives gap_h.
        if (hugin - munin >= 2) order.Add("gap_h");
        else if (munin - hugin >= 2) order.Add("gap_m");
        order.Add("idle");
      }
      foreach (string r in order)
      {
        // A jealousy reason is dropped when the other raven was also fed today.
        if (r == "fed_hugin" && Trust.FedToday(RavenSeat.On(p, true))) { Reasons.Remove(r); continue; }
        if (r == "fed_munin" && Trust.FedToday(RavenSeat.On(p, false))) { Reasons.Remove(r); continue; }
        if (!StillTrue(p, r)) { Reasons.Remove(r); ReasonArgs.Remove(r); continue; }
        // Situational reasons are sometimes passed over in favour of the ones after them.
        if (UnityEngine.Random.value > 0.6f && r != order[order.Count - 1]
          && (r == "rain" || r == "fog" || r == "night" || r == "snow" || r == "storm"
            || r == "friend" || r == "gap_h" || r == "gap_m")) continue;
        if (Play(p, r, Chattiness(r)))
        {
          Reasons.Remove(r);
          ReasonArgs.Remove(r);
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Reads the current underground, indoor and biome state from Senses.
    /// </summary>
    private static void Sky(out bool rain, out bool snow, out bool storm, out bool fog)
    {
      Sky(Senses.Underground, Senses.Indoors, Senses.Biome, out rain, out snow, out storm, out fog);
    }

    // The weather by the current environment's name; the ash lands' haze is neither rain nor fog.
    internal static void Sky(bool underground, bool roofed, Heightmap.Biome biome, out bool rain, out bool snow, out bool storm, out bool fog)
    {
      // Matching is by case-insensitive substring of the environment name. Ash lands, or an ash or
      // cinder name, rule out rain and fog. Snow rules out storm unless "thunder" appears, and a
      // roof rules out only rain.
      rain = snow = storm = fog = false;
      if (EnvMan.instance == null || underground) return;
      EnvSetup env = EnvMan.instance.GetCurrentEnvironment();
      string name = env == null || env.m_name == null ? "" : env.m_name;
      bool ash = biome == Heightmap.Biome.AshLands || Has(name, "ash") || Has(name, "cinder");
      snow = Has(name, "snow");
      storm = Has(name, "thunder") || (Has(name, "storm") && !snow);
      rain = !ash && !snow && !roofed && Has(name, "rain");
      fog = !ash && (Has(name, "mist") || Has(name, "fog"));
    }

    /// <summary>
    /// Snapshots the situation flags that Fits reads, so every line of one talk is checked against
    /// the same state. Without an EnvMan the hour counts as 0.5, which falls in the day window.
    /// </summary>
    private static void Look()
    {
      _sky = !Senses.Underground && !Senses.Indoors;
      _night = EnvMan.IsNight();
      float h = EnvMan.instance != null ? EnvMan.instance.GetDayFraction() : 0.5f;
      _day = h >= 0.2f && h <= 0.82f;
      Player p = Player.m_localPlayer;
      ItemDrop.ItemData w = p != null ? p.GetCurrentWeapon() : null;
      _sword = w != null && w.m_shared != null && w.m_shared.m_skillType == Skills.SkillType.Swords;
      _built = UnityEngine.Time.time - _builtAt <= 600f; // built something in the last 10 minutes
      _woods = Woods();
      bool rain, snow, storm, fog; Sky(out rain, out snow, out storm, out fog);
      _wet = rain || storm;
    }

    // The fits callback for every talk line: a line that names something not around never plays.
    private static bool Fits(string line)
    {
      // Each check ties word stems in a line to a flag. The first pair of stems needs open sky and
      // night, and the second needs open sky and day.
      if (Has(line, "зорі") || Has(line, "зірк")) { if (!_sky || !_night) return false; }
      if (Has(line, "сонц")) { if (!_sky || !_day) return false; }
      if (Has(line, "мечем") && !_sword) return false;
      if (Has(line, "будує") && !_built) return false;
      // The short stem goes through Word, so it matches only at the start of a word.
      if ((Has(line, "дерев") || Word(line, "ліс")) && !_woods) return false;
      // This phrase is rejected while it is wet (rain or storm).
      if (Has(line, "дощ пішов") && _wet) return false;
      return true;
    }

    /// <summary>
    /// A case-insensitive ordinal search.
    /// </summary>
    private static bool Has(string line, string word) =>
      line.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// Underground or on a ship never counts as woods; otherwise only the listed biomes do.
    /// </summary>
    private static bool Woods() {
      if (Senses.Underground || Senses.OnShip) return false;
      switch (Senses.Biome) {
        case Heightmap.Biome.Meadows: case Heightmap.Biome.Swamp: case Heightmap.Biome.Mountain:
        case Heightmap.Biome.BlackForest: case Heightmap.Biome.Plains: case Heightmap.Biome.Mistlands: return true;
        default: return false;
      }
    }

    // The stem at the start of a word: not preceded by a letter.
    private static bool Word(string l, string stem) {
      // Tries every occurrence of the stem. For stem "ore" in "more ore", the match at index 2
      // follows the letter m and is rejected, while the one at index 5 follows a space and counts.
      for (int i = l.IndexOf(stem, StringComparison.OrdinalIgnoreCase); i >= 0; i = l.IndexOf(stem, i + 1, StringComparison.OrdinalIgnoreCase))
        if (i == 0 || !char.IsLetter(l[i - 1])) return true;
      return false;
    }

    /// <summary>
    /// Returns the nearest other living, unflagged player within 20 m, or null. Start and Make each
    /// call it, so it is evaluated afresh both times.
    /// </summary>
    private static Player Friend(Player p)
    {
      Player near = null; float best = 20f;
      foreach (Player other in Player.GetAllPlayers())
      {
        if (other == null || other == p || other.IsDead()) continue;
        if (Shadow.Flagged(other)) continue;
        float d = Vector3.Distance(other.transform.position, p.transform.position);
        if (d < best) { best = d; near = other; }
      }
      return near;
    }

    // The chance each optional step of a talk is still said.
    private static float Chattiness(string reason)
    {
      // A value of 0.55 means each optional step is said 55% of the time, and the first one
      // skipped ends the talk. Two optional steps in a row both play about 30% of the time (0.55 ×
      // 0.55).
      switch (reason)
      {
        case "rest": return 0.75f;                 // around the fire the ravens feel chatty
        case "idle": case "night": case "rain": case "fog": return 0.55f;
        case "gap_h": case "gap_m":
        case "fed_hugin": case "fed_munin": return 0.5f;
        case "walk": case "sail": return 0.6f;     // a long way: the ravens have thoughts
        case "cross": return 0.5f;
        case "heavy": case "fall": case "portal": return 0.4f; // a fork reacts, it does not lecture
        case "dungeon": case "fish": case "chop": case "mine":
        case "snow": case "storm": case "dawn": case "dusk": case "friend": return 0.5f;
        default: return 0.35f;                     // boss, death, near_death, biome: short on purpose
      }
    }

    /// <summary>
    /// Returns true only when a rest scene actually played after the chance gate and CanTalk
    /// passed.
    /// </summary>
    internal static bool Fireside(Player p)
    {
      if (UnityEngine.Random.value > FiresideChance || TalkBubble.Playing(p) || !CanTalk(p)) return false;
      return Play(p, "rest", Chattiness("rest"));
    }

    // After one raven's line, the other may answer it a little later.
    internal static void AfterThought(Player p, bool munin, string line)
    {
      // Only one reply can be pending; a later call overwrites the earlier one.
      if (p == null || UnityEngine.Random.value > ReactChance) return;
      ItemDrop.ItemData seat = RavenSeat.On(p, !munin);
      // The answering raven must be present, active, not away and not hostile, and settled for at
      // least 1 s.
      if (seat == null || !Trust.Active(seat) || Trust.Away(seat) || Trust.Hostile(seat)) return;
      if (!Shoulder.Settled(p, !munin, 1f)) return;
      _replyMunin = !munin;
      // The delay is 60% of the line's reading time, clamped to 2.5–7 s. For example, 10 s gives 6
      // s, and 2 s gives 1.2 s, which is raised to 2.5 s.
      _replyAt = UnityEngine.Time.time + Mathf.Clamp(RavenSpeech.ReadSeconds(line) * 0.6f, 2.5f, 7f);
    }

    private static void Reply(Player p, bool munin)
    {
      if (Plugin.Instance == null || RavenSeat.On(p, munin) == null) return;
      // A zero settle time only requires the raven to be on the shoulder now.
      if (!Shoulder.Settled(p, munin, 0f)) return;
      Look();
      // The reaction uses the same condition predicate as the talk.
      Patterns.Fits = FitsFn;
      string said;
      // Fits is installed only for this compose and cleared in finally, so later composes
      // elsewhere do not see it.
      try { said = Plugin.Instance.ComposeTagged(p, munin, munin ? "dlg_react_m" : "dlg_react_h"); }
      finally { Patterns.Fits = null; }
      if (!string.IsNullOrEmpty(said)) RavenSkills.SayFromShoulder(p, munin, said);
    }

    // Dev console: run a talk right now, whatever the clock says.
    // "any" picks any reason that has a scene.
    internal static string Force(Player p, string reason)
    {
      if (p == null) return "Нема гравця.";
      // "react" schedules a reply 0.5 s ahead for a random raven, and Tick delivers it. Other
      // reasons skip timers, the Director and CanTalk, but still need both seats filled and no
      // bubble playing.
      if (reason == "react") { _replyMunin = UnityEngine.Random.value < 0.5f; _replyAt = UnityEngine.Time.time + 0.5f; return "Відповідь на думку від " + Plugin.RavenName(_replyMunin); }
      if (RavenSeat.On(p, false) == null || RavenSeat.On(p, true) == null) return "Для розмови потрібні обидва ворони на плечах.";
      if (TalkBubble.Playing(p)) return "Вони вже розмовляють.";
      if (reason == "any")
      {
        List<string> whens = new List<string>();
        foreach (Scene s in Scenes()) if (!whens.Contains(s.When)) whens.Add(s.When);
        // Tries each distinct When value once, in random order, until one plays.
        while (whens.Count > 0)
        {
          string w = whens[UnityEngine.Random.Range(0, whens.Count)];
          whens.Remove(w);
          if (Play(p, w, Chattiness(w))) return "Розмова: " + w;
        }
        return "Жодна сцена зараз не підійшла.";
      }
      if (Play(p, reason, Chattiness(reason))) return "Розмова: " + reason;
      return "Нема сцени для «" + reason + "». Приводи: idle, rest, walk, sail, cross, dungeon, fall, heavy, portal, fish, chop, mine, snow, storm, dawn, dusk, friend, rain, fog, night, boss, near_death, death, biome, fed_hugin, fed_munin, gap_h, gap_m, а також react (відповідь на думку) і any (будь-яка).";
    }

    /// <summary>
    /// Prefers scenes not in the player's recent list and falls back to all scenes for the reason.
    /// It picks by weight without putting scenes back until Make yields lines, then remembers the
    /// scene, plays locally, broadcasts, and books the Director for the summed pace plus 2 s.
    /// </summary>
    private static bool Play(Player p, string reason, float chatty)
    {
      if (Plugin.Instance == null) return false;
      // Look must run before Make so that Fits sees the current situation.
      Look();
      List<Scene> tried = new List<Scene>();
      List<Scene> all = Scenes();
      List<string> recent = Recent(p);
      // Fresh scenes first: a scene said recently for this player is skipped while others fit.
      foreach (Scene s in all) if (s.When == reason && !recent.Contains(s.Id)) tried.Add(s);
      if (tried.Count == 0) foreach (Scene s in all) if (s.When == reason) tried.Add(s);
      while (tried.Count > 0)
      {
        Scene pick = Weighted(tried);
        tried.Remove(pick);
        List<TalkBubble.Line> lines = Make(p, pick, reason, chatty);
        if (lines != null)
        {
          Remember(p, pick.Id);
          TalkBubble.Play(p, lines, true);
          Send(p, lines);
          Director.Voice voice = reason == "boss" || reason == "death" || reason == "near_death" || reason == "biome"
            || reason == "heavy" || reason == "fall" || reason == "portal" || reason == "dungeon" ? Director.Voice.Event
            : Director.Voice.Talk;
          float talk = 0f;
          foreach (TalkBubble.Line l in lines) talk += TalkBubble.Pace(l.Text);
          Director.Spoke(voice, talk + 2f);
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Callers pass a non-empty list. With weights 1 and 3, total is 4 and r is 0..3: r = 0 returns
    /// the first scene, and 1–3 return the second.
    /// </summary>
    private static Scene Weighted(List<Scene> list)
    {
      int total = 0;
      foreach (Scene s in list) total += s.Weight;
      int r = UnityEngine.Random.Range(0, total);
      foreach (Scene s in list)
      {
        r -= s.Weight;
        if (r < 0) return s;
      }
      return list[0];
    }

    private sealed class Step
    {
      /// <summary>
      /// True for an M marker, in Latin or Cyrillic, and false for H.
      /// </summary>
      public bool Munin;
      public string Tag;       // dialogue tag for one of the ravens' voice files
      public bool Optional;    // H?/M?: the talk may stop here
    }

    private sealed class Scene
    {
      public string Id;        // anchor for the recent-id list
      /// <summary>
      /// The reason this scene answers, lowercased; it defaults to idle when the header has no
      /// when= token.
      /// </summary>
      public string When;
      /// <summary>
      /// Clamped to 1–20 when parsed.
      /// </summary>
      public int Weight = 1;
      public readonly List<Step> Steps = new List<Step>();
    }

    /// <summary>
    /// Returns the cached scenes while the file's UTC write time is unchanged. If the file is
    /// missing the built-in Defaults are parsed. If reading fails, the defaults are parsed and the
    /// stamp is still recorded, so they stay cached until the file changes.
    /// </summary>
    private static List<Scene> Scenes()
    {
      // Mod file next to the plugin's config, so the player can see and edit it.
      string path = _dir != null ? Path.Combine(_dir, FileName) : null;
      DateTime stamp = path != null && File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
      if (_scenes != null && stamp == _stamp) return _scenes;
      _stamp = stamp;

      string[] src = Defaults;
      try { if (stamp != DateTime.MinValue) src = File.ReadAllLines(path, System.Text.Encoding.UTF8); } catch { /* keep the defaults */ }

      List<Scene> list = new List<Scene>();
      Scene cur = null;
      foreach (string raw in src)
      {
        string line = raw.Trim();
        // Blank lines and lines starting with # are skipped.
        if (line.Length == 0 || line.StartsWith("#")) continue;
        // Header: [id] when=... weight=...
        if (line.StartsWith("["))
        {
          int close = line.IndexOf(']');
          // A header with no closing bracket sets the current scene to null, so the steps under it
          // are dropped.
          if (close < 0) { cur = null; continue; }
          cur = new Scene { Id = line.Substring(1, close - 1).Trim(), When = "idle" };
          foreach (string tok in line.Substring(close + 1).Split(new[] { ' ', ';', '\t' }, StringSplitOptions.RemoveEmptyEntries))
          {
            int eq = tok.IndexOf('=');
            // Tokens without a key before "=" are ignored, and unknown keys are ignored too.
            if (eq <= 0) continue;
            string key = tok.Substring(0, eq).Trim().ToLowerInvariant();
            string val = tok.Substring(eq + 1).Trim();
            if (key == "when") cur.When = val.ToLowerInvariant();
            else if (key == "weight" && int.TryParse(val, out int w)) cur.Weight = Mathf.Clamp(w, 1, 20);
          }
          list.Add(cur);
          continue;
        }
        // Step lines before any valid header, and steps beyond MaxLines, are ignored without
        // notice.
        if (cur == null || cur.Steps.Count >= MaxLines) continue;
        string[] parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        // A step needs a marker and a tag; any words after the tag are ignored.
        if (parts.Length < 2) continue;
        string who = parts[0].ToUpperInvariant();
        bool optional = who.EndsWith("?");
        who = who.TrimEnd('?');
        // Latin and Cyrillic lookalikes are both accepted, whatever layout the file was edited on.
        if (who != "H" && who != "M" && who != "Х" && who != "М") continue;      // typo or unknown marker
        // Both the Latin and the Cyrillic M make a Munin step.
        cur.Steps.Add(new Step { Munin = who == "M" || who == "М", Tag = parts[1], Optional = optional });
      }
      // Scenes left with no steps are removed so they are never picked.
      list.RemoveAll(s => s.Steps.Count == 0);
      _scenes = list;
      return list;
    }

    /// <summary>
    /// Writes a new file with a header and the defaults. An existing file without the current
    /// revision stamp instead gets every default scene whose "[id]" text it lacks appended. Errors
    /// are only logged.
    /// </summary>
    internal static void Init(string dir) // the plugin's own folder
    {
      _dir = dir;
      try
      {
        string path = Path.Combine(dir, FileName);
        // The exact stamp line marks an up-to-date file; if it is found, nothing is written.
        string stamp = "# talk rev " + Revision;
        if (!File.Exists(path))
        {
          List<string> head = new List<string>();
          head.Add("# Розмови Хугіна й Муніна між собою. Сцена: [назва] when=привід weight=вага, далі кроки по черзі:");
          head.Add("#   H або M — хто говорить, далі тег (його шаблони й частини — у hugin_patterns.txt / munin_patterns.txt).");
          head.Add("#   H? / M? — крок, якого може й не бути: перший пропущений закінчує розмову, тож пиши його як гарне останнє слово.");
          head.Add("# Приводи: idle (просто так), rest (біля вогню), walk (довго йдемо), sail (довго пливемо), cross (перейшли в інший край), biome (уперше в новому краї),");
          head.Add("#   dungeon (підземелля), fall (падіння), heavy (перевантаження), portal, fish (риба), chop (рубка), mine (руда), snow, storm, dawn, dusk, friend (інший гравець поруч), rain, fog, night, boss, near_death, death, fed_hugin, fed_munin, gap_h, gap_m,");
          head.Add("#   perch (обидва на жердині; там же й idle, rest, rain, fog, snow, storm, night, dawn, dusk, friend, gap_h, gap_m).");
          head.Add("# Не більше 4 реплік. Файл можна правити під час гри.");
          head.Add(stamp);
          head.AddRange(Defaults);
          // Written as UTF-8 without a byte order mark.
          File.WriteAllLines(path, head.ToArray(), new System.Text.UTF8Encoding(false));
        }
        else
        {
          // An older file gets the default scenes it is missing appended, nothing rewritten.
          string text = File.ReadAllText(path, System.Text.Encoding.UTF8);
          if (text.Contains(stamp)) return;
          List<string> add = new List<string>();
          add.Add("");
          add.Add(stamp);
          bool on = false;
          foreach (string line in Defaults)
          {
            // Each header decides whether its block is copied, and the blank separator that
            // follows belongs to that block. An "[id]" found anywhere in the text, even in a
            // comment, counts as present.
            if (line.StartsWith("[")) on = !text.Contains(line.Substring(0, line.IndexOf(']') + 1));
            if (on) add.Add(line);
          }
          // The added block starts on a new line after whatever the file ended with.
          File.AppendAllText(path, "\n" + string.Join("\n", add.ToArray()) + "\n", new System.Text.UTF8Encoding(false));
        }
      }
      catch (Exception e) { Log("Talks file: " + e.Message); }
    }

    /// <summary>
    /// Sets per-reason arguments in Composer.Extra, installs Fits, and composes each step for its
    /// raven. Everything is cleared in finally, including on the early null return for a missing
    /// friend. It returns null unless at least two lines were produced.
    /// </summary>
    private static List<TalkBubble.Line> Make(Player p, Scene s, string reason, float chatty)
    {
      List<TalkBubble.Line> lines = new List<TalkBubble.Line>();
      string arg;
      ReasonArgs.TryGetValue(reason, out arg);
      Composer.Extra.Clear();
      Patterns.Fits = FitsFn;
      try
      {
        if (reason == "boss" && !string.IsNullOrEmpty(arg) && _dir != null)
          Composer.CreatureForms(_dir, Composer.Extra, "boss", arg);
        if (reason == "fed_hugin" || reason == "fed_munin")
          Composer.Extra["food"] = string.IsNullOrEmpty(arg) ? "Їжа" : arg;
        if (reason == "cross")
          Composer.BiomeForms(Composer.Extra, "from", arg);
        if (reason == "friend")
        {
          Player mate = Friend(p);
          if (mate == null) return null;
          Composer.Extra["friend"] = mate.GetPlayerName();
        }
        // What the first line said, so the following lines can answer it.
        string want = null;
        foreach (Step step in s.Steps)
        {
          if (lines.Count >= MaxLines) break;
          // The first optional step that loses the roll ends the talk there.
          if (step.Optional && UnityEngine.Random.value > chatty) break;
          // The first non-null ThreadGot becomes the thread passed to every following step, so
          // later lines can answer the opening one.
          Patterns.ThreadWant = want;
          string said = null;
          // A line that repeats what was already said is composed again, a few times at most.
          for (int t = 0; t < 4; t++)
          {
            said = Plugin.Instance.ComposeTagged(p, step.Munin, step.Tag);
            // A line that repeats what was said is composed again, up to 4 tries; after the fourth
            // the last attempt is kept, echo or not.
            if (string.IsNullOrEmpty(said) || !Echoes(said, lines)) break;
          }
          if (want == null && Patterns.ThreadGot != null) want = Patterns.ThreadGot;
          if (string.IsNullOrEmpty(said))
          {
            if (step.Optional) break;   // the talk just ends early
            return null;                // missing required line: no talk
          }
          // Grammar.Fix is applied to each line for this player before it is stored.
          lines.Add(new TalkBubble.Line { Munin = step.Munin, Text = Grammar.Fix(said, p) });
        }
      }
      finally { Composer.Extra.Clear(); Patterns.ThreadWant = null; Patterns.Fits = null; }
      return lines.Count >= 2 ? lines : null;
    }

    // --- Perch talk ----------------------------------------------------------

    // Ravens on a perch talk among themselves with the same dialogues.txt scenes; only the
    // arguments differ: the given levels, name and voices, and {friend} when one is given.
    internal static readonly string[] PerchReasons =
      { "perch", "idle", "rest", "rain", "fog", "snow", "storm", "night", "dawn", "dusk", "friend", "gap_h", "gap_m" };

    /// <summary>
    /// Uses the same scenes as shoulder talk but composes through ComposePerch with the given
    /// levels, name, gender, voices and optional friend. It does not install Fits or apply
    /// Grammar.Fix. A scene that fails falls through to the next weighted pick; "perch" uses idle
    /// chattiness.
    /// </summary>
    internal static List<TalkBubble.Line> PerchTalk(string reason, int levelH, int levelM,
      string name, bool female, string friend, List<string> recent,
      int voiceH = -1, int voiceM = -1)
    {
      if (Plugin.Instance == null || Array.IndexOf(PerchReasons, reason) < 0) return null;
      // A friend scene with no friend name returns null straight away.
      if (reason == "friend" && string.IsNullOrEmpty(friend)) return null; // nobody came: say nothing
      string dir = Plugin.Instance.PhraseDir;
      List<Scene> scenes = new List<Scene>();
      foreach (Scene s in Scenes())
      {
        if (s.When != reason) continue;
        if (recent == null || !recent.Contains(s.Id)) scenes.Add(s);
      }
      if (scenes.Count == 0)
        foreach (Scene s in Scenes()) if (s.When == reason) scenes.Add(s);
      Dictionary<string, string> extra = new Dictionary<string, string>();
      if (!string.IsNullOrEmpty(friend)) extra["friend"] = friend;
      float chatty = Chattiness(reason == "perch" ? "idle" : reason);
      while (scenes.Count > 0)
      {
        Scene pick = Weighted(scenes);
        scenes.Remove(pick);
        List<TalkBubble.Line> lines = new List<TalkBubble.Line>();
        string want = null;
        bool failed = false;
        try
        {
          foreach (Step step in pick.Steps)
          {
            if (lines.Count >= MaxLines) break;
            if (step.Optional && UnityEngine.Random.value > chatty) break;
            Patterns.ThreadWant = want;
            string said = null;
            for (int t = 0; t < 4; t++)
            {
              said = Composer.ComposePerch(dir, step.Munin, step.Tag,
                step.Munin ? levelM : levelH, name, female, extra, step.Munin ? voiceM : voiceH);
              if (string.IsNullOrEmpty(said) || !Echoes(said, lines)) break;
            }
            if (want == null && Patterns.ThreadGot != null) want = Patterns.ThreadGot;
            if (string.IsNullOrEmpty(said))
            {
              if (step.Optional) break;
              failed = true;
              break;
            }
            lines.Add(new TalkBubble.Line { Munin = step.Munin, Text = said });
          }
        }
        finally { Patterns.ThreadWant = null; }
        // A missing required line or fewer than two lines discards this scene and tries the next
        // one.
        if (failed || lines.Count < 2) continue;
        if (recent != null)
        {
          // The caller's recent list is updated in place: the played id moves to the end and only
          // the newest six are kept.
          recent.Remove(pick.Id);
          recent.Add(pick.Id);
          while (recent.Count > 6) recent.RemoveAt(0);
        }
        return lines;
      }
      return null;
    }

    // 3-word shingles that the talk already said (either raven's), case- and punctuation-blind.
    private static bool Echoes(string line, List<TalkBubble.Line> said)
    {
      // A 3-word shingle of the new line found in any earlier line counts as an echo, for example
      // "wind is cold" inside "the wind is cold today". Lines of fewer than three words never
      // echo.
      if (said.Count == 0) return false;
      string[] say = Words(line);
      for (int i = 0; i + 3 <= say.Length; i++)
      {
        // Padding with spaces on both sides keeps a shingle from matching the middle of a longer
        // word.
        string gram = " " + say[i] + " " + say[i + 1] + " " + say[i + 2] + " ";
        foreach (TalkBubble.Line prev in said)
          if ((" " + string.Join(" ", Words(prev.Text)) + " ").Contains(gram)) return true;
      }
      return false;
    }

    /// <summary>
    /// Lowercases the text and keeps letters and apostrophes, both ' and ’. Digits and punctuation
    /// become separators.
    /// </summary>
    private static string[] Words(string s)
    {
      System.Text.StringBuilder b = new System.Text.StringBuilder(s.Length);
      string low = s.ToLowerInvariant();
      for (int i = 0; i < low.Length; i++)
      {
        char c = low[i];
        b.Append(char.IsLetter(c) || c == '\'' || c == '\u2019' ? c : ' ');
      }
      return b.ToString().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
    }

    // --- per-player memory of what the pack already said (csv scene ids) ----

    private static List<string> Recent(Player p)
    {
      string raw;
      List<string> list = new List<string>();
      // A player without the key gets an empty list.
      if (p.m_customData.TryGetValue(RecentKey, out raw)) list.AddRange(raw.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
      return list;
    }

    /// <summary>
    /// Moves the id to the end of the list, keeps the newest eight, and writes the list back into
    /// the player's custom data.
    /// </summary>
    private static void Remember(Player p, string id)
    {
      List<string> list = Recent(p);
      list.Remove(id);
      list.Add(id);
      while (list.Count > 8) list.RemoveAt(0);
      p.m_customData[RecentKey] = string.Join(",", list.ToArray());
    }

    /// <summary>
    /// Must run before any talk arrives; it needs ZRoutedRpc.instance to exist.
    /// </summary>
    internal static void Register()
    {
      ZRoutedRpc.instance.Register<ZPackage>(RpcTalk, OnTalk);
    }

    /// <summary>
    /// Package layout: owner ZDOID, position, line count, then a (bool, string) pair for each line.
    /// OnTalk reads back in exactly this order. It is sent to target 0, and OnTalk drops the copy
    /// whose sender is this session.
    /// </summary>
    private static void Send(Player p, List<TalkBubble.Line> lines)
    {
      if (ZRoutedRpc.instance == null || ZNet.instance == null) return;
      ZPackage pkg = new ZPackage();
      pkg.Write(p.GetZDOID());
      pkg.Write(p.transform.position);
      pkg.Write(lines.Count);
      foreach (TalkBubble.Line l in lines) { pkg.Write(l.Munin); pkg.Write(l.Text); }
      ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcTalk, pkg);
    }

    private static void OnTalk(long sender, ZPackage pkg)
    {
      Player me = Player.m_localPlayer;
      if (me == null || sender == ZDOMan.GetSessionID()) return;
      ZDOID owner = pkg.ReadZDOID();
      Vector3 at = pkg.ReadVector3();
      // At most MaxLines lines are read; anything past them in the package is left unread.
      int n = Mathf.Min(pkg.ReadInt(), MaxLines);
      List<TalkBubble.Line> lines = new List<TalkBubble.Line>();
      for (int i = 0; i < n; i++)
        lines.Add(new TalkBubble.Line { Munin = pkg.ReadBool(), Text = pkg.ReadString() });

      // Only show a talk that happens nearby.
      if (Vector3.Distance(me.transform.position, at) > 100f) return;
      // Shows the talk on the owner's player object when it is found. A flagged owner ends the
      // search without showing anything.
      foreach (Player p in Player.GetAllPlayers())
      {
        if (p == null || p == me || p.GetZDOID() != owner) continue;
        if (Shadow.Flagged(p)) break;
        TalkBubble.Play(p, lines, false);
        break;
      }
    }

    /// <summary>
    /// Logs through the plugin only when an instance exists; otherwise the message is dropped.
    /// </summary>
    private static void Log(string s) { if (Plugin.Instance != null) Plugin.Instance.Log(s); }
  }
}
