/*
 * Once a second, the player's wet and cold states are tracked and acted on at their edges: leaving
 * rain shakes the shoulder ravens, and entering unsheltered cold may prompt a remark, each behind
 * its own PauseMinutes cooldown. Fluffed is a separate query for heat or unsheltered cold.
 */
using UnityEngine;

namespace WeldaVex;

/// <summary>Живий світ: дощ і холод.
/// Опитувач: раз на секунду.</summary>
internal static class WorldReact
{
  internal static float ShakeChance = .6f, ShakeSay = .3f, ColdSay = .3f, PauseMinutes = 10f;
  private static bool _wasWet, _wasCold;
  private static float _shakeFree, _coldFree, _next;

  /// <summary>Наїжачений: біля тепла — або на холоді без даху.</summary>
  internal static bool Fluffed(Player pl)
  {
    if (pl == null) return false;
    if (EffectArea.IsPointInsideArea(pl.transform.position, EffectArea.Type.Heat, 1f) != null) return true;
    if (EnvMan.instance != null && (EnvMan.IsCold() || EnvMan.IsFreezing()))
      return !pl.InShelter();
    return false;
  }

  internal static void Tick(Player p)
  {
    if (p == null || EnvMan.instance == null || Time.time < _next) return;
    _next = Time.time + 1f;

    bool wet = EnvMan.IsWet() && !Senses.Indoors && !Senses.Underground;
    bool cold = (EnvMan.IsCold() || EnvMan.IsFreezing()) && !p.InShelter();

    // The shake fires on the wet-to-dry edge, and its cooldown is set inside Shake, so with
    // PauseMinutes 10 a second drying within 600 s does nothing.
    if (_wasWet && !wet && Time.time >= _shakeFree) Shake(p);
    if (cold && !_wasCold && Time.time >= _coldFree)
    {
      // The cooldown starts even when the ColdSay roll fails, so a failed roll still silences cold
      // remarks for PauseMinutes.
      _coldFree = Time.time + PauseMinutes * 60f;
      if (UnityEngine.Random.value < ColdSay) Say(p, "world_cold");
    }
    _wasWet = wet; _wasCold = cold;
  }

  /// <summary>Кожен ворон стрясається сам по собі. Репліка — лише
  /// якщо хоч один стрясся.</summary>
  private static void Shake(Player p)
  {
    _shakeFree = Time.time + PauseMinutes * 60f;
    bool shook = false;

    for (int i = 0; i < 2; i++)
    {
      var go = Shoulder.ModelOf(p, i == 1);
      var sl = go ? go.GetComponent<ShoulderLife>() : null;
      // Each present model rolls independently; with ShakeChance .6, both shake with chance .36
      // and neither with chance .16.
      if (sl == null || UnityEngine.Random.value >= ShakeChance) continue;
      sl.ShakeNow();
      shook = true;
    }
    if (shook && UnityEngine.Random.value < ShakeSay) Say(p, "world_shake");
  }

  private static void Say(Player p, string tag)
  {
    bool mine = Shoulder.ModelOf(p, false) != null, theirs = Shoulder.ModelOf(p, true) != null;
    if ((!mine && !theirs) || !Director.May(Director.Voice.Shoulder)) return;
    bool left = mine && theirs ? UnityEngine.Random.value < 0.5f : theirs;
    string s = Satiety.Say(p, left, tag);
    if (string.IsNullOrEmpty(s)) return;
    RavenSkills.SayFromShoulder(p, left, s);
    Director.Spoke(Director.Voice.Shoulder, RavenSpeech.ReadSeconds(s));
  }
}
