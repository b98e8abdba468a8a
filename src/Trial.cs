using HarmonyLib;
using UnityEngine;

namespace WeldaVex;

/// <summary>
/// The trial path – a timed errand whose reward is a raven. Passed – the raven is given;
/// failed – Odin leaves.
/// </summary>
// Left out of the build: 002_WeldaVex/src/RavenTrial.cs holds the built one, the fullest (nest calling,
// Odin's arrival, the Tick that Errands uses); this copy's HadKind/HadHuginKey/HadMuninKey are joined into it.
#if WELDAVEX_OLD_COPY
internal static class Trial
{
  internal static float DaysToDo = 3f;
  internal const string Key = "RavenWatch_trial";
  internal const string BossKey = "defeated_eikthyr";
  internal const string HadKey = "RavenWatch_hadRaven";
  internal const string HadHuginKey = "RavenWatch_hadHugin";
  internal const string HadMuninKey = "RavenWatch_hadMunin";

  private static float DayLen
  {
    // A day is never shorter than 60 seconds, so the deadline stays positive on very short days;
    // with no EnvMan, 1800 seconds is used. For example, a 1200-second day gives a deadline of 3 ×
    // 1200 = 3600 seconds.
    get { return EnvMan.instance != null ? Mathf.Max(60f, (float)EnvMan.instance.m_dayLengthSec) : 1800f; }
  }

  /// <summary>Trial state stored on the player: empty, "done" or "failed".</summary>
  internal static string State(Player p) { string s; return p != null && p.m_customData.TryGetValue(Key, out s) ? s : ""; }
  /// <summary>
  /// Any stored state, "done" or "failed", means the trial can't be started again.
  /// </summary>
  internal static bool Over(Player p) { return State(p).Length > 0; }

  /// <summary>Does the player carry a raven, in the inventory or on the shelf?</summary>
  internal static bool HasRaven(Player p)
  {
    if (p == null) return false;
    bool m;
    foreach (var it in p.GetInventory().GetAllItems())
      if (RavenItem.IsRaven(it, out m)) return true;
    foreach (var it in RavenSeat.Shelved(p))
      if (RavenItem.IsRaven(it, out m)) return true;
    return false;
  }

  /// <summary>Has the player ever had a raven of this kind, or does a backup copy of it exist?</summary>
  internal static bool HadKind(Player p, bool munin)
  {
    // A backup copy counts as having had the raven even when the flag was never set.
    return p != null && (p.m_customData.ContainsKey(munin ? HadMuninKey : HadHuginKey) || Backup.HasCopy(p, munin));
  }

  /// <summary>Is the current run a trial?</summary>
  internal static bool Running(Player p)
  {
    var r = Errands.Of(p);
    return r != null && r.Def != null && r.Def.Trial;
  }

  /// <summary>How much time is left until the run is over?</summary>
  internal static float TimeLeft(ErrandRun r) { return (float)(r.Given + DaysToDo * DayLen - WorldTime.Now); }

  internal static string From(ErrandRun r)
  {
    string who = r.Munin ? Lang.T("Муніна") : Lang.T("Хугіна");
    return r.Def != null && r.Def.Trial
      ? Lang.F("нагорода — {0} · ще {1}", Plugin.RavenName(r.Munin), RavenAbilities.Span(Mathf.Max(0f, TimeLeft(r))))
    : Lang.F("від {0}", who);
  }

  /// <summary>A hover for the empty nest while a trial is running; null otherwise.</summary>
  private static string Hover(Player p, NestView v)
  {
    return Running(p)
      ? "[<color=yellow><b>$KEY_Use</b></color>] " + (Errands.Of(p).Current is BringStep ? Lang.T("Покласти в чашу для випробування") : Lang.T("Подивитися випробування"))
      : null;
  }

  /// <summary>A nest without a raven: the trial hover if one is running, a hint otherwise.</summary>
  internal static string NoRavenHover(Player p, NestView v)
  {
    string h = Hover(p, v);
    return h ?? "<color=#9A9A9A>" + Lang.T("Посади сюди своїх воронів, коли вони будуть.") + "</color>";
  }

  /// <summary>A press on a nest without a raven: the trial interaction, or the hover text shown as a message.</summary>
  internal static void NoRavenUse(Player p, NestView v)
  {
    if (Use(p, v)) return;
    string h = NoRavenHover(p, v);
    // Take the text between the first '>' and the last '<'.
    int a = h.IndexOf('>'), b = h.LastIndexOf('<');
    RavenMsg.Center(p, a >= 0 && b > a ? h.Substring(a + 1, b - a - 1) : h, 1);
  }

  /// <summary>Interaction with the nest while a trial is running: hand in the items or open the book. Returns false when no trial is running.</summary>
  internal static bool Use(Player p, NestView v)
  {
    if (!Running(p)) return false;
    if (Errands.Of(p).Current is BringStep)
    {
      var miss = Errands.HandIn(p);
      if (miss == null) { RavenMsg.Center(p, Lang.T("Одін прийняв."), 1); return true; }
      RavenMsg.Center(p, miss, 1);
    }
    // The book also opens after a failed hand-in, below the message listing what is missing.
    RavenBook.OpenPath();
    return true;
  }

  /// <summary>The trial is passed – the raven is given.</summary>
  internal static void Passed(Player p, bool munin)
  {
    if (p == null) return;
    // The state is written before the raven is made, so the trial counts as done even if NewRaven
    // returns null.
    p.m_customData[Key] = "done";
    var raven = RavenItem.NewRaven(munin);
    if (raven != null)
    {
      Trust.Promise(raven, p);
      // When the inventory is full, the raven is dropped just in front of the player at chest
      // height rather than lost.
      if (!p.GetInventory().AddItem(raven))
        ItemDrop.DropItem(raven, 1, p.transform.position + p.transform.forward + Vector3.up, Quaternion.identity);
    }
    RavenFx.Play("sfx_raven_kaw", p.transform.position + Vector3.up * 2f, Quaternion.identity);
    RavenMsg.Center(p, Lang.F("Одін дотримав слова: {0} тепер твій. Він ще спить.", Plugin.RavenName(munin)), 1);
    Errands.Log("trial passed by " + p.GetPlayerName() + ": " + (munin ? "Munin" : "Hugin") + " given");
  }

  /// <summary>The trial is failed – Odin leaves.</summary>
  internal static void Failed(Player p, string why)
  {
    // A repeated failure is ignored, so the message shows only once.
    if (p == null || State(p) == "failed") return;
    p.m_customData[Key] = "failed";
    RavenMsg.Center(p, why != null ? Lang.F("Випробування провалено: {0}. Одін пішов.", why) : Lang.T("Ти відмови{вся|лася} від випробування. Одін пішов."), 1);
  }

  /// <summary>raven trial [done | fail] – checking and manipulating the trial.</summary>
  internal static string Cmd(Player p, string[] a)
  {
    if (p == null) return "Нема гравця.";
    // With no argument, the default branch prints the state and usage.
    string act = a.Length > 1 ? a[1].ToLowerInvariant() : "";
    var r = Errands.Of(p);
    switch (act)
    {
      case "done":
        if (!Running(p)) return "Випробування нема.";
        // Setting the step past the last one marks every step complete; the run is then treated as
        // finished on its next check rather than passing here.
        r.Step = r.Steps.Length; Errands.Keep(p, r);
        return "Буде виконано за мить.";
      case "fail":
        if (!Running(p)) return "Випробування нема.";
        // Moving the start back by one second more than the allowed span makes TimeLeft negative,
        // so the trial times out on the next deadline check without waiting.
        r.Given = WorldTime.Now - DaysToDo * DayLen - 1;   // move the start back past the deadline
        Errands.Keep(p, r);
        return "Час вийде за мить.";
      default:
        return string.Concat(new object[] { "стан «", State(p), "», триває: ", Running(p), Running(p) ? ", ще " + RavenAbilities.Span(Mathf.Max(0f, TimeLeft(r))) : "", "\nraven trial done | fail" });
    }
  }
}
#endif

/// <summary>Raven nests can be built only after Eikthyr is defeated.</summary>
[HarmonyPatch(typeof(Player), "HaveRequirements", new System.Type[] { typeof(Piece), typeof(Player.RequirementMode) })]
internal static class NestNeedsEikthyr
{
  static void Postfix(Player __instance, Piece piece, ref bool __result)
  {
    // Only pieces whose name starts with RavenWatch_nest_ are checked, and only when the build
    // would otherwise be allowed.
    if (!__result || piece == null || !piece.name.StartsWith("RavenWatch_nest_", System.StringComparison.Ordinal)) return;
    if (!Stage.Has(__instance, "defeated_eikthyr")) __result = false;
  }
}
