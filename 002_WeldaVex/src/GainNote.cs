/*
 * Gathers strength and trust gains per raven into one pending note. That note is shown as a single
 * top-left message once Seconds have passed since the first gain of the batch. Add accumulates,
 * Tick flushes and resets, and Reset drops anything unsent.
 */
using UnityEngine;

namespace WeldaVex;

// Одна репліка на спрацювання, а не по рядку на цифру.
internal static class GainNote
{
    internal static bool On = true;
    internal static float Seconds = 3f;

    private sealed class Pending
    {
        public float Strength, Trust;
        public string Why;
        public bool Mixed;
        public float Since = -1f;
    }
    /// <summary>
    /// Slot 1 collects gains for munin true and slot 0 for the other raven. A Since of -1 marks a
    /// slot with nothing pending.
    /// </summary>
    private static readonly Pending[] Notes = { new Pending(), new Pending() };

    internal static void Strength(bool munin, float amount, string why) { Add(munin, amount, 0f, why); }
    internal static void Trust(bool munin, float amount, string why) { Add(munin, 0f, amount, why); }

    private static void Add(bool munin, float strength, float trust, string why)
    {
        if (!On || (strength <= 0f && trust <= 0f)) return;
        var n = Notes[munin ? 1 : 0];
        if (n.Since < 0f) n.Since = Time.time;
        n.Strength += Mathf.Max(0f, strength);
        n.Trust += Mathf.Max(0f, trust);
        if (string.IsNullOrEmpty(why)) return;
        // The first reason is kept. Any different later reason only marks the note Mixed, which is
        // shown as a trailing ellipsis.
        if (n.Why == null) n.Why = why;
        else if (n.Why != why) n.Mixed = true;
    }

    internal static void Tick(Player p)
    {
        for (int i = 0; i < 2; i++)
        {
            var n = Notes[i];
            // The delay counts from the first gain, so even a steady stream of gains is flushed
            // Seconds after its batch began.
            if (n.Since < 0f || Time.time - n.Since < Seconds) continue;
            string line = Line(i == 1, n);
            n.Strength = n.Trust = 0f;
            n.Since = -1f;
            n.Why = null;
            n.Mixed = false;
            if (line != null && p != null) p.Message(MessageHud.MessageType.TopLeft, line, 0, RavenItem.Icon(i == 1));
        }
    }

    internal static void Reset()
    {
        foreach (var n in Notes) { n.Strength = n.Trust = 0f; n.Since = -1f; n.Why = null; n.Mixed = false; }
    }

    private static string Line(bool munin, Pending n)
    {
        int s = Mathf.RoundToInt(n.Strength);
        bool t = n.Trust >= 0.05f;
        // Strength 0.4 rounds to 0 and trust below 0.05 is hidden, so Tick resets such a batch
        // without showing any message.
        if (s <= 0 && !t) return null;
        string line = Plugin.RavenName(munin);
        if (s > 0) line += Lang.F(" +{0} сили", s);
        if (t) line += Lang.F("{0} +{1} довіри", s > 0 ? "," : "", Num(n.Trust));
        if (n.Why != null) line += " · " + Grammar.Fix(n.Why) + (n.Mixed ? "…" : "");
        return line;
    }

    private static string Num(float v)
        => v >= 10f ? Lang.Num(Mathf.Round(v), "0") : Lang.Num(v, "0.#");
}
