/*
 * Once a second, a shoulder raven may remark on the first unnoticed Odin or foreign raven near the
 * player, with Odins checked first and at most one remark per tick. Awake postfixes fill the two
 * lists, Tick prunes and scans them, and Say picks a shoulder and goes through Director's
 * event-voice gate.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex;

/// <summary>Живий світ: чужі ворони й Одін поруч. Опитувач — раз на секунду;
/// кожного екземпляра помічаємо лише раз.</summary>
internal static class WorldNotice
{
  internal static float RivalNear = 20f, OdinNear = 30f;

  internal static readonly List<Raven> Ravens = new();
  internal static readonly List<Odin> Odins = new();
  /// <summary>
  /// IDs are added before Say runs, so an instance counts as noticed even when its remark is then
  /// suppressed.
  /// </summary>
  private static readonly HashSet<int> Seen = new(); // екземпляр побачили — і мовчимо
  private static float _next;

  internal static void Tick(Player p)
  {
    if (p == null || Time.time < _next) return;
    _next = Time.time + 1f;
    Ravens.RemoveAll(r => r == null); // знищені — геть зі списку
    Odins.RemoveAll(o => o == null);

    var pos = p.transform.position;
    foreach (var o in Odins)
    {
      if (!o.gameObject.activeInHierarchy) continue;
      if ((o.transform.position - pos).sqrMagnitude > OdinNear * OdinNear) continue;
      if (!Seen.Add(o.GetInstanceID())) continue;
      Say(p, "world_odin", true);
      return;
    }
    foreach (var r in Ravens)
    {
      if (!r.gameObject.activeInHierarchy) continue;
      if ((r.transform.position - pos).sqrMagnitude > RivalNear * RivalNear) continue;
      // свій ворон говорить нашими ключами — його не чіпаємо
      var s = Plugin.CurrentText(r);
      // A raven with no current text is skipped without being marked, so it can still be noticed
      // later once it shows one.
      if (s == null || (s.m_key != null && s.m_key.StartsWith("WeldaVex_"))) continue;
      if (!Seen.Add(r.GetInstanceID())) continue;
      Say(p, "world_rival", false);
      return;
    }
  }

  private static void Say(Player p, string tag, bool either)
  {
    bool mine = Shoulder.ModelOf(p, false) != null, theirs = Shoulder.ModelOf(p, true) != null;
    if (!mine && !theirs) return;
    // With both models present, Odin remarks pick a side by coin flip and rival remarks always
    // take the non-left side; with one model, left is true only when the ModelOf(p, true) one
    // exists.
    bool left = mine && theirs ? either && UnityEngine.Random.value < 0.5f : theirs;
    if (!Director.May(Director.Voice.Event)) return;
    string s = Satiety.Say(p, left, tag);
    if (string.IsNullOrEmpty(s)) return;
    RavenSkills.SayFromShoulder(p, left, s);
    Director.Spoke(Director.Voice.Event, RavenSpeech.ReadSeconds(s));
  }
}

/// <summary>Реєстр воронів: Awake → у список.</summary>
[HarmonyPatch(typeof(Raven), "Awake")]
internal static class WorldNoticeRavenPatch
{
  private static void Postfix(Raven __instance)
  {
    if (__instance != null && !WorldNotice.Ravens.Contains(__instance)) WorldNotice.Ravens.Add(__instance);
  }
}

/// <summary>Реєстр Одіна: Awake → у список.</summary>
[HarmonyPatch(typeof(Odin), "Awake")]
internal static class WorldNoticeOdinPatch
{
  private static void Postfix(Odin __instance)
  {
    if (__instance != null && !WorldNotice.Odins.Contains(__instance)) WorldNotice.Odins.Add(__instance);
  }
}
