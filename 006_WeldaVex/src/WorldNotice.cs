/*
 * Once per second, makes a shoulder raven remark the first time the player comes near an Odin or a
 * rival raven. Postfixes on each class's Awake fill the Ravens and Odins lists. Tick prunes
 * destroyed entries and checks Odins before ravens. It speaks at most once per tick, and each
 * object's instance ID goes into Seen so that object never triggers a remark again. Say picks
 * which shoulder bird talks and reports the speech length to Director.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex;

internal static class WorldNotice
{
    internal static float RivalNear = 20f;    // наскільки близько, щоб обізватись
    internal static float OdinNear = 30f;

    internal static readonly List<Raven> Ravens = new List<Raven>();
    internal static readonly List<Odin> Odins = new List<Odin>();
    /// <summary>
    /// Nothing in this code removes entries, so an announced object stays silent from then on.
    /// </summary>
    private static readonly HashSet<int> Seen = new HashSet<int>(); // кого я вже бачив?
    private static float _next;

    internal static void Tick(Player p)
    {
        if (p == null || Time.time < _next)
        {
            return;
        }

        // Limits the scan to once per second of game time.
        _next = Time.time + 1f;
        Ravens.RemoveAll(new System.Predicate<Raven>((Raven r) => r == null));
        Odins.RemoveAll(new System.Predicate<Odin>((Odin o) => o == null));
        Vector3 position = p.transform.position;
        // Odin спочатку
        foreach (Odin item in Odins)
        {
            if (!item.gameObject.activeInHierarchy)
            {
                continue;
            }

            Vector3 vector = item.transform.position - position;
            // Distance is tested before Seen.Add. An Odin is marked as seen only once it is in
            // range, and exactly 30 m still counts. A far Odin can trigger later.
            if (!(vector.sqrMagnitude > OdinNear * OdinNear) && Seen.Add(((Object)item).GetInstanceID()))
            {
                Say(p, "world_odin", either: true);
                // Ending the tick here means ravens wait at least one more second after an Odin
                // line.
                return;
            }
        }

        foreach (Raven item2 in Ravens)
        {
            // Only ravens showing a RavenText count. Keys with the WeldaVex_ prefix are left
            // out, so a raven showing such a line is never a rival.
            if (!item2.gameObject.activeInHierarchy
                || (item2.transform.position - position).sqrMagnitude > RivalNear * RivalNear
                || Plugin.CurrentText(item2) is not Raven.RavenText ravenText ||
                (ravenText.m_key != null
                 && ravenText.m_key.StartsWith("WeldaVex_")))
            {
                continue;
            }

            // A raven is marked only after it passes every filter. A raven that is silent now can
            // still count later when it shows a text.
            if (!Seen.Add(((Object)item2).GetInstanceID()))
            {
                continue;
            }

            Say(p, "world_rival", either: false);
            return;
        }
    }

    /// <summary>
    /// Returns early if the player has no shoulder model, if Director refuses the Event voice, or
    /// if Satiety gives no text.
    /// </summary>
    private static void Say(Player p, string tag, bool either)
    {
        bool flag = Shoulder.ModelOf(p) != null;
        bool flag2 = Shoulder.ModelOf(p, munin: true) != null;
        if (!flag && !flag2)
        {
            return;
        }
        // With both birds present, either=true picks one at random. either=false always picks
        // Hugin (munin false). With one bird, that bird speaks. Rival lines therefore come from
        // Hugin whenever both birds are present.
        bool munin = flag && flag2 ? either && Random.value < 0.5f : flag2;
        if (!Director.May(Director.Voice.Event))
        {
            return;
        }
        string text = Satiety.Say(p, munin, tag);
        if (string.IsNullOrEmpty(text))
        {
            return;
        }
        RavenSkills.SayFromShoulder(p, munin, text);
        // Director is told how many seconds the line takes to read, so it can pace later speech.
        Director.Spoke(Director.Voice.Event, RavenSpeech.ReadSeconds(text));
    }
}

[HarmonyPatch(typeof(Raven), "Awake")]
internal static class WorldNoticeRavenPatch
{
    private static void Postfix(Raven __instance)
    {
        if (__instance != null && !WorldNotice.Ravens.Contains(__instance))
        {
            WorldNotice.Ravens.Add(__instance);
        }
    }
}

[HarmonyPatch(typeof(Odin), "Awake")]
internal static class WorldNoticeOdinPatch
{
    private static void Postfix(Odin __instance)
    {
        if (__instance != null && !WorldNotice.Odins.Contains(__instance))
        {
            WorldNotice.Odins.Add(__instance);
        }
    }
}
