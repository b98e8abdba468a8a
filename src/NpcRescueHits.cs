using UnityEngine;

namespace WeldaVex {
  /// <summary>
  /// An NPC in need takes a fixed number of blows from what attacks it,
  /// not damage; players and other NPCs do not wear it down. When the blows
  /// run out it collapses, and its health bar follows what is left.
  /// </summary>
  static class NpcRescueHits {
    // blows a need is worth
    internal const int Max = 10;
    /// <summary>
    /// Stage values stored under NpcRescue.KStage: 1 in need, 2 saved, 3 dead, 4 expired.
    /// </summary>
    internal const int Dead = 3;
    internal const int Expired = 4;
    internal static readonly int KHits = "RavenWatch_rescueHits".GetStableHashCode();   // ZDO — blows left
    internal static readonly int KGone = "RavenWatch_rescueGone".GetStableHashCode();   // ZDO — a saved one went its own way

    // in need and not hired
    internal static bool InNeed(NpcActor a) {
      var z = a != null ? a.Zdo : null;
      return z != null && z.GetString(NpcRescue.KKind, "").Length > 0 && z.GetInt(NpcRescue.KStage, 0) == 1 && !NpcTalk.Hired(a);
    }
    // it died in its need
    internal static bool Died(NpcActor a) {
      var z = a != null ? a.Zdo : null;
      return z != null && z.GetString(NpcRescue.KKind, "").Length > 0 && z.GetInt(NpcRescue.KStage, 0) == Dead;
    }

    // blows left
    internal static int Left(NpcActor a) {
      var z = a != null ? a.Zdo : null;
      // With no ZDO, or no stored value, it counts as full; stored values are clamped to 0..Max.
      return z != null ? Mathf.Clamp(z.GetInt(KHits, Max), 0, Max) : Max;
    }
    // all blows back
    internal static void Fill(NpcActor a) {
      if (a == null || a.Zdo == null) return;
      // Always sets Max, whatever was left before.
      a.Zdo.Set(KHits, Max, false);
      Bar(a, Max);
    }

    // a hit on the body — true when it is in need and the hit is handled here
    internal static bool Take(Character body, HitData hit) {
      var a = NpcActor.Of(body);
      if (!InNeed(a)) return false;
      // Returns true to say the hit was handled: non-owners, and one already down, take no damage
      // and lose no blows.
      if (!a.Owned || NpcVitals.IsDown(a)) return true;
      var by = hit != null ? hit.GetAttacker() : null;
      // Hits with no attacker, or from a player or another NPC, are swallowed with no blow taken.
      if (by == null || by.IsPlayer() || NpcActor.Of(by) != null) return true;     // kept
      // one blow per hit, whatever its damage
      var left = Left(a) - 1;
      // Never stored below 0.
      a.Zdo.Set(KHits, Mathf.Max(0, left), false);
      if (left <= 0) {
        // out of blows: it collapses
        if (a.Vitals != null) a.Vitals.KnockOut(false);
        a.Say(a.Form(Lang.T("Я… більше не можу…")));
        return true;
      }
      Bar(a, left);
      // The warning is said once, on the blow that leaves exactly 3.
      if (left == 3) a.Say(a.Form(Lang.T("Ще трохи — і я впаду! Швидше!")));
      body.m_hitEffects.Create(hit.m_point, Quaternion.identity, body.transform);
      return true;
    }
    // the game's own health bar, set to what is left
    static void Bar(NpcActor a, int left) {
      var c = a.GetComponent<Character>();
      // Health is scaled to the blows left and never goes below 1, so setting the bar never kills
      // it. With 4 of 10 left and 200 max, health is 80.
      if (c != null) c.SetHealth(Mathf.Max(1f, c.GetMaxHealth() * left / (float)Max));
    }
    // revived while in need: half its blows back
    internal static void Revived(NpcActor a) {
      if (!InNeed(a)) return;
      // 5 is half of Max.
      a.Zdo.Set(KHits, 5, false);
      Bar(a, 5);
    }

    // it died in its need
    internal static void Perish(NpcActor a) {
      var z = a.Zdo; if (z == null) return;
      z.Set(NpcRescue.KStage, Dead, false);
      // 1 is used as the deadline here, a time already passed.
      z.Set(NpcRescue.KUntil, 1L);
      Npcs.Log(a.Id + ": nobody brought it to — it died");
    }

    // sent away: it walks off, away from the player, and the need ends
    internal static void GoAway(NpcActor a, Player from) {
      var z = a.Zdo; if (z == null || NpcTalk.Hired(a)) return;
      var c = from != null ? a.transform.position - from.transform.position : a.transform.forward;
      c.y = 0f;
      // When it stands on the player, or has no direction, it walks world-forward.
      if (c.sqrMagnitude < 0.01f) c = Vector3.forward;
      a.Order("go " + Npcs.V(a.transform.position + c.normalized * 60f));
      z.Set(KGone, true);
      // 30 is added to NpcRescue.Now as the end of the need.
      z.Set(NpcRescue.KUntil, (long)NpcRescue.Now + 30L);
      var said = Lang.T("Що ж… бувай. Дякую, що не кину{в|ла} мене там.");
      a.Say(from != null ? Grammar.Fix(said, from) : Lang.T("Що ж… бувай. Дякую тобі."));
      Npcs.Log(a.Id + ": saved, goes its own way");
    }

    // the HUD line with the blows left, coloured by how few
    internal static string Line(NpcActor a) {
      if (!InNeed(a) || NpcVitals.IsDown(a)) return "";
      var k = Left(a);
      // Red at 3 or fewer, yellow at 4 to 6, green above.
      var c = k <= 3 ? "#e8705a" : k <= 6 ? "#e3c060" : "#9fd27a";
      return "\n<size=85%><color=" + c + ">" + Lang.F("Витримає ще {0}", Blows(k)) + "</color></size>";
    }
    // the noun behind the count — 1/21 удар, 2-4/32-34 удари, else ударів
    static string Blows(int n) {
      var r = n % 10; var t = n % 100;
      // Examples: 1 gives удар, 11 gives ударів, 22 gives удари, 12 gives ударів.
      var w = r == 1 && t != 11 ? Lang.T("удар") : r >= 2 && r <= 4 && (t < 12 || t > 14) ? Lang.T("удари") : Lang.T("ударів");
      return n + " " + w;
    }
  }
}
