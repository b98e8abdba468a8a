using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using HarmonyLib;
using BepInEx;

namespace WeldaVex
{
// =====================================================================
//  EVENT BUS
// ---------------------------------------------------------------------
//  Events are raised by name (with an argument, a value and maybe a place)
//  and handed to every listener in turn; the last sixty are kept for the
//  admin's picture.
// =====================================================================
internal struct StoryEvent
{
    public string Name;   public string Arg;   public int Value;
    public Vector3 At;    public bool HasAt;
    public long From;     public float Time;
    public override string ToString()
    {
        // Arg is never null for events built by Raise, which turns a null argument into an empty
        // string, so Length is safe here.
        return Name + (Arg.Length > 0 ? " " + Arg : "")
             + (Value != 0 ? " " + Value.ToString(CultureInfo.InvariantCulture) : "")
             + (HasAt ? " @" + Mathf.RoundToInt(At.x) + "," + Mathf.RoundToInt(At.z) : "");
    }
}

/// <summary>
/// Listeners run in the order they first registered; replacing one moves it to the end of that
/// order.
/// </summary>
internal static class StoryBus
{
    // listeners by who asked -- a new Listen replaces the old one of the same name
    private static readonly List<KeyValuePair<string, Action<StoryEvent>>> Listeners
        = new List<KeyValuePair<string, Action<StoryEvent>>>();
    // the snapshot handed to
    private static KeyValuePair<string, Action<StoryEvent>>[] _handTo
        = new KeyValuePair<string, Action<StoryEvent>>[0];
    private static bool _handing;
    internal static bool Trace;

    internal static void Listen(string who, Action<StoryEvent> f)
    {
        Listeners.RemoveAll(kv => kv.Key == who);
        if (f != null) Listeners.Add(new KeyValuePair<string, Action<StoryEvent>>(who, f));
        // Raise walks this array copy, not the list, so a listener that calls Listen while an
        // event is being handed out does not disturb the loop.
        _handTo = Listeners.ToArray();
    }
    internal static void Raise(string name, string arg = "", int value = 0)
        { Raise(name, arg, value, Vector3.zero, false); }
    internal static void Raise(string name, string arg, int value, Vector3 at)
        { Raise(name, arg, value, at, true); }

    private static void Raise(string name, string arg, int value, Vector3 at, bool hasAt)
    {
        if (string.IsNullOrEmpty(name)) return;
        Player lp = Player.m_localPlayer;
        StoryEvent e = new StoryEvent
        {
            Name = name.ToLowerInvariant(), Arg = arg ?? "", Value = value,
            At = at, HasAt = hasAt,
            From = lp != null ? lp.GetPlayerID() : 0L, Time = Time.time
        };
        // Events queue up instead of being delivered recursively, so listeners see them in raise
        // order and the stack never deepens.
        Waiting.Enqueue(e);                 // a listener that raises again waits its turn
        if (_handing) return;               // only the outermost raise empties the queue
        _handing = true;
        try
        {
            // Turns, not a depth counter: events that keep raising each other
            // would otherwise never let the queue empty.
            int turns = 0;
            while (Waiting.Count > 0 && turns++ < 64) Hand(Waiting.Dequeue());
            if (Waiting.Count > 0)
            { Story.Log("bus: more than 64 events raised from each other — the rest dropped (a loop?)"); Waiting.Clear(); }
        }
        finally { _handing = false; }
    }

    private static void Hand(StoryEvent e)
    {
        // Recent is capped at 60 entries, dropping the oldest first; Describe shows only the
        // newest 20.
        Recent.Add(new KeyValuePair<DateTime, StoryEvent>(DateTime.Now, e));
        if (Recent.Count > 60) Recent.RemoveAt(0);
        if (Trace) Story.Log("event " + e);
        foreach (KeyValuePair<string, Action<StoryEvent>> kv in _handTo)
        {
            // A throwing listener is logged and skipped, so the others still get the event.
            try { kv.Value(e); }
            catch (Exception ex) { Story.Log("bus: " + kv.Key + " on «" + e + "»: " + ex); }
        }
    }

    // True if an event matches a name and an argument-list ("*" or "" take any).
    internal static bool Matches(StoryEvent e, string name, string args)
    {
        // Names are stored lowercased, but the comparison ignores case anyway, so callers may pass
        // any casing.
        if (!string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase)) return false;
        if (string.IsNullOrEmpty(args) || args == "*") return true;
        // Entries are trimmed, so "wolf, boar" matches the argument "boar"; a blank entry matches
        // an empty argument.
        foreach (string a in args.Split(','))
            if (string.Equals(a.Trim(), e.Arg, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    // ---------------------------------------------------------- producing

    internal static void FromDiary(Ev type, string arg, int value)
    {
        // Kill already crosses as "kill" through Kill()
        if (type == Ev.Kill) return;
        // The enum member's name becomes the event name, lowercased by Raise.
        Raise(type.ToString(), arg, value);
    }

    internal static void Kill(string prefab, int stars, bool boss)
    {
        Raise("kill", prefab, stars);
        // A boss kill raises two events in order: first "kill" with the star count, then "boss"
        // with value 0.
        if (boss) Raise("boss", prefab, 0);
    }

    // ---------------------------------------------------------- the admin's picture

    // the last events, and who is listening
    internal static string Describe()
    {
        StringBuilder sb = new StringBuilder("Події (останні " + Recent.Count + "), слухачі: ");
        for (int i = 0; i < Listeners.Count; i++) sb.Append(i > 0 ? ", " : "").Append(Listeners[i].Key);
        if (Listeners.Count == 0) sb.Append("—");
        for (int i = Mathf.Max(0, Recent.Count - 20); i < Recent.Count; i++)
            sb.Append('\n').Append(Recent[i].Key.ToString("HH:mm:ss")).Append("  ").Append(Recent[i].Value);
        return sb.ToString();
    }

    private static readonly Queue<StoryEvent> Waiting = new Queue<StoryEvent>();
    private static readonly List<KeyValuePair<DateTime, StoryEvent>> Recent
        = new List<KeyValuePair<DateTime, StoryEvent>>();
}
}
