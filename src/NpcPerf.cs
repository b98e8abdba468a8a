/*
 * Measures the cost of named NPC sections and paces NPC updates. NpcPerf gives each section an
 * index through Id; a caller takes a timestamp with Now and later passes it to Add. Add
 * accumulates calls, total and longest ticks, a GC mark on the longest, and the worst per-frame
 * total. NpcClock watches for world-time jumps, picks how much slower to update each NPC from the
 * nearest player's distance, and rations heavy checks per frame. NpcPerf's Reset and Report also
 * reset and report NpcClock's counters.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace WeldaVex;

/// <summary>Скільки коштують частини NPC: кількість викликів, сумарний і найдовший час, найгірший кадр.
/// Звіт і скидання — командою <c>NPCs perf</c>.</summary>
internal static class NpcPerf
{
    /// <summary>
    /// Name ↔ index map into the parallel counter arrays.
    /// </summary>
    static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
    static readonly List<string> Names = new List<string>();
    /// <summary>
    /// Parallel arrays start with 32 slots and are grown by Id.
    /// </summary>
    static long[] _calls = new long[32], _ticks = new long[32], _max = new long[32];
    static bool[] _maxGc = new bool[32];
    /// <summary>
    /// −1 until the first Add, so the first measurement is never marked GC.
    /// </summary>
    static int _gcSeen = -1;
    /// <summary>
    /// When counting began; −1 means nothing has been measured since start.
    /// </summary>
    static float _since = -1;

    static int _frame = -1;
    static long _frameTicks, _worst;

    /// <summary>
    /// Known names keep their index. Once a new index reaches the array length, all four arrays
    /// double to i·2; for example, the 33rd name (i = 32) grows them to 64.
    /// </summary>
    internal static int Id(string name)
    {
        if (Ids.TryGetValue(name, out int i)) return i;
        i = Names.Count;
        Ids[name] = i;
        Names.Add(name);
        if (i >= _calls.Length)
        {
            Array.Resize(ref _calls, i * 2);
            Array.Resize(ref _ticks, i * 2);
            Array.Resize(ref _max, i * 2);
            Array.Resize(ref _maxGc, i * 2);
        }
        return i;
    }

    internal static long Now() => Stopwatch.GetTimestamp();

    internal static void Add(int id, long from)
    {
        long t = Stopwatch.GetTimestamp() - from;
        if (_since < 0) _since = UnityEngine.Time.realtimeSinceStartup;
        // Якщо тим часом гра прибирала пам'ять, найдовший замір позначається «GC».
        int gc = GC.CollectionCount(0);
        // A changed gen-0 count only shows that a collection happened since the previous Add, not
        // necessarily inside this section.
        bool hadGc = _gcSeen >= 0 && gc != _gcSeen;
        _gcSeen = gc;
        _calls[id]++;
        _ticks[id] += t;
        // The GC mark is updated only together with a new maximum.
        if (t > _max[id]) { _max[id] = t; _maxGc[id] = hadGc; }
        // Разом усе, що виконано за один кадр.
        if (UnityEngine.Time.frameCount != _frame)
        {
            // The worst frame is settled only when the first Add of a later frame arrives. Report
            // therefore also takes Math.Max with the running frame's total.
            if (_frameTicks > _worst) _worst = _frameTicks;
            _frame = UnityEngine.Time.frameCount; _frameTicks = 0;
        }
        _frameTicks += t;
    }

    internal static void Reset()
    {
        for (int i = 0; i < _calls.Length; i++) { _calls[i] = 0; _ticks[i] = 0; _max[i] = 0; _maxGc[i] = false; }
        // The frame counter is left as is, so the current frame continues from zero.
        _worst = 0; _frameTicks = 0; _since = UnityEngine.Time.realtimeSinceStartup;
        NpcClock.Reset();
    }

    static double Ms(long ticks) => ticks * 1000.0 / Stopwatch.Frequency;

    internal static string Report()
    {
        // Seconds since counting began, at least 0.001 to avoid dividing by zero. It is 0 only
        // before any Add, when no rows are printed.
        float s = _since < 0 ? 0 : UnityEngine.Mathf.Max(0.001f, UnityEngine.Time.realtimeSinceStartup - _since);
        var sb = new System.Text.StringBuilder("Вартість NPC за " + s.ToString("0") + " с (живих тут: " + NpcActor.Live.Count + "):\n");
        sb.Append("  частина: разів/с · мс/с · найдовше мс («GC»: тоді прибирала пам'ять гра, ця мить не частини)\n");
        var order = new List<int>();
        for (int i = 0; i < Names.Count; i++) if (_calls[i] > 0) order.Add(i);
        // Most expensive first, by total ticks. Example row: 600 calls over 60 s show as 10 calls
        // per second.
        order.Sort((a, b) => _ticks[b].CompareTo(_ticks[a]));
        foreach (int i in order)
            sb.Append("  ").Append(Names[i]).Append(": ").Append((_calls[i] / s).ToString("0.#"))
              .Append(" · ").Append((Ms(_ticks[i]) / s).ToString("0.00")).Append(" · ").Append(Ms(_max[i]).ToString("0.00"))
              .Append(_maxGc[i] ? " (GC)" : "").Append('\n');
        if (order.Count == 0) sb.Append("  (нічого ще не рахувалось)\n");
        sb.Append("Найгірший кадр NPC: ").Append(Ms(Math.Max(_worst, _frameTicks)).ToString("0.00")).Append(" мс\n");
        sb.Append(NpcClock.Report());
        return sb.ToString();
    }

    internal static string Command(string[] a)
    {
        if (a.Length > 2 && a[2] == "reset") { Reset(); return "Лічильники NPC з нуля."; }
        string s = Report();
        Npcs.Log("[npc perf]\n" + s);
        return s;
    }
}

/// <summary>Час світу й близькість гравців: хто з NPC живе повним життям, кого оновлюють рідше,
/// і скільки важких перевірок можна зробити за кадр.</summary>
internal static class NpcClock
{
    /// <summary>
    /// Hysteresis: an NPC counts as near at ≤ 40 m and stays near until beyond 50 m. Mid separates
    /// the 2.5× and 5× slowdowns.
    /// </summary>
    internal static float Near = 40, NearOut = 50, Mid = 100;

    static double _world = -1;
    static float _real;
    /// <summary>
    /// Pairs of (world time when noticed, seconds skipped beyond real time), keeping the last 32.
    /// </summary>
    static readonly List<KeyValuePair<double, double>> _jumps = new List<KeyValuePair<double, double>>();
    internal static float JumpAt = 30;

    /// <summary>
    /// Only Skipped calls this, so it measures the gap between consecutive Skipped calls. Example:
    /// world time +400 s while real time +2 s records 398.
    /// </summary>
    static void Watch()
    {
        if (ZNet.instance == null) return;
        double world = ZNet.instance.GetTimeSeconds();
        float real = UnityEngine.Time.realtimeSinceStartup;
        // Світовий час пішов помітно швидше за справжній — запам'ятовуємо стрибок.
        if (_world >= 0 && world - _world - (real - _real) > JumpAt)
        {
            _jumps.Add(new KeyValuePair<double, double>(world, world - _world - (real - _real)));
            if (_jumps.Count > 32) _jumps.RemoveAt(0);
        }
        _world = world;
        _real = real;
    }

    /// <summary>Скільки світового часу перестрибнуло між from і to.</summary>
    internal static long Skipped(double from, double to)
    {
        Watch();
        double sum = 0;
        foreach (var j in _jumps) if (j.Key > from && j.Key <= to) sum += j.Value;
        return (long)sum;
    }

    /// <summary>Стала для кожного NPC частка від 0 до 1.</summary>
    internal static float Phase(NpcActor a)
    {
        var zdo = a != null ? a.Zdo : null;
        // The seed is multiplied by a constant with 32-bit wraparound, and modulo 1000 gives steps
        // of 0.001. Without a ZDO the value is random on every call.
        uint seed = zdo != null ? (uint)NpcKit.Seed(zdo) * 2654435761u : (uint)UnityEngine.Random.Range(0, int.MaxValue);
        return (seed % 1000u) / 1000f;
    }

    /// <summary>Раз на секунду: як далеко найближчий гравець і чи він поруч.</summary>
    static void Look(NpcActor a)
    {
        // Throttled by Time.time to once per second. With no players, far stays MaxValue, so
        // EyesOn becomes false.
        if (UnityEngine.Time.time < a.EyesLook) return;
        a.EyesLook = UnityEngine.Time.time + 1f;
        float far = float.MaxValue;
        var at = a.transform.position;
        foreach (var p in Player.GetAllPlayers())
            if (p != null) far = UnityEngine.Mathf.Min(far, Utils.DistanceXZ(p.transform.position, at));
        a.EyesFar = far;
        a.EyesOn = far <= (a.EyesOn ? NearOut : Near);
    }

    internal static bool Seen(NpcActor a)
    {
        if (a == null) return false;
        Look(a);
        return a.EyesOn;
    }

    /// <summary>У скільки разів рідше його оновлювати.</summary>
    internal static float Slow(NpcActor a)
    {
        if (a == null) return 1;
        Look(a);
        // 1 when near, 2.5 within Mid, otherwise 5. Sleeping triples it, so a distant sleeper gets
        // 15.
        float slow = a.EyesOn ? 1f : a.EyesFar <= Mid ? 2.5f : 5f;
        if (a.Mind != null && a.Mind.Asleep) slow *= 3f;   // сплячого ще рідше
        return slow;
    }

    static int _frame = -1, _used;
    internal static int PerFrame = 3;
    static long _waited, _taken;

    /// <summary>Чи можна ще цього кадру зробити важку перевірку.</summary>
    internal static bool Take()
    {
        // The budget renews on each new frame. A refused caller is only counted here, not queued.
        if (UnityEngine.Time.frameCount != _frame) { _frame = UnityEngine.Time.frameCount; _used = 0; }
        if (_used >= PerFrame) { _waited++; return false; }
        _used++;
        _taken++;
        return true;
    }

    internal static void Reset()
    {
        _waited = _taken = 0;
    }

    internal static string Report()
    {
        long all = _waited + _taken;
        int seen = 0;
        // Seen may refresh each NPC's distance check as a side effect of reporting.
        foreach (var a in NpcActor.Live) if (Seen(a)) seen++;
        return "Живуть повним життям (гравець ближче " + Near.ToString("0") + " м): " + seen + " із " + NpcActor.Live.Count + "\n"
             + "Черга важких перевірок: виконано " + _taken + ", чекали на наступний кадр " + _waited
             + (all > 0 ? " (" + (100d * _waited / all).ToString("0") + "%)" : "") + ", ліміт " + PerFrame + " на кадр.";
    }
}
