/*
 * Supplies the ravens' spoken phrases and hooks the game's Raven and game-start methods through
 * Harmony. Phrases picks a random line from a per-raven title or text file in a directory, falling
 * back to localised defaults and then to a fixed cry; EnsureDefaults writes those files only when
 * absent. The Raven.Update prefix swaps a raven's random-text lists for the topic of a WeldaVex_
 * text and restores the originals afterwards. The Update postfix drives quip landing and the
 * exclamation mark. The FlyAway, OnDestroy and Talk patches hold ravens, drop stored state and
 * voice the text. TextInput.IsVisible reports true while any of the plugin's windows or panels
 * want it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex;

internal static class Phrases
{
    private static readonly System.Random Rng = new System.Random();
    /// <summary>
    /// For example, munin with title gives dir/munin_titles.txt, and hugin without title gives
    /// dir/hugin_texts.txt.
    /// </summary>
    private static string FileFor(string dir, bool munin, bool title)
    {
        return Path.Combine(dir, (munin ? "munin" : "hugin") + (title ? "_titles.txt" : "_texts.txt"));
    }

    internal static string Pick(string dir, bool munin, bool title)
    {
        // The file is read on every call, so edits made while the game runs are picked up at once.
        List<string> list = Read(FileFor(dir, munin, title));
        if (list.Count == 0)
            list = new List<string>(Lang.Lines(Path.GetFileName(FileFor(dir, munin, title)), Defaults.Get(munin, title), false));
        if (list.Count == 0) return munin ? Lang.T("Кра.") : Lang.T("Кра!");
        // Grammar.Fix is applied to the chosen line, whichever of the three sources supplied it.
        return Grammar.Fix(list[Rng.Next(list.Count)]);
    }

    private static List<string> Read(string path)
    {
        var result = new List<string>();
        if (!File.Exists(path)) return result;
        foreach (string text in File.ReadAllLines(path, System.Text.Encoding.UTF8))
        {
            string trimmed = text.Trim();
            if (trimmed.Length == 0 || trimmed.StartsWith("#")) continue;
            // A literal backslash-n in the file becomes a real line break.
            result.Add(trimmed.Replace("\\n", "\n"));
        }
        return result;
    }

    internal static void EnsureDefaults(string dir)
    {
        Directory.CreateDirectory(dir);
        Write(FileFor(dir, false, true), Lang.T("Хугін: що він каже над головою, коли прилітає. Одна фраза на рядок."), Defaults.HuginTitles);
        Write(FileFor(dir, false, false), Lang.T("Хугін: що він каже після розмови. Одна фраза на рядок, \\n — новий рядок."), Defaults.HuginTexts);
        Write(FileFor(dir, true, true), Lang.T("Мунін: що він каже над головою, коли прилітає. Одна фраза на рядок."), Defaults.MuninTitles);
        Write(FileFor(dir, true, false), Lang.T("Мунін: що він каже після розмови. Одна фраза на рядок, \\n — новий рядок."), Defaults.MuninTexts);
    }

    /// <summary>
    /// An existing file is never overwritten. Header lines start with # so Read skips them, and the
    /// file is written as UTF-8 without a byte order mark.
    /// </summary>
    private static void Write(string path, string header, string[] lines)
    {
        if (File.Exists(path)) return;
        lines = Lang.Lines(Path.GetFileName(path), lines, false);
        var list = new List<string>();
        list.Add("# " + header);
        list.Add(Lang.T("# Рядки з # на початку пропускаються. Файл можна правити під час гри."));
        list.AddRange(lines);
        File.WriteAllLines(path, list.ToArray(), new System.Text.UTF8Encoding(false));
    }
}

[HarmonyPatch(typeof(Game), "Start")]
internal static class GameStartPatch
{
    private static void Postfix()
    {
        if (Plugin.Instance != null)
            Plugin.Instance.ResetSession();
        Plugin.RegisterRpcs();
        PovMonoliths.Patch();
    }
}

[HarmonyPatch(typeof(Raven), "Update")]
internal static class RavenUpdatePatch
{
    /// <summary>
    /// Per raven, the original m_randomTexts and m_randomTextsImportant lists, kept while one of
    /// our texts is current.
    /// </summary>
    private static readonly Dictionary<Raven, List<string>[]> Saved = new Dictionary<Raven, List<string>[]>();

    /// <summary>
    /// Null if the field is not found; the timer reset below is then skipped.
    /// </summary>
    private static readonly FieldInfo RandomTextTimer = AccessTools.Field(typeof(Raven), "m_randomTextTimer");

    private static void Prefix(Raven __instance)
    {
        Raven.RavenText current = Plugin.CurrentText(__instance);
        // A text counts as ours only when its key begins with the WeldaVex_ prefix, compared
        // ordinally so the culture cannot change the match.
        bool ours = current != null && current.m_key != null && current.m_key.StartsWith("WeldaVex_", StringComparison.Ordinal);
        if (ours)
            Plugin.MarkSpawned();
        GuideLook.Update(__instance);

        // While a quip is held, the random-text timer is pinned at zero.
        if (Plugin.HoldsQuip(__instance) && RandomTextTimer != null)
            RandomTextTimer.SetValue(__instance, 0f);
        bool hasSaved = Saved.TryGetValue(__instance, out var saved);
        if (ours)
        {
            if (!hasSaved)
            {
                // Before a new raven is stored, entries for destroyed ravens are cleared out.
                Purge();
                Saved[__instance] = new List<string>[] { __instance.m_randomTexts, __instance.m_randomTextsImportant };
            }
            // The single-topic lists are rebuilt only when they differ, so no new lists are
            // allocated each frame.
            if (__instance.m_randomTexts == null || __instance.m_randomTexts.Count != 1 || __instance.m_randomTexts[0] != current.m_topic)
            {
                __instance.m_randomTexts = new List<string> { current.m_topic };
                __instance.m_randomTextsImportant = new List<string> { current.m_topic };
            }
        }
        else if (hasSaved)
        {
            __instance.m_randomTexts = saved[0];
            __instance.m_randomTextsImportant = saved[1];
            Saved.Remove(__instance);
        }
    }

    /// <summary>
    /// Destroyed Unity objects compare equal to null, which marks stale keys. They are collected
    /// first because the dictionary cannot change during enumeration.
    /// </summary>
    private static void Purge()
    {
        List<Raven> dead = null;
        foreach (Raven key in Saved.Keys)
        {
            if (key != null) continue;
            if (dead == null) dead = new List<Raven>();
            dead.Add(key);
        }
        if (dead == null) return;
        foreach (Raven ghost in dead) Saved.Remove(ghost);
    }

    internal static void Forget(Raven r) { Saved.Remove(r); }
}

[HarmonyPatch(typeof(Raven), "Update")]
internal static class RavenExclamationPatch
{
    private static void Postfix(Raven __instance)
    {
        Raven.RavenText rt = Plugin.CurrentText(__instance);
        if (rt == null || rt.m_key == null || !rt.m_key.StartsWith("WeldaVex_", StringComparison.Ordinal)) return;
        bool quip = Plugin.IsQuip(rt.m_key);
        // A pending quip is reported as landed once the raven is spawned and no longer flying.
        if (quip && Plugin.IsPending(rt) && Plugin.IsSpawned(__instance) && !Plugin.IsFlying(__instance) && Plugin.Instance != null)
            Plugin.Instance.QuipLanded(__instance, rt);
        // Quips always hide the mark. Other texts show it while pending and spawned, but only when
        // Plugin.Exclamation is on; otherwise it is left as the game set it.
        if (__instance.m_exclamation == null || (!quip && !Plugin.Exclamation)) return;
        bool wanted = !quip && Plugin.IsPending(rt) && Plugin.IsSpawned(__instance);
        if (__instance.m_exclamation.activeSelf != wanted) __instance.m_exclamation.SetActive(wanted);
    }
}

[HarmonyPatch(typeof(Raven), "FlyAway")]
internal static class RavenHoldPatch
{
    private static bool Prefix(Raven __instance, ref bool forceTeleport)
    {
        // Returning false skips the game's FlyAway, so a raven holding a quip or visit stays.
        if (Plugin.HoldsQuip(__instance) || Plugin.HoldsVisit(__instance)) return false;
        // A forced teleport is turned into a normal departure when SaidItsPiece holds, before
        // BigRavenLeave.Go runs and the original FlyAway continues.
        if (forceTeleport && Plugin.SaidItsPiece(__instance)) forceTeleport = false;
        BigRavenLeave.Go(__instance, forceTeleport);
        return true;
    }
}

[HarmonyPatch(typeof(Raven), "OnDestroy")]
internal static class RavenDestroyPatch
{
    private static void Prefix(Raven __instance)
    {
        RavenUpdatePatch.Forget(__instance);
        GuideLook.Forget(__instance);
    }
}

[HarmonyPatch(typeof(Raven), "Talk")]
internal static class RavenTalkPatch
{
    private static void Postfix(Raven __instance)
    {
        Raven.RavenText rt = Plugin.CurrentText(__instance);
        if (rt == null || rt.m_key == null || !rt.m_key.StartsWith("WeldaVex_", StringComparison.Ordinal)) return;
        bool guide = false;
        if (Guide.IsGuide(rt.m_key)) { Guide.Talked(); guide = true; }
        // An empty m_text falls back to the topic line.
        RavenVoice.SayBig(__instance, string.IsNullOrEmpty(rt.m_text) ? rt.m_topic : rt.m_text, guide);
        if (Plugin.Instance != null)
            Plugin.Instance.RemoveOurTexts();
    }
}

[HarmonyPatch(typeof(TextInput), nameof(TextInput.IsVisible))]
internal static class TextInputPatch
{
    /// <summary>
    /// Any open plugin window or wanting panel forces the result to true, whatever the game
    /// computed.
    /// </summary>
    private static void Postfix(ref bool __result)
    {
        if (Plugin.Instance != null && Plugin.Instance.WindowOpen)
            __result = true;
        if (DevPanel.Wants) __result = true;
        if (StoryPanel.Wants) __result = true;
        if (LocPanel.Wants) __result = true;
    }
}
