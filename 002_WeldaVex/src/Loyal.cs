/*
 * Decides at death whether a worn raven stays with the player, then stages its return after
 * respawn. Stays rolls the chance, tags the item's custom data and records which raven stayed for
 * that player ID, and TakeStayed later consumes the tag. Tick, called repeatedly, waits
 * NoticeAfter seconds of life and checks the ravens are still worn. It then plays a sound, shows a
 * message and adds a status mark, and once each raven has sat on the shoulder for LineAfterLanding
 * seconds, it speaks. Test primes the same shared state so the next Tick fires at once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex;

static class Loyal
{
  internal static bool Enabled = true;
  internal static float Chance = 0.3f;
  internal static int UnlockLevel = 3;
  /// <summary>
  /// Ravens that stayed, false for Hugin and true for Munin, with no duplicates. The list belongs
  /// to the player whose ID is in _stayedFor.
  /// </summary>
  static readonly List<bool> Stayed = new List<bool>();
  const string StayedKey = "RavenWatch_stayed";
  static long _stayedFor;

  internal static float NoticeAfter = 4f;
  internal static float LineAfterLanding = 2.5f;
  /// <summary>
  /// -1 means the respawn wait has not started; _satAt and _muninAt use -1 the same way.
  /// </summary>
  static float _aliveSince = -1f;
  static float _satAt = -1f;
  static float _muninAt = -1f;
  static bool _noticed;
  static bool _hugin;
  static bool _munin;
  static SE_Stats _markH;
  static SE_Stats _markM;

  internal static bool WorldKeeps()
  {
    var z = ZoneSystem.instance;
    return z != null && z.m_globalKeysEnums != null
      && z.m_globalKeysEnums.Contains(GlobalKeys.DeathKeepEquip);
  }

  internal static void Forget(Player p)
  {
    if (p == null) return;
    foreach (var it in p.GetInventory().GetAllItems())
      if (it.m_customData != null) it.m_customData.Remove(StayedKey);
    foreach (var it in RavenSeat.Shelved(p))
      if (it.m_customData != null) it.m_customData.Remove(StayedKey);
  }

  internal static void Mark(ItemDrop.ItemData item)
  {
    if (item != null && item.m_customData != null) item.m_customData[StayedKey] = "1";
  }
  /// <summary>
  /// Returns true only if the tag was present and removes it, so a stayed item is reported once.
  /// </summary>
  internal static bool TakeStayed(ItemDrop.ItemData item)
  {
    return item != null && item.m_customData != null && item.m_customData.Remove(StayedKey);
  }

  internal static bool Is(RavenAbility a) { return a != null && (a.Id == "hloyal" || a.Id == "mloyal"); }

  internal static bool Stays(Player p, ItemDrop.ItemData item)
  {
    if (!Enabled || p == null || p != Player.m_localPlayer) return false;
    bool munin;
    if (!RavenItem.IsRaven(item, out munin)) return false;
    if (Trust.Away(item) || Trust.Stranger(item, p) || Trust.SettledLevel(item) < UnlockLevel) return false;
    // Passes when the roll is below the gear-adjusted chance: with 0.3, a roll of 0.29 keeps the
    // raven and 0.3 lets it go.
    if (UnityEngine.Random.value >= GearFx.LoyalChance(item, Chance)) return false;
    Mark(item);
    // A record left from another character is dropped before this one is added.
    if (_stayedFor != p.GetPlayerID()) Stayed.Clear();
    _stayedFor = p.GetPlayerID();
    if (!Stayed.Contains(munin)) Stayed.Add(munin);
    if (Plugin.Instance != null) Plugin.Instance.Log(Plugin.RavenName(munin) + " stays on the shoulder after the death");
    return true;
  }

  internal static void Tick(Player p)
  {
    // Runs first so a deferred Munin line still plays after Stayed is cleared and the early
    // returns below fire.
    TickLate(p);
    if (Stayed.Count == 0 || p == null || p.IsDead()) { _aliveSince = -1f; return; }
    if (p.GetPlayerID() != _stayedFor) { Stayed.Clear(); _aliveSince = -1f; return; }
    // The first living tick only starts the clock; the notice comes NoticeAfter seconds later.
    if (_aliveSince < 0f) { _aliveSince = Time.time; _noticed = false; _satAt = -1f; return; }
    float alive = Time.time - _aliveSince;
    if (!_noticed)
    {
      if (alive < NoticeAfter) return;
      _noticed = true;
      ItemDrop.ItemData hugin, munin;
      RavenItem.Worn(p, out hugin, out munin);
      _hugin = Stayed.Contains(false) && hugin != null;
      _munin = Stayed.Contains(true) && munin != null;
      // A raven that stayed but is no longer worn is not announced; if neither is left, the record
      // is dropped.
      if (!_hugin && !_munin) { Stayed.Clear(); return; }
      RavenFx.Play("sfx_raven_kaw", p.transform.position + Vector3.up * 4f, Quaternion.identity);
      RavenMsg.Center(p, _hugin && _munin
        ? Lang.T("Вірність і Впертість!\nХугін і Мунін не пішли в могилу — летять до тебе.") : _hugin
        ? Lang.T("Вірність!\nХугін не пішов у могилу — летить до тебе.")
        : Lang.T("Впертість!\nМунін не пішов у могилу — летить до тебе."), 1);
      if (_hugin) Mark(p, false);
      if (_munin) Mark(p, true);
      return;
    }
    // Any flagged raven not yet on the shoulder resets the landing timer, so both must sit
    // together for LineAfterLanding seconds.
    if (_hugin && !Shoulder.Arrived(p, false) || _munin && !Shoulder.Arrived(p, true))
      { _satAt = -1f; return; }
    if (_satAt < 0f) { _satAt = Time.time; return; }
    if (Time.time - _satAt < LineAfterLanding) return;
    Stayed.Clear();
    if (_hugin) Say(p, false);
    if (_munin)
    {
      // With both ravens, Munin speaks 4 seconds after Hugin, through TickLate.
      if (_hugin) { _muninAt = Time.time + 4f; return; }
      Say(p, true);
    }
  }

  internal static void TickLate(Player p)
  {
    if (_muninAt < 0f || Time.time < _muninAt || p == null || p.IsDead()) return;
    _muninAt = -1f;
    Say(p, true);
  }

  internal static string Test(Player p, bool hugin, bool munin)
  {
    if (p == null || p.IsDead()) return Lang.T("Персонаж мертвий.");
    ItemDrop.ItemData hu, mu;
    RavenItem.Worn(p, out hu, out mu);
    hugin = hugin && hu != null;
    munin = munin && mu != null;
    if (!hugin && !munin) return Lang.T("Потрібного ворона нема на плечі.");
    Stayed.Clear();
    if (hugin) { Stayed.Add(false); Shoulder.Respawn(p, false); }
    if (munin) { Stayed.Add(true); Shoulder.Respawn(p, true); }
    _stayedFor = p.GetPlayerID();
    // Backdating by NoticeAfter makes the next Tick treat the wait as already over.
    _aliveSince = Time.time - NoticeAfter;
    _noticed = false;
    _satAt = -1f;
    if (!hugin || !munin)
      return Lang.F("{0} прилітає, як після смерті.", new object[] { hugin ? Lang.T("Хугін") : Lang.T("Мунін") });
    return Lang.T("Обидва прилітають, як після смерті.");
  }

  static void Mark(Player p, bool munin)
  {
    // The ref picks _markM or _markH, so each raven passes its own cache field and name.
    var se = RavenFx.Template<SE_Stats>(ref (munin ? ref _markM : ref _markH), munin ? "RavenWatch_LoyalM" : "RavenWatch_LoyalH");
    se.m_name = munin ? Lang.W("Впертість Муніна") : Lang.W("Вірність Хугіна");
    se.m_tooltip = munin
      ? Lang.T("Мунін вчепився в плече й не пішов у могилу.")
      : Lang.T("Хугін не покинув тебе й не пішов у могилу.");
    se.m_icon = AbilityIcons.ForEffect(munin ? "mloyal" : "hloyal", munin);
    se.m_ttl = 30f;
    p.GetSEMan().AddStatusEffect(se, true);
  }

  static void Say(Player p, bool munin)
  {
    // Falls back to a fixed line when the plugin is absent or composes nothing.
    string line = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, munin, "loyal") : null;
    RavenSkills.SayFromShoulder(p, munin, !string.IsNullOrEmpty(line) ? line
      : munin ? Lang.T("{Думав|Думала}, позбудешся мене? Не дочекаєшся.") : Lang.T("Я тут. Я нікуди не йшов."));
  }

  internal static string ReadyText(bool munin)
  {
    if (!Enabled) return Lang.T("<color=#9a9a9a>вимкнено в налаштуваннях</color>");
    // When the world already keeps equipment on death, no chance is shown.
    if (WorldKeeps()) return Lang.T("<color=#9a9a9a>у цьому світі спорядження й так лишається після смерті</color>");
    return Lang.F("<color=#FFD54F><b>шанс {0}%</b></color>", new object[] { RavenAbilities.R(GearFx.LoyalChance(Trust.Worn(munin), Chance) * 100f) });
  }
}
