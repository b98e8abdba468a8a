using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex {
  // A guide who teaches the ravens in a few spoken steps, once per character. Steps
  // are queued in the character's custom data and read one at a time through the
  // raven's visit dialog. {wake} is replaced by what wakes the raven.
  internal static class Guide {
    internal static bool Enabled = true;
    // Wait before a step that was offered is offered again.
    internal static float RetrySeconds = 12f*60f;

    private const string QueueKey = "RavenWatch_guideQueue";                 // csv step ids waiting to be read
    private const string DoneKey = "RavenWatch_guideDone";                   // csv step ids of finished talks
    private const string AtKey = "RavenWatch_guideAt";                       // earliest moment of the open step

    internal const string Who = "guide";
    internal const string Name = "Провідник";
    internal const int Bought = 1, Woke = 2, Outfits = 3;

    private static int _current;                                             // step being read now

    private static readonly Dictionary<int, string[]> Steps = new Dictionary<int, string[]> {
      // {wake} — what the player brings to wake the raven.
      { Bought, new[] { "Я — Провідник",
        "Ти {придбав|придбала} ворона. Поки він спить і нічого не вміє.\n\n" +
        "Збуди його: принеси {wake} до Жертовних каменів і проведи обряд (G → «Ворони» → книга воронів → «Розвиток»).\n\n" +
        "На плече — правий клік по ньому в сумці. Хугін сідає праворуч, Мунін — ліворуч.\n\n" +
        "Не до душі вдача — Камінь долі ворона її перекине.\n\n" +
        "Усе про воронів — у G → «Ворони»." } },
      { Woke, new[] { "Ворон прокинувся",
        "Тепер він твій і пам'ятатиме тебе. Чужих — клюватиме.\n\n" +
        "Його дари — у круговому меню G → «Ворони». Вони коштують сили: Хугін набирається її в мирі, Мунін — у бою.\n\n" +
        "Годуй ворона, коли він голодний, тим, що він любить, — так росте довіра (а в кожного ворона є своя улюблена їжа — він сам натякне). " +
        "Як шкала повна, неси трофеї наступного боса до каменів — ворон підросте й навчиться нового.\n\n" +
        "Спершу він дичиться й інколи відлітає. Не жени його — звикне.\n\n" +
        "Ціни, перезарядки й усе про рівні — у книзі воронів, першій у G → «Ворони»." } },
      { Outfits, new[] { "Час причепуритися",
        "Ворон довіряє тобі вже настільки, що дасть себе прикрасити.\n\n" +
        "Книга воронів (G → «Ворони») → «Образ»: шапки, шоломи, корони. Більше відкриється з довірою, а дещо передасть сам Одін.\n\n" +
        "Далі ти й {сам|сама} знайдеш дорогу. Мені пора." } },
    };

    // --- step lists stored as csv under a character's m_customData ----------

    private static List<int> Read(Player p, string key) {
      var list = new List<int>();
      string raw;
      // Missing player, key or empty text all give an empty list; unparsable entries are skipped.
      if (p == null || !p.m_customData.TryGetValue(key, out raw) || string.IsNullOrEmpty(raw)) return list;
      foreach (var part in raw.Split(',')) {
        int v;
        if (int.TryParse(part, out v)) list.Add(v);
      }
      return list;
    }

    private static void Write(Player p, string key, List<int> list) {
      var parts = new List<string>();
      foreach (var v in list) parts.Add(v.ToString());
      // Stored back as csv, for example steps 1 and 2 become "1,2".
      p.m_customData[key] = string.Join(",", parts.ToArray());
    }

    // True for the text key a guide line is spoken under.
    internal static bool IsGuide(string key) { return key == "WeldaVex_guide"; }

    // Queue one step to be read after delaySeconds. Steps already done or queued are
    // ignored, so it is safe to call from anywhere a step might have become true.
    internal static void Queue(Player p, int step, float delaySeconds) {
      // Only the local player's data is touched; unknown step ids are ignored.
      if (!Enabled || p == null || p != Player.m_localPlayer || !Steps.ContainsKey(step)) return;
      if (Read(p, DoneKey).Contains(step)) return;
      var q = Read(p, QueueKey);
      if (q.Contains(step)) return;
      q.Add(step);
      Write(p, QueueKey, q);
      // Each queued step resets the shared wait, so the latest delay governs the whole queue.
      WorldTime.Set(p.m_customData, AtKey, delaySeconds);
    }

    // Offers the first queued step once its wait is over; true when a visit started.
    internal static bool Tick(Plugin plugin, Player p) {
      // Nothing is offered while dead, muted or while the raven is already busy.
      if (!Enabled || plugin == null || p == null || p.IsDead() || Mute.SelfMuted || plugin.RavenBusy) return false;
      var q = Read(p, QueueKey);
      // Waits until the queue has a step and the stored moment has passed.
      if (q.Count == 0 || WorldTime.Left(p.m_customData, AtKey) > 0f) return false;
      int step = q[0];
      if (step == Bought) {
        // A raven that has already woken makes the first talk moot: count it as read.
        var done = Read(p, DoneKey);
        // Once Woke is queued or done, Bought is marked done so the check below drops it unread.
        if (q.Contains(Woke) || done.Contains(Woke)) { done.Add(Bought); Write(p, DoneKey, done); }
      }
      string[] llines;
      var gdone = Read(p, DoneKey);
      // Unknown or finished steps leave the queue without a visit; the next one is tried on a
      // later tick.
      if (!Steps.TryGetValue(step, out llines) || gdone.Contains(step)) {
        q.RemoveAt(0); Write(p, QueueKey, q);
        return false;
      }
      // Re-arm at most every RetrySeconds (never under a minute), so a talk that is
      // not read through is offered again later. A read step shortens the wait.
      WorldTime.Set(p.m_customData, AtKey, Mathf.Max(60f, RetrySeconds));
      // Remembered so Talked knows which step was read.
      _current = step;
      // The first line is the title, the second the body with {wake} filled in.
      plugin.Visit(false, llines[0], llines[1].Replace("{wake}", Trust.WakeText()), Who);
      return true;
    }

    // The player has read the current step: it leaves the queue, counts as done,
    // and the next one may follow after a minute.
    internal static void Talked() {
      var p = Player.m_localPlayer;
      // Zero means no step is open, so a stray call does nothing.
      if (_current == 0 || p == null) return;
      var q = Read(p, QueueKey);
      q.Remove(_current);
      Write(p, QueueKey, q);
      var done = Read(p, DoneKey);
      if (!done.Contains(_current)) done.Add(_current);
      Write(p, DoneKey, done);
      _current = 0;
      // Replaces the long retry wait with one minute before the next step.
      WorldTime.Set(p.m_customData, AtKey, 60d);
    }

    // Starts the guide over for a character.
    internal static string Reset(Player p) {
      if (p == null) return "персонажа нема";
      p.m_customData.Remove(DoneKey);
      p.m_customData.Remove(QueueKey);
      p.m_customData.Remove(AtKey);
      _current = 0;
      // Re-queue all steps in the order they're authored.
      foreach (int s in Steps.Keys) Queue(p, s, 0f);
      return "Провідник розповість усе знову (" + Steps.Count + " розмови, по черзі).";
    }
  }
}
