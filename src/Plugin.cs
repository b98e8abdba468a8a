/*
 * Runs the mod's startup, its per-frame work and the raven visits. Awake migrates old files and
 * binds the main config and tuning.cfg, pushing each value into static settings of other classes
 * and applying it again on a local change or when the server sends values; it then patches each
 * Harmony class on its own. Update runs server and client ticks every frame and Tick every 5
 * seconds, which plans visits in game time and asks the server's group check before a reactive
 * raven. Each raven line is a game temporary text under KeyPrefix, tracked by _pendingKey and
 * _pendingText and ended by RemoveOurTexts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;

namespace WeldaVex;

/// <summary>
/// The hard dependency makes BepInEx load this plugin only when the Jotunn plugin is present, and
/// only after it.
/// </summary>
[BepInPlugin(Guid, Name, Version)]
[BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.HardDependency)]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Guid also names the Harmony instance created in Awake, so every patch of this plugin is
    /// grouped under that one id.
    /// </summary>
    public const string Guid = "valsarel.ravenwatch";
    public const string Name = "RavenWatch";
    public const string Version = "2.9.4";
    /// <summary>
    /// Every text key, RPC name and tutorial key of the mod starts with KeyPrefix. RemoveOurTexts,
    /// SaidItsPiece and the shown-tutorials cleanup find the mod's entries by this prefix alone, so
    /// any key carrying it is treated as the mod's own.
    /// </summary>
    internal const string KeyPrefix = "WeldaVex_";
    /// <summary>
    /// Quick ravens get keys made of QuipPrefix plus hugin or munin, while normal visits use
    /// KeyPrefix plus the name. Example: a quick Munin is keyed KeyPrefix + quip_munin, a planned
    /// Munin visit KeyPrefix + munin; IsQuip tells them apart.
    /// </summary>
    internal const string QuipPrefix = KeyPrefix + "quip_";
    /// <summary>
    /// Key in the player's custom data that holds the game time of the next planned visit, written
    /// as a double with the R format; Tick reads it and ScheduleNext or the timeout path writes it.
    /// </summary>
    const string NextVisitKey = "WeldaVex.nextVisit";

    /// <summary>
    /// Set first in Awake. The static RPC handlers, MomentLine and the Holds checks reach the
    /// plugin's state through it, and most of them return early when it is null.
    /// </summary>
    internal static Plugin Instance;
    /// <summary>
    /// Used only for Visit's roll that skips idle remarks and for Munin's assembled-letter roll;
    /// the other rolls in this class use UnityEngine.Random.
    /// </summary>
    static readonly System.Random Rng = new();
    /// <summary>
    /// Private game fields read by reflection. m_shownTutorials is the player's set of texts
    /// already shown, which Quip and Visit clear for their own key; m_tempTexts is read with
    /// GetValue(null), as a static list holding the game's temporary raven texts.
    /// </summary>
    static readonly FieldInfo ShownTutorialsField = AccessTools.Field(typeof(Player), "m_shownTutorials");
    static readonly FieldInfo TempTextsField = AccessTools.Field(typeof(Raven), "m_tempTexts");
    /// <summary>
    /// Built once when the class initialises. IsPending, SaidItsPiece and TellRavenAlive call it
    /// for ravens found in the scene, so each call is a plain field read.
    /// </summary>
    internal static readonly Func<Raven, Raven.RavenText> CurrentText = BuildCurrentTextGetter();
    /// <summary>
    /// Read by SaidItsPiece and HoldsVisit to see whether the raven has spoken, and set to true by
    /// QuipDone so a quick raven may leave.
    /// </summary>
    static readonly FieldInfo RavenHasTalked = AccessTools.Field(typeof(Raven), "m_hasTalked");
    /// <summary>
    /// Gives RavenAnimator the raven's Animator, so QuipLanded can fire the talk trigger on
    /// landing.
    /// </summary>
    static readonly FieldInfo RavenAnimatorField = AccessTools.Field(typeof(Raven), "m_animator");
    /// <summary>
    /// The rolled calm pause between reactive ravens, in seconds. A value below zero means not
    /// rolled yet: ReactiveReady rolls it when it finds it negative, and any group answer in Tick
    /// sets it back to -1.
    /// </summary>
    private float _quietCooldown = -1f;
    /// <summary>
    /// Static so raven code can read it without the instance; Awake sets it and its SettingChanged
    /// handler keeps it in step with the config.
    /// </summary>
    internal static bool Exclamation = true;

    /// <summary>
    /// These entries are kept as fields because Tick, ReactiveReady, the compose methods and the
    /// admin window read their Value each time, so an edit made in game takes effect on the next
    /// read without a restart.
    /// </summary>
    private ConfigEntry<bool> _visitsEnabled;
    private ConfigEntry<float> _minDays;
    private ConfigEntry<float> _maxDays;
    private ConfigEntry<int> _muninChance;
    private ConfigEntry<float> _unansweredMinutes;
    private ConfigEntry<KeyboardShortcut> _adminKey;
    private ConfigEntry<float> _lookBackMinutes;
    private ConfigEntry<bool> _reactiveEnabled;
    private ConfigEntry<float> _reactiveLookBack;
    private ConfigEntry<float> _reactiveCooldown;
    private ConfigEntry<float> _reactiveCooldownMax;
    private ConfigEntry<float> _busyCooldown;
    private ConfigEntry<int> _busyEvents;
    private ConfigEntry<int> _reactiveMinScore;
    private ConfigEntry<float> _reactiveDelay;
    private ConfigEntry<int> _reactiveMuninChance;
    /// <summary>
    /// State of the quick raven now speaking: _quipEndsAt is the Time.time when it ends, with 0
    /// meaning no quip is showing; _quipRaven and _quipLine let KeepQuipText restore the bubble,
    /// and _nextQuipCheck spaces those checks 0.3 s apart.
    /// </summary>
    private string _quipLine;
    private float _nextQuipCheck;
    /// <summary>
    /// The exact RavenText object added for the pending key, found by FindTemp right after the add.
    /// Once it is set, IsPending compares by reference instead of by key.
    /// </summary>
    private Raven.RavenText _pendingText;
    private float _quipEndsAt;
    private Raven _quipRaven;
    private ConfigEntry<bool> _sharedRavens;
    /// <summary>
    /// Tick reads this only before a planned visit. Reactive and moment ravens are spaced by the
    /// busy pause in ReactiveReady instead.
    /// </summary>
    private ConfigEntry<float> _minGapMinutes;
    /// <summary>
    /// The event tag from Composer.ReactiveCandidate, saved when Group.Ask is sent. When the answer
    /// arrives on a later tick it is logged and passed to Quip or FromShoulder as the preferred
    /// tag.
    /// </summary>
    private string _askedTag;
    /// <summary>
    /// The base folder for phrase files, config/RavenWatch under the BepInEx config path, set in
    /// Awake; PhraseDir derives the language's folder from it.
    /// </summary>
    private string _phraseDir;
    /// <summary>
    /// Time.time at which Update next calls Tick; each run moves it 5 s ahead.
    /// </summary>
    private float _nextTick;
    /// <summary>
    /// Key of the one mod text now waiting in the game's list, or null. It also gates Tick,
    /// MomentLine, HoldsVisit, MarkSpawned and the RavenBusy, GuideOnWay and Waiting properties.
    /// </summary>
    private string _pendingKey;
    /// <summary>
    /// Time.time when the pending text was added. Tick measures its timeout from here, and
    /// RunOutVisit pushes it far back to force that timeout.
    /// </summary>
    private float _pendingSince;
    /// <summary>
    /// Set only by Tick, right after Visit, for a visit drawn from the schedule; Visit and
    /// RemoveOurTexts clear it.
    /// </summary>
    private bool _pendingScheduled;
    /// <summary>
    /// Set by MarkSpawned when the game spawns the raven for the pending text; Visit and
    /// RemoveOurTexts clear it.
    /// </summary>
    private bool _pendingSpawned;
    /// <summary>
    /// Whether the admin window shows. The admin key in Update toggles it; Escape, the Close
    /// button, ResetSession and a missing local player in OnGUI close it.
    /// </summary>
    private bool _windowOpen;
    /// <summary>
    /// Uid of the player chosen in the admin window. 0 means nobody is chosen, which keeps the send
    /// button disabled and its label asking for a choice.
    /// </summary>
    private long _targetUid;
    /// <summary>
    /// The second config file, tuning.cfg, created on the first Hide call.
    /// </summary>
    private ConfigFile _tuning;
    /// <summary>
    /// The main config's orphaned entries, meaning keys in the file that no Bind has claimed. Read
    /// once, so Hide can carry their values over to tuning.cfg.
    /// </summary>
    private Dictionary<ConfigDefinition, string> _mainOrphans;
    /// <summary>
    /// Set when Hide has moved at least one orphan. SaveMovedSettings saves both files only when it
    /// is set.
    /// </summary>
    private bool _orphansMoved;
    /// <summary>
    /// Built once inside OnGUI, the place where GUI.skin can be read, the first time the window is
    /// drawn.
    /// </summary>
    private GUIStyle _windowStyle;
    private Texture2D _windowBg;

    /// <summary>
    /// A compiled expression reads m_currentText without reflection each time. This getter is
    /// called for every raven on every check.
    /// </summary>
    static Func<Raven, Raven.RavenText> BuildCurrentTextGetter()
    {
        // The parameter r stands for the raven instance, and Expression.Field reads the private
        // field on it; the compiled lambda does this without the per-call checks of
        // FieldInfo.GetValue.
        var r = System.Linq.Expressions.Expression.Parameter(typeof(Raven), "r");
        var f = AccessTools.Field(typeof(Raven), "m_currentText");
        return System.Linq.Expressions.Expression.Lambda<Func<Raven, Raven.RavenText>>(
            System.Linq.Expressions.Expression.Field(r, f), r).Compile();
    }
    /// <summary>
    /// Open delegates over the private instance methods. The third argument makes the first
    /// parameter the instance.
    /// </summary>
    internal static readonly Func<Raven, bool> IsSpawned =
        AccessTools.MethodDelegate<Func<Raven, bool>>(AccessTools.Method(typeof(Raven), "IsSpawned"), null, true);
    /// <summary>
    /// Built the same way as IsSpawned just above: the Raven instance goes in as the first
    /// argument, and each call goes straight to the private method.
    /// </summary>
    internal static readonly Func<Raven, bool> IsFlying =
        AccessTools.MethodDelegate<Func<Raven, bool>>(AccessTools.Method(typeof(Raven), "IsFlying"), null, true);
    /// <summary>
    /// Default talk time in seconds. Awake replaces it with RavenSpeech.Hold of the configured
    /// seconds, and QuipLanded, Tick and MomentLine read it.
    /// </summary>
    private float QuipSeconds = 15f;
    /// <summary>
    /// These start far in the past so the first checks see a long elapsed time. Example: at
    /// Time.time 30, Time.time - _lastVisit is 100029 s, far over any busy pause, so ReactiveReady
    /// is not held back at the start; the same start lets the first tick failure be logged at once.
    /// </summary>
    float _lastReactive = -99999f, _lastVisit = -99999f, _lastTickError = -99999f;

    /// <summary>
    /// Null until Awake sets _phraseDir. Every compose and phrase call passes this property, so
    /// each call uses the folder of the current language, as Lang.PhraseDir maps it.
    /// </summary>
    internal string PhraseDir => _phraseDir == null ? null : Lang.PhraseDir(_phraseDir);

    /// <summary>
    /// The steps run in a fixed order: migration, binds with their live handlers, the save of moved
    /// settings, phrase files, voice and terminal commands, and patches last, so patched code runs
    /// only after every setting has been bound and applied.
    /// </summary>
    void Awake()
    {
        // Instance must be set first: the config callbacks and Lang logging below may reach the
        // plugin through it.
        Instance = this;
        // Method-group conversion: Lang writes through Plugin.Log, which goes to this plugin's
        // BepInEx logger.
        Lang.Logger = Log;
        // Migration runs before the first Bind, so the old file's values are the ones read.
        Migrate();
        // Bound in the main config. The value goes to Lang.Forced now; a later change sets it
        // again and calls Lang.Reload.
        var langEntry = Config.Bind("0. Language", "Language", "Auto",
            "Language of the mod: Auto (the game's language), or a language name as the game calls it " +
            "(English, Ukrainian, Polish...). A language the mod has no words for speaks English. " +
            "Translations: config/RavenWatch/lang/<Language>/.");
        Lang.Forced = langEntry.Value;
        langEntry.SettingChanged += (_, _) => { Lang.Forced = langEntry.Value; Lang.Reload(); };
        // Visit settings stay in the main config. _visitsEnabled gates both planned and reactive
        // ravens in Tick, and moment lines in MomentLine.
        _visitsEnabled = Config.Bind("1. Visits", "Enabled", true, "Hugin and Munin visit you now and then with a phrase.");
        // Read in ScheduleNext together with the max below, which puts the two bounds in order and
        // keeps the lower one at least 0.1 day.
        _minDays = Config.Bind("1. Visits", "Min days between visits", 3f, "Fewest in-game days between two visits.");
        _maxDays = Config.Bind("1. Visits", "Max days between visits", 5f, "Most in-game days between two visits.");
        // Read by Tick for the planned visit and exposed as MuninChance. Example: 30 gives Munin
        // whenever Random.Range(0, 100) returns 0 to 29, 30 of its 100 values.
        _muninChance = Config.Bind("1. Visits", "Munin chance percent", 30, new ConfigDescription("Chance that Munin comes instead of Hugin.", new AcceptableValueRange<int>(0, 100)));
        // Tick turns this into seconds for the timeout of a normal visit. Example: 5 minutes
        // removes a visit that nobody talked to once more than 300 s have passed since the add.
        _unansweredMinutes = Config.Bind("1. Visits", "Leaves after minutes", 5f, "If nobody talks to the raven, it gives up after this many real minutes.");
        // Moves the former default of 10 to the new default of 5. A value set by the player to 10
        // is moved as well.
        if (Mathf.Approximately(_unansweredMinutes.Value, 10f)) _unansweredMinutes.Value = 5f;
        // Checked with IsDown in Update every frame; only admins or hosts open the window, anyone
        // else gets a centre message instead.
        _adminKey = Config.Bind("2. Admin", "Window key", new KeyboardShortcut(KeyCode.Insert), "Opens the admin window for sending a raven (admins only).");
        // Hide puts this entry in tuning.cfg instead of the main file. Its value sets
        // Diary.WindowSeconds, the window Visit composes Hugin's remark from.
        _lookBackMinutes = Hide("1. Visits", "Hugin looks back minutes", 10f,
            "Hugin comments on what you did in this many real minutes before he lands.");
        // At least one minute, so a zero or negative setting does not empty the window.
        Diary.WindowSeconds = Mathf.Max(1f, _lookBackMinutes.Value) * 60f;
        // Gates only the reactive path: Tick asks Group only while this is on, and MomentLine
        // returns false when it is off.
        _reactiveEnabled = Config.Bind("3. Reactive Hugin", "Enabled", true,
            "Besides the planned visits, Hugin comes on his own soon after something notable happens " +
            "(a boss, a death, a narrow escape...).");
        // This window, turned into seconds with a one-minute floor, is what Tick, MomentLine,
        // AdminQuick, AdminDiary and ComposeThought pass to Composer, and UpdateKeep reads it for
        // the diary's keep time.
        _reactiveLookBack = Hide("3. Reactive Hugin", "Looks back minutes", 20f, "How many real minutes the reactive Hugin considers.");
        // Together with the max below and the busy pause, ReactiveReady rolls the calm pause from
        // these, once per wait.
        _reactiveCooldown = Config.Bind("3. Reactive Hugin", "Cooldown minutes", 30f,
            "Quick ravens on a calm day: the pause after one is random between this and the max below (real minutes).");
        _reactiveCooldownMax = Config.Bind("3. Reactive Hugin", "Cooldown minutes max", 40f,
            "Upper end of the calm pause between quick ravens.");
        _busyCooldown = Hide("3. Reactive Hugin", "Busy cooldown minutes", 10f,
            "When a lot happens, quick ravens may come this soon after the previous raven, but never sooner.");
        // BepInEx keeps this value in 2..20 through AcceptableValueRange; ReactiveReady floors it
        // at 2 again before dividing by it minus one.
        _busyEvents = Hide("3. Reactive Hugin", "Busy events", 4, new ConfigDescription(
            "How many notable events (deaths, narrow escapes, a boss, a level, a new biome...) " +
            "since the last quick raven count as a lot. Fewer events give a pause between the busy and the calm one.",
            new AcceptableValueRange<int>(2, 20)));
        // Passed to Composer.ReactiveCandidate as the score an event needs before a reactive raven
        // is asked for.
        _reactiveMinScore = Hide("3. Reactive Hugin", "Min importance", 60, new ConfigDescription(
            "How notable an event must be: boss 100, several deaths 92, death 88, narrow escape 80, level 75, " +
            "friendly fire 68, slaughter 65, prey escaped 62, fled 60, new biome 60. Fresher events count more.",
            new AcceptableValueRange<int>(1, 100)));
        // Floored at 0 when passed to ReactiveCandidate, so a negative setting acts as no delay at
        // all.
        _reactiveDelay = Hide("3. Reactive Hugin", "Delay seconds", 45f,
            "He comes only after the event is this old, so not in the middle of a fight.");
        // Read once: the entry is not kept and gets no handler, so only the value at start applies
        // to RavenSpeech.Enabled.
        RavenSpeech.Enabled = Config.Bind("3. Reactive Hugin", "Speech cards", true,
            "The ravens speak in cards of their own (blue frame Hugin, red Munin) over the raven, or under " +
            "the hotbar with an arrow when your raven is out of view. Off: the game's small speech bubble.").Value;
        var quipSecs = Hide("3. Reactive Hugin", "Talk seconds", 15f,
            "How long a quick raven's words stay over it before it flies off.");
        // At least 3 seconds before RavenSpeech.Hold adjusts the value.
        QuipSeconds = RavenSpeech.Hold(Mathf.Max(3f, quipSecs.Value));
        // The same floor and RavenSpeech.Hold run on every change, so a live edit gives the same
        // talk time as a restart would.
        quipSecs.SettingChanged += (_, _) => QuipSeconds = RavenSpeech.Hold(Mathf.Max(3f, quipSecs.Value));
        // Used for reactive and moment ravens; the planned visit rolls the separate chance in
        // section 1.
        _reactiveMuninChance = Config.Bind("3. Reactive Hugin", "Munin chance percent", 40,
            new ConfigDescription("Chance that Munin comes instead of Hugin to comment on an event. Either way the " +
            "raven says one line straight away and flies off.", new AcceptableValueRange<int>(0, 100)));
        // Same change of a former default, from 30 to 40.
        if (_reactiveMuninChance.Value == 30) _reactiveMuninChance.Value = 40;
        // Must run after _reactiveLookBack is bound and after Diary.WindowSeconds is set, because
        // it reads both.
        UpdateKeep();
        // Tick multiplies this by 60 and needs that many seconds since _lastVisit before a planned
        // visit. Example: 15 gives 900 s.
        _minGapMinutes = Config.Bind("1. Visits", "Min minutes between any visits", 15f,
            "No raven (planned or reactive) comes sooner than this many real minutes after the previous one.");

        // The three group limits are server settings kept in tuning.cfg. Each value is copied into
        // Group now and copied again on every change by its SettingChanged handler below.
        var groupMax = Hide("3. Reactive Hugin", "Max per group", 2,
            new ConfigDescription("Server setting: at most this many players standing close together get a reactive Hugin " +
            "within the group window (a party after the same fight).", new AcceptableValueRange<int>(1, 10)));
        var groupRadius = Hide("3. Reactive Hugin", "Group radius meters", 50f,
            "Server setting: players within this distance count as one group.");
        var groupWindow = Hide("3. Reactive Hugin", "Group window minutes", 10f,
            "Server setting: how long a reactive visit counts toward the group limit.");
        Group.MaxPerGroup = groupMax.Value;
        Group.Radius = groupRadius.Value;
        // At least one minute, converted to seconds.
        Group.WindowSeconds = Mathf.Max(1f, groupWindow.Value) * 60f;
        groupMax.SettingChanged += (_, _) => Group.MaxPerGroup = groupMax.Value;
        groupRadius.SettingChanged += (_, _) => Group.Radius = groupRadius.Value;
        groupWindow.SettingChanged += (_, _) => Group.WindowSeconds = Mathf.Max(1f, groupWindow.Value) * 60f;

        // Copied into Shared.Enabled a few lines down; the handler attached later also calls
        // Shared.Reset when the setting goes off.
        _sharedRavens = Config.Bind("4. Shared ravens", "Enabled", true,
            "Players nearby see a copy of the raven that landed next to someone, with its words above it.");
        var excl = Config.Bind("1. Visits", "Exclamation mark", true,
            "Your own raven shows a ! above its head until you talk to it.");
        Exclamation = excl.Value;
        excl.SettingChanged += (_, _) => Exclamation = excl.Value;
        Shared.Enabled = _sharedRavens.Value;
        var sharedPin = Config.Bind("4. Shared ravens", "Map pin", true,
            "A temporary map mark shows where a raven landed by another player, until it flies off.");
        // Run before reading the new shared settings, so the old keys do not stay as orphans in
        // the file.
        DropOldSharedKeys();
        Shared.MapPin = sharedPin.Value;
        sharedPin.SettingChanged += (_, _) => Shared.MapPin = sharedPin.Value;
        _sharedRavens.SettingChanged += (_, _) =>
        {
            Shared.Enabled = _sharedRavens.Value;
            // Switching shared ravens off also removes the copies already shown.
            if (!Shared.Enabled)
                Shared.Reset();
        };
        // A change of Hugin's look-back sets the diary window first and then the keep time, in
        // that order, since UpdateKeep reads Diary.WindowSeconds.
        _lookBackMinutes.SettingChanged += (_, _) =>
        {
            Diary.WindowSeconds = Mathf.Max(1f, _lookBackMinutes.Value) * 60f;
            UpdateKeep();
        };
        // The reactive look-back only feeds the keep time here, so UpdateKeep alone is enough on
        // its change.
        _reactiveLookBack.SettingChanged += (_, _) => UpdateKeep();

        // Binding the raven items fills tuning.cfg, so SaveMovedSettings must come after it to
        // save every moved key.
        BindRavenItem();
        SaveMovedSettings();
        // config/RavenWatch holds the phrase files; Migrate has already moved an old WeldaVex
        // folder here when this one did not exist.
        _phraseDir = Path.Combine(Paths.ConfigPath, Name);
        try
        {
            // The three Grammar steps run in this order and share one try with the defaults below,
            // so an exception in any of them skips every later step in the block and is logged.
            Grammar.MigrateFiles(_phraseDir);
            Grammar.MuninVoice(_phraseDir);
            Grammar.RemakeVoices(_phraseDir);
            // The phrase defaults are written in the phrase language scope. A failure here is
            // logged and the plugin still loads.
            using (Lang.Phrase()) { Phrases.EnsureDefaults(PhraseDir); Composer.EnsureDefaults(PhraseDir); }
        }
        catch (Exception e) { Logger.LogError("Phrase files: " + e.Message); }
        // On a language change the default files are made for the new language too.
        Lang.Changed += () =>
        {
            // Runs on every Lang.Changed; PhraseDir follows the language, so EnsureDefaults runs
            // again for the new language's folder, under the same phrase scope as at start.
            try { using (Lang.Phrase()) { Phrases.EnsureDefaults(PhraseDir); Composer.EnsureDefaults(PhraseDir); } }
            catch (Exception e) { Logger.LogError($"Phrase files ({Lang.PhraseLanguage}): {e.Message}"); }
        };
        // RavenVoice gets the plugin instance, and the terminal commands are added before any
        // patch is applied.
        RavenVoice.Init(this);
        Commands.AddToTerminal();
        // Named after Guid, so all patches of this plugin share one Harmony id.
        Harmony harmony = new(Guid);
        // Each class is patched separately, so one failed patch (a game update) does not disable
        // the others.
        foreach (var patch in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly))
        {
            if (!patch.HasHarmonyAttribute()) continue; // only [HarmonyPatch] classes, as BepInEx's Harmony takes them
            // CreateClassProcessor reads the class's Harmony attributes and Patch applies them. An
            // exception from one class is caught below and the loop moves on to the next type.
            try { harmony.CreateClassProcessor(patch).Patch(); }
            catch (Exception e)
            {
                // When the exception wraps another, the inner one's message is logged, as it names
                // the underlying error.
                Logger.LogError($"Patch {patch.FullName} failed, the rest goes on: {(e.InnerException ?? e).Message}");
            }
        }
    }

    /// <summary>
    /// Binds the raven item settings in a fixed order. Most go through Use, HFloat or Float, so the
    /// setter runs now, on a local change and when the server sends values; a few are read once
    /// into static fields; the shoulder entries are kept for SaveShoulder and SaveTilt; the Load
    /// calls and the shoulder values at the end run after the binds they depend on.
    /// </summary>
    void BindRavenItem()
    {
        // Read once at start, as its description asks for a restart. RavenItem.Enabled then gates
        // RavenSkills.Update in Update and the worn-raven checks in this class.
        RavenItem.Enabled = Config.Bind("5. Raven items", "Enabled", true,
            "Haldor sells Hugin and Munin as items; right click puts one on its own shoulder (Hugin right, " +
            "Munin left, the belt stays free), where it sits and have their own keys. Needs a restart. " +
            "The server and every player need the same setting.").Value;
        // Use passes each price through ServerConfig.Get, so a server's price replaces the local
        // one on its clients.
        Use(Config.Bind("5. Raven items", "Hugin price", 1500, "Coins Haldor asks for Hugin."), v => RavenItem.HuginPrice = v);
        Use(Config.Bind("5. Raven items", "Munin price", 1500, "Coins Haldor asks for Munin."), v => RavenItem.MuninPrice = v);
        Use(Config.Bind("5. Raven items", "Fate stone price", 1000,
            "Coins for the stone that rolls the worn raven's bonus and drawback again."), v => RavenItem.RerollPrice = v);
        Use(Config.Bind("5. Raven items", "Parchment price", 50,
            "Coins Haldor asks for one parchment: every letter a raven carries to another player takes one."), v => RavenItem.LetterPrice = v);
        // HFloat binds in tuning.cfg; this setter floors the cost at 0, so a negative setting
        // means a letter costs nothing.
        HFloat("5. Raven items", "Post letter cost", 20f,
            "Strength a raven spends to carry a letter to another player.", v => Post.LetterCost = Mathf.Max(0f, v));
        HFloat("5. Raven items", "Post parcel cost", 30f,
            "Strength a raven spends to carry a parcel (one small thing) to another player.", v => Post.ParcelCost = Mathf.Max(0f, v));
        // At least 0.1 kg, so a zero or negative setting still leaves a parcel limit above zero.
        HFloat("5. Raven items", "Post parcel max weight", 2f,
            "Kilograms a parcel may weigh at most (coins: as many as fit in this weight).",
            v => Post.MaxWeight = Mathf.Max(0.1f, v));
        // The float is rounded and kept between trust levels 1 and 7. Example: 2.6 becomes 3, 9
        // becomes 7, 0 becomes 1.
        HFloat("5. Raven items", "Post letter trust level", 2f,
            "The trust level a raven carries a letter from (each raven its own).",
            v => Post.LetterLevel = Mathf.Clamp(Mathf.RoundToInt(v), 1, 7));
        HFloat("5. Raven items", "Post parcel trust level", 3f,
            "The trust level a raven carries a parcel from (each raven its own).",
            v => Post.ParcelLevel = Mathf.Clamp(Mathf.RoundToInt(v), 1, 7));
        // Kept between 0 and 120 seconds.
        HFloat("5. Raven items", "Post wait seconds", 20f,
            "How long a raven with the post waits by its receiver for a fight or an open window to end " +
            "before it hands it over anyway.", v => Post.WaitMax = Mathf.Clamp(v, 0f, 120f));
        // RavenKeys binds its own entries in the main config; BindTrust follows at once, so
        // section 7 is bound in the middle of section 5.
        RavenKeys.Bind(Config);
        BindTrust();
        // Read once at start into RavenSkills.Animations, with no handler.
        RavenSkills.Animations = Config.Bind("5. Raven items", "Ability gestures", true,
            "The hero makes a gesture on some abilities (fury: the boss power gesture, light: a toast, " +
            "scream: a roar, scouting: pointing, wings: a challenge, healing: drinking). Everyone sees it.").Value;
        // Use works for bools as for numbers: the value comes through ServerConfig.Get before the
        // setter gets it.
        Use(Config.Bind("8. People", "Talk camera", true,
            "When you talk to a person the camera comes in over your shoulder: you on the left, the person on the right."),
            v => TalkCamera.On = v);
        Use(Config.Bind("8. People", "Instant talks", false,
            "A talk with a person shows at once: no fading in, no lines one by one."),
            v => RavenBook.TalkInstant = v);
        RavenRadial.Enabled = Config.Bind("5. Raven items", "Radial menu group", true,
            "A Ravens group in the game's radial menu (G) with the worn ravens' abilities.").Value;
        // The default is Power.KillSpecial's built-in value, so an untouched entry leaves Power as
        // it was, while a string from tuning.cfg or the server replaces it.
        Use(Hide("5. Raven items", "Munin kill strength: strong creatures", Power.KillSpecial,
            "Strength Munin gets for killing these creatures (PrefabName:strength, comma-separated; ×1.5 for each " +
            "star). Any other creature gives 1 (+1 a star)."), v => Power.KillSpecial = v);
        Use(Hide("5. Raven items", "Munin kill strength: bosses", Power.KillBosses,
            "Strength Munin gets for each boss (PrefabName:strength). A boss not on the list (another mod's) " +
            "gives the next setting."), v => Power.KillBosses = v);
        HFloat("5. Raven items", "Munin kill strength: other bosses", 30f,
            "Strength for a boss not on the list above.", v => Power.OtherBoss = Mathf.Max(0f, v));
        // Passed through as it is, so 0 stays 0, which the description treats as off.
        HFloat("5. Raven items", "Hugin per Path of Valheiman level", 15f,
            "With Path of Valheiman installed: strength Hugin gets for each new character level " +
            "(above the highest ever reached). 0 = off.",
            v => Power.PovLevelGain = v);
        HFloat("5. Raven items", "Hugin thought cost", 1f,
            "Strength (of 100) a thought takes.",
            v => Power.ThoughtCost = v);
        HFloat("5. Raven items", "Munin thought cost", 1f,
            "Strength Munin's thought takes.",
            v => Power.MuninThoughtCost = v);
        HFloat("5. Raven items", "New runes: Hugin strength", 20f,
            "Strength Hugin gets from a runestone text (or a Vegvisir boss) this character never read.",
            v => Power.NewStoneHugin = v);
        HFloat("5. Raven items", "New runes: Munin strength", 10f,
            "Strength Munin gets from the same: he remembers.",
            v => Power.NewStoneMunin = v);
        HFloat("5. Raven items", "Reread runes: Hugin strength", 5f,
            "Strength Hugin gets for reading a known runestone or Vegvisir again " +
            "(the first few different stones of a game day).",
            v => Power.RereadHugin = v);
        // Rounded to whole stones. Example: 5.4 gives 5, 5.6 gives 6.
        HFloat("5. Raven items", "Reread runes: stones per day", 5f,
            "How many different known stones a game day pay for reading again.",
            v => Power.RereadPerDay = Mathf.RoundToInt(v));
        // Read once at start, with no handler.
        GainNote.On = Config.Bind("5. Raven items", "Show gains in corner", true,
            "A short line in the top-left corner when a raven gets strength or trust " +
            "(gathered for a few seconds, one line per raven).").Value;
        HFloat("5. Raven items", "Hugin scout cost", 40f,
            "Strength a scouting flight takes.",
            v => Power.ScoutCost = v);
        // The six-argument HFloat carries a former default: 30 is the new default and 60 the old,
        // so an entry still holding 60 is set to 30 before Use applies it, while any other value
        // stays.
        HFloat("5. Raven items", "Munin scream cost", 30f, 60f,
            "Strength a scream takes.",
            v => Power.ScreamCost = v);
        HFloat("5. Raven items", "Hugin thought cooldown seconds", 5f,
            "Pause between two thoughts.",
            v => RavenSkills.ThoughtCooldown = v);
        // A percent turned into a share between 0 and 1. Example: 75 gives 0.75 and 150 gives 1;
        // an entry still at the former 60 is moved to 100 first.
        HFloat("5. Raven items", "Thought assembled percent", 100f, 60f,
            "How often a raven's thought is a sentence put together from parts " +
            "(hugin_patterns.txt, munin_patterns.txt) rather than a whole line, " +
            "when the theme has both.",
            v => Patterns.Share = Mathf.Clamp01(v / 100f));
        HFloat("5. Raven items", "Munin thought cooldown seconds", 5f,
            "Pause between two of Munin's thoughts.",
            v => RavenSkills.MuninThoughtCooldown = v);
        HFloat("5. Raven items", "Hugin scout cooldown seconds", 300f,
            "Pause between two scouting flights.",
            v => RavenSkills.ScoutCooldown = v);
        HFloat("5. Raven items", "Hugin scout seconds", 30f,
            "How long the enemies stay marked on the map, from Hugin's return.",
            v => RavenSkills.ScoutSeconds = v);
        HFloat("5. Raven items", "Hugin scout away seconds", 12f,
            "How soon Hugin is back on your shoulder with his report (the marks stay on the map longer).",
            v => RavenSkills.ScoutAwaySeconds = v);
        HFloat("5. Raven items", "Hugin scout map radius", 300f,
            "Meters of map cleared around you, at trust level 1.",
            v => RavenSkills.ScoutRevealRadius = v);
        HFloat("5. Raven items", "Hugin scout map radius at top level", 450f,
            "And at the top level; the levels between in equal steps.",
            v => RavenSkills.ScoutRevealRadiusTop = v);
        HFloat("5. Raven items", "Hugin scout enemy radius", 100f,
            "Enemies this close get marked (with their trophy as the icon).",
            v => RavenSkills.ScoutEnemyRadius = v);
        HFloat("5. Raven items", "Hugin scout ore radius", 100f,
            "Ore deposits this close get marked on the map (copper, tin, silver veins, scrap piles, flametal...). 0 = off.",
            v => RavenSkills.ScoutOreRadius = v);
        HFloat("5. Raven items", "Hugin scout ore minutes", 5f,
            "How long the ore marks stay on the map, from Hugin's return.",
            v => RavenSkills.ScoutOreMinutes = v);
        HFloat("5. Raven items", "Hugin scout dungeon radius", 300f,
            "Ways under the ground (crypts, burial chambers, caves, infested mines...) this close get marked on the map, " +
            "as long as the ore marks stay. Only what the game has loaded around you can be seen. 0 = off.",
            v => RavenSkills.ScoutDungeonRadius = v);
        HFloat("5. Raven items", "Hugin scout dungeon radius at top level", 450f,
            "Dungeons marked this far at the top level of trust; the levels between in equal steps.",
            v => RavenSkills.ScoutDungeonRadiusTop = v);
        // Minutes are stored as seconds, and an entry still at the former 45 moves to 40. Example:
        // 40 gives 2400 s.
        HFloat("5. Raven items", "Munin scream cooldown minutes at level 1", 40f, 45f,
            "Pause between two screams at the trust level the gift opens on.",
            v => RavenSkills.ScreamCooldown = v * 60f);
        HFloat("5. Raven items", "Munin scream cooldown minutes at top level", 25f, 30f,
            "And at the top level; the levels between in equal steps.",
            v => RavenSkills.ScreamCooldownTop = v * 60f);
        HFloat("5. Raven items", "Munin scream radius", 6f,
            "Enemies this close lose their balance.", v => RavenSkills.ScreamRadius = v);
        // Kept between 0 and 10 s here, while the top-level value below may go up to 15; the
        // former default 3 moves to 4.
        HFloat("5. Raven items", "Munin scream fear seconds", 4f, 3f,
            "How long the enemies it reaches run from you (not bosses) at the trust level the gift opens on. " +
            "0 = they only lose their balance.", v => Fear.Seconds = Mathf.Clamp(v, 0f, 10f));
        HFloat("5. Raven items", "Munin scream fear seconds at top level", 8f,
            "And at the top level.", v => Fear.SecondsTop = Mathf.Clamp(v, 0f, 15f));
        HFloat("5. Raven items", "Munin fury cost", 60f, 40f,
            "Strength Munin's fury takes.", v => Power.FuryCost = v);
        HFloat("5. Raven items", "Munin fury cooldown minutes at level 1", 45f, 40f,
            "Pause between two furies at the trust level the gift opens on.",
            v => RavenSkills.FuryCooldown = v * 60f);
        HFloat("5. Raven items", "Munin fury cooldown minutes at top level", 25f, 20f,
            "And at the top level; the levels between in equal steps.",
            v => RavenSkills.FuryCooldownTop = v * 60f);
        HFloat("5. Raven items", "Munin fury seconds at level 1", 15f, 10f,
            "How long the fury lasts at the trust level the gift opens on.",
            v => Fury.Seconds = v);
        HFloat("5. Raven items", "Munin fury seconds at top level", 30f, 20f,
            "And at the top level.", v => Fury.SecondsTop = v);
        // Read once. A string that TryParseHtmlString cannot read leaves Fury.FxColor as it was.
        var furyC = Hide("5. Raven items", "Munin fury effect color", "#BDC2CC",
            "Color of the effect around you on Munin's fury, as #RRGGBB (raven grey; the boss power's own is red).").Value;
        if (ColorUtility.TryParseHtmlString(furyC, out Color furyCol))
            Fury.FxColor = furyCol;
        // The percent becomes a multiplier above 1, with negatives treated as 0. Example: 35 gives
        // 1.35, -10 gives 1.
        HFloat("5. Raven items", "Munin fury attack speed percent", 35f,
            "How much faster you attack in fury.",
            v => Fury.Multiplier = 1f + Mathf.Max(0f, v) / 100f);
        // Use with a bool: RavenSeat.Enabled follows the server's value when one is sent.
        Use(Config.Bind("5. Raven items", "Shoulder change wait", true,
            "A raven taken off the shoulder takes offence: no raven of that kind sits there again for a while, " +
            "and one cannot be swapped for another. Each raven on its own; dying and loading do not count. " +
            "raven ready ends it."), v => RavenSeat.Enabled = v);
        HFloat("5. Raven items", "Shoulder change wait minutes", 30f,
            "How long that lasts.", v => RavenSeat.Minutes = v);
        HFloat("5. Raven items", "Shoulder on/off seconds", 1f,
            "How long the hero takes to put a raven on the shoulder or take it off (the game's equipping " +
            "move, as with gear). 0: at once.", v => RavenSeat.EquipSeconds = v);
        // Float binds in the main config, not tuning.cfg; this gap is floored at 0.
        Float("5. Raven items", "Quiet seconds between own lines", 90f,
            "The ravens' own lines (reactions to events, talks with each other, fireside stories, asking for food) " +
            "leave this much quiet after one has been read; an event may come after 20 s.",
            v => Director.Gap = Mathf.Max(0f, v));
        // Percent to a 0..1 chance. Example: 50 gives 0.5, 130 gives 1.
        HFloat("5. Raven items", "Moment word chance", 50f,
            "A fall, a heavy load, a dungeon, a portal, a fish, a long go at trees or ore: the chance (%) the ravens " +
            "say anything at all when it happens (each kind at most every 5–15 minutes).",
            v => RavenTalk.MomentChance = Mathf.Clamp01(v / 100f));
        // One value drives two fields: the chance, and whether emote talk is on at all, which is
        // off only at 0 or below.
        Float("5. Raven items", "Emote words chance", 35f,
            "You start an emote (a dance, a wave, a bow, a cry...): the chance (%) a raven has a word about it " +
            "a moment later. 0: never.",
            v =>
            {
                EmoteTalk.Chance = Mathf.Clamp01(v / 100f);
                EmoteTalk.Enabled = v > 0f;
            });
        HFloat("5. Raven items", "Emote words pause minutes", 4f,
            "After a word about one kind of emote, the same kind gets no word for this long (any emote: at least 45 s apart).",
            v => EmoteTalk.KindPauseMinutes = Mathf.Max(0f, v));
        HFloat("5. Raven items", "Moment talk chance", 50f,
            "When they do: the chance (%) it is a talk of both (only with both on your shoulders); otherwise one raven says one line.",
            v => RavenTalk.TalkChance = Mathf.Clamp01(v / 100f));
        // Read once at start, with no handler.
        CrossTalk.Enabled = Config.Bind("5. Raven items", "Talks with other players ravens", true,
            "Your ravens talk with the ravens of other players near you: when you meet after a while (the first time " +
            "they get acquainted), after a boss beaten together, by the same fire. Everyone near sees the talk between " +
            "the players, and it goes to the chat.").Value;
        // Percent to a multiplier with no upper bound, floored at 0. Example: 200 gives 2.
        Float("5. Raven items", "Ravens touch the world", 100f,
            "How often your ravens fly by themselves to something near and sit on it a while: a sign to read out, " +
            "a berry bush to peck at (in percent; 100: about once every 10-20 minutes when all is calm). 0: never.",
            v => WorldVisit.Mul = Mathf.Max(0f, v / 100f));
        // The ConfigEntry itself is stored, not its value, so any later read of its Value gets the
        // current setting; Victim.LetOthers below works the same way.
        SitOn.LetOthers = Config.Bind("5. Raven items", "Other players ravens may sit on me", true,
            "Other players may send their raven to sit on your head or a free shoulder (the orders circle, There). " +
            "A roll shakes it off. Off: no raven of theirs sits on you.");
        Victim.LetOthers = Config.Bind("5. Raven items", "Other players ravens may mock me", true,
            "Now and then a raven of another player picks someone near to mock for a few minutes (its jeers, a peck " +
            "on the head). Off: their ravens never pick you.");
        // One percent sets both Victim.Chance and Victim.OwnChance, and Enabled is true only above
        // 0. Example: 8 gives 0.08 for each.
        Float("5. Raven items", "Mockery chance", 8f,
            "The chance (%) a game day that one of your ravens picks someone near to mock for a few minutes (another " +
            "player, a tamed animal, a trader, the other raven), and the same chance again that it mocks you. 0: never.",
            v =>
            {
                Victim.Chance = Victim.OwnChance = Mathf.Clamp01(v / 100f);
                Victim.Enabled = v > 0f;
            });
        // Floored at half a minute, like the maximum below.
        HFloat("5. Raven items", "Mockery minutes min", 3f,
            "A spell of mockery lasts at least this long.", v => Victim.MinMinutes = Mathf.Max(0.5f, v));
        HFloat("5. Raven items", "Mockery minutes max", 10f,
            "And at most this long.", v => Victim.MaxMinutes = Mathf.Max(0.5f, v));
        // Floored at 10 s, like the maximum below.
        HFloat("5. Raven items", "Mockery seconds between jeers min", 55f,
            "Seconds between two jeers, at least.", v => Victim.EveryMin = Mathf.Max(10f, v));
        HFloat("5. Raven items", "Mockery seconds between jeers max", 85f,
            "And at most.", v => Victim.EveryMax = Mathf.Max(10f, v));
        // An entry still at the former 60 moves to 50; then the percent becomes a 0..1 share.
        HFloat("5. Raven items", "Mockery prank chance", 60f, 50f,
            "The chance (%) a spell has the raven fly onto the victim's head and stay there mocking them, pecking " +
            "1 HP at a time (never to death; PvP or not).",
            v => Victim.PrankChance = Mathf.Clamp01(v / 100f));
        HFloat("5. Raven items", "Mockery head seconds", 60f,
            "How long the raven sits on the victim's head, mocking them non-stop (a line as soon as the last is read " +
            "and nobody near talks).",
            v => Victim.HeadSeconds = Mathf.Max(10f, v));
        HFloat("5. Raven items", "Mockery quarrel chance", 35f,
            "A mocked player with ravens: the chance (%) one of theirs snaps back at a jeer.",
            v => Victim.QuarrelChance = Mathf.Clamp01(v / 100f));
        HFloat("5. Raven items", "Mockery prophecy chance", 35f,
            "The chance (%) Hugin foretells the victim a fall, a blow or a death within the spell.",
            v => Victim.ProphecyChance = Mathf.Clamp01(v / 100f));
        // Seat offsets in metres along the head, passed through without a clamp.
        HFloat("5. Raven items", "Seat on a head up", 0.19f,
            "Metres from the head bone of a player to where a raven sits on their head, along the head (it tilts " +
            "and turns with it).", v => SitOn.HeadUp = v);
        HFloat("5. Raven items", "Seat on a head forward", 0.03f,
            "Metres forward (minus: back) along the head from that point.", v => SitOn.HeadFwd = v);
        // Both the chance and the on switch come from this one value, as with emotes: 0 or below
        // turns it off.
        HFloat("5. Raven items", "Words in passing chance", 30f,
            "You run past another player with ravens (within a few metres): the chance (%) one raven throws theirs " +
            "a word (sometimes answered), over the heads and in the chat. Works with the talks with other players' " +
            "ravens on. 0: never.",
            v =>
            {
                PassTalk.Chance = Mathf.Clamp01(v / 100f);
                PassTalk.Enabled = v > 0f;
            });
        HFloat("5. Raven items", "Words in passing pause minutes", 10f,
            "The same two players: a word in passing at most this often, and not this soon after a talk of their ravens.",
            v => PassTalk.PairMinutes = Mathf.Max(0f, v));
        // Floored at one minute.
        HFloat("5. Raven items", "Talks with other players ravens pause minutes", 6f,
            "At least this long between two such talks your ravens are in (after a boss: half).",
            v => CrossTalk.GapMinutes = Mathf.Max(1f, v));
        // Rounded to a whole count of at least 1. Example: 4.4 gives 4, 0 gives 1.
        Float("5. Raven items", "Own lines per 10 minutes", 4f,
            "How many own lines both ravens may say in 10 minutes (a talk counts as one; events may go 2 over). " +
            "What answers your own doing (gifts, thought, feeding) is never held back.",
            v => Director.PerTenMinutes = Mathf.Max(1, Mathf.RoundToInt(v)));
        // Use with a bool from tuning.cfg.
        Use(Hide("5. Raven items", "Small passives", true,
            "Munin's anger and Hugin's light step: small passives every awake raven has from the first level of trust."),
            v => WeakPassive.Enabled = v);
        HFloat("5. Raven items", "Small passives cost", 10f,
            "Strength a small passive takes when it starts.", v => WeakPassive.Cost = v);
        HFloat("5. Raven items", "Small passives cooldown minutes", 30f,
            "How often a small passive can start at most.", v => WeakPassive.CooldownMinutes = v);
        // Minutes stored as seconds. Example: 5 gives 300 s.
        HFloat("5. Raven items", "Small passives minutes", 5f,
            "How long a small passive lasts.", v => WeakPassive.Seconds = v * 60f);
        // An entry still at the former 15 moves to 10.
        HFloat("5. Raven items", "Munin anger damage percent", 15f, 10f,
            "How much more damage you deal while Munin is angry, at the trust level it opens on.",
            v => WeakPassive.AngerPercent = v);
        HFloat("5. Raven items", "Munin anger damage percent at top level", 35f,
            "And at the top level; the levels between in equal steps.", v => WeakPassive.AngerPercentTop = v);
        HFloat("5. Raven items", "Hugin light step stamina percent", 15f, 10f,
            "How much faster stamina comes back during Hugin's light step, at the trust level it opens on.",
            v => WeakPassive.StepPercent = v);
        HFloat("5. Raven items", "Hugin light step stamina percent at top level", 40f,
            "And at the top level; the levels between in equal steps.", v => WeakPassive.StepPercentTop = v);
        // An int entry in tuning.cfg; RavenAbilities.WeakUnlock takes it without a clamp.
        Use(Hide("5. Raven items", "Small passives from trust level", 2,
            "Hugin's light step and Munin's anger work from this level of trust on."),
            v => RavenAbilities.WeakUnlock = v);
        var strongFrom = Hide("5. Raven items", "Strong passives from trust level", 4,
            "Hugin's last chance and Munin's blood fury work from this level of trust on.");
        // Moves the former default of 3 to 4, like HFloat does for floats.
        if (strongFrom.Value == 3) strongFrom.Value = 4;
        // Use comes after the change of default, so for an entry that held 3 the setter already
        // gets 4.
        Use(strongFrom, v => RavenAbilities.StrongUnlock = v);
        Use(Hide("5. Raven items", "Munin blood fury", true,
            "Munin's passive: when your health falls low, for a while you hit harder and faster."),
            v => BloodFury.Enabled = v);
        HFloat("5. Raven items", "Munin blood fury cost", 50f, 40f,
            "Strength the blood fury takes; with less it does not start.", v => BloodFury.Cost = v);
        HFloat("5. Raven items", "Munin blood fury cooldown minutes at first level", 30f,
            "How long before it can start again, at the trust level it opens.", v => BloodFury.CooldownMinutes = v);
        HFloat("5. Raven items", "Munin blood fury cooldown minutes at top level", 10f,
            "And at the top level; the levels between in equal steps.", v => BloodFury.CooldownMinutesTop = v);
        HFloat("5. Raven items", "Munin blood fury seconds", 15f,
            "How long it lasts at the trust level it opens on.", v => BloodFury.Seconds = v);
        HFloat("5. Raven items", "Munin blood fury seconds at top level", 25f,
            "And at the top level.", v => BloodFury.SecondsTop = v);
        // The percent is kept between 1 and 99 and turned into a share. Example: 30 gives 0.3, 0
        // gives 0.01.
        HFloat("5. Raven items", "Munin blood fury health percent", 30f,
            "It starts when your health falls below this share.",
            v => BloodFury.Threshold = Mathf.Clamp(v, 1f, 99f) / 100f);
        HFloat("5. Raven items", "Munin blood fury damage percent", 30f,
            "How much more damage you deal at the trust level it opens on.", v => BloodFury.DamagePercent = v);
        HFloat("5. Raven items", "Munin blood fury damage percent at top level", 50f,
            "And at the top level.", v => BloodFury.DamagePercentTop = v);
        HFloat("5. Raven items", "Munin blood fury attack speed percent", 20f,
            "How much faster you attack (multiplies with Fury).", v => BloodFury.SpeedPercent = v);
        HFloat("5. Raven items", "Munin blood fury attack speed percent at top level", 30f,
            "And at the top level.", v => BloodFury.SpeedPercentTop = v);
        Use(Hide("5. Raven items", "Ravens stay after death", true,
            "Hugin's «Loyalty» and Munin's «Stubbornness»: when you die, each raven on your shoulder may stay there " +
            "instead of going into the grave."),
            v => Loyal.Enabled = v);
        // 0 is allowed and gives strength on every death, as its description says; negatives count
        // as 0.
        HFloat("5. Raven items", "Munin death strength minutes", 10f,
            "Your death gives Munin strength at most once in this many minutes (0: every death).",
            v => Power.DeathGainMinutes = Mathf.Max(0f, v));
        HFloat("5. Raven items", "Ravens stay after death chance", 30f,
            "The chance (%) for each raven, rolled on its own.", v => Loyal.Chance = Mathf.Clamp01(v / 100f));
        HFloat("5. Raven items", "Ravens stay after death chance at top level", 60f,
            "And at the top level of trust.", v => Loyal.ChanceTop = Mathf.Clamp01(v / 100f));
        // Kept between trust levels 1 and 7.
        Use(Hide("5. Raven items", "Ravens stay after death from trust level", 3,
            "That passive works from this level of trust on."), v => Loyal.UnlockLevel = Mathf.Clamp(v, 1, 7));
        HFloat("5. Raven items", "Munin taming cost", 40f,
            "Strength Munin's «Taming» takes.", v => Tame.Cost = Mathf.Max(0f, v));
        HFloat("5. Raven items", "Munin taming cooldown minutes at first level", 10f,
            "Pause between two tamings at the trust level the gift opens on, counted from the start.",
            v => Tame.CooldownMinutes = Mathf.Max(0f, v));
        HFloat("5. Raven items", "Munin taming cooldown minutes at top level", 5f,
            "And at the top level.", v => Tame.CooldownMinutesTop = Mathf.Max(0f, v));
        HFloat("5. Raven items", "Munin taming seconds at first level", 60f,
            "How long Munin sits on the beast at the trust level the gift opens on.", v => Tame.Seconds = Mathf.Max(5f, v));
        HFloat("5. Raven items", "Munin taming seconds at top level", 120f,
            "And at the top level.", v => Tame.SecondsTop = Mathf.Max(5f, v));
        HFloat("5. Raven items", "Munin taming speed at first level", 2f,
            "How many times faster the taming goes while he sits, at the trust level the gift opens on.",
            v => Tame.Speed = Mathf.Clamp(v, 1f, 50f));
        HFloat("5. Raven items", "Munin taming speed at top level", 3.2f,
            "And at the top level (the golden rune I adds a quarter on top).", v => Tame.SpeedTop = Mathf.Clamp(v, 1f, 50f));
        // Each taming speed, here and in the two entries above, is kept between 1 and 50.
        HFloat("5. Raven items", "Munin taming speed at most", 4f,
            "Never faster than this, with every rune and trust.", v => Tame.SpeedMax = Mathf.Clamp(v, 1f, 50f));
        Use(Hide("5. Raven items", "Munin blood revenge", true,
            "Munin's passive «Blood Revenge»: he marks the one that killed you; kill it in time and he gives back " +
            "the skills the death took."),
            v => BloodRevenge.Enabled = v);
        Use(Hide("5. Raven items", "Munin blood revenge trust level", 5,
            "The trust level Munin's blood revenge opens on."), v => BloodRevenge.UnlockLevel = Mathf.Clamp(v, 1, 7));
        // The revenge window is at least one minute; the step is floored at 0 and the cap at 1.
        HFloat("5. Raven items", "Munin blood revenge minutes", 10f,
            "The time to take revenge, from the moment you are up again, at the trust level the gift opens on.",
            v => BloodRevenge.Minutes = Mathf.Max(1f, v));
        HFloat("5. Raven items", "Munin blood revenge minutes per level", 5f,
            "And this much more for each level above it.", v => BloodRevenge.MinutesStep = Mathf.Max(0f, v));
        HFloat("5. Raven items", "Munin blood revenge minutes at most", 20f,
            "The time never grows beyond this.", v => BloodRevenge.MinutesTop = Mathf.Max(1f, v));
        HFloat("5. Raven items", "Munin blood revenge range", 30f,
            "The marked one must die this near you to count (an ally may finish it).",
            v => BloodRevenge.NearRange = Mathf.Clamp(v, 5f, 200f));
        HFloat("5. Raven items", "Munin blood revenge damage percent", 20f,
            "How much harder your blows hit the marked one.", v => BloodRevenge.DamagePercent = Mathf.Max(0f, v));
        HFloat("5. Raven items", "Munin blood revenge damage percent at most", 40f,
            "With the longest window (the top trust level).", v => BloodRevenge.DamagePercentTop = Mathf.Max(0f, v));
        Use(Hide("5. Raven items", "Hugin omen", true,
            "Hugin's passive «Omen»: some mornings he tells the raid and the weather the day holds; a raid may be " +
            "turned aside or called now."),
            v => Omen.Enabled = v);
        Use(Hide("5. Raven items", "Hugin omen trust level", 5,
            "The trust level Hugin's omen opens on."), v => Omen.UnlockLevel = Mathf.Clamp(v, 1, 7));
        // Kept as a percent between 0 and 100, not turned into a share; an entry still at the
        // former 40 moves to 30.
        HFloat("5. Raven items", "Hugin omen chance at first level", 30f, 40f,
            "The chance (%) Hugin speaks on a morning, at the trust level the gift opens on.",
            v => Omen.ChanceFirst = Mathf.Clamp(v, 0f, 100f));
        // An entry still at the former 80 moves to 40.
        HFloat("5. Raven items", "Hugin omen chance at top level", 40f, 80f,
            "And at the top level.", v => Omen.ChanceTop = Mathf.Clamp(v, 0f, 100f));
        HFloat("5. Raven items", "Hugin omen boon chance", 50f,
            "The chance (%) a morning Hugin speaks also brings the day's gift: more health, stamina or eitr till the next morning.",
            v => Omen.BoonChance = Mathf.Clamp(v, 0f, 100f));
        HFloat("5. Raven items", "Hugin omen boon amount", 20f,
            "How much the day's gift adds to health, stamina or eitr.", v => Omen.BoonAmount = Mathf.Max(0f, v));
        HFloat("5. Raven items", "Hugin omen turn aside cost", 40f,
            "Hugin's strength to turn a foretold raid aside for a day.", v => Omen.DeflectCost = Mathf.Max(0f, v));
        HFloat("5. Raven items", "Hugin omen turn aside days", 3f,
            "A raid can be turned aside at most once in this many days.", v => Omen.DeflectDays = Mathf.Clamp(v, 0f, 7f));
        HFloat("5. Raven items", "Hugin omen bad sign chance", 20f,
            "The chance (%) a spoken morning brings a bad omen (die before the next morning: the ravens lose less trust).",
            v => Omen.BadChance = Mathf.Clamp(v, 0f, 100f));
        // The percent is clamped to 0..100 and turned into a share. Example: 50 gives 0.5.
        HFloat("5. Raven items", "Hugin omen bad sign trust loss percent", 50f,
            "The share of the usual trust loss a death takes under a bad omen.",
            v => Omen.BadDeathMul = Mathf.Clamp(v, 0f, 100f) / 100f);
        HFloat("5. Raven items", "Hugin omen grown raid star chance", 35f,
            "A raid turned aside comes back grown: the chance (%) each of its creatures rises a star.",
            v => OmenFate.GrownLevelChance = Mathf.Clamp(v, 0f, 100f));
        Use(Hide("5. Raven items", "Hugin omen at sea", true,
            "At sea Hugin warns of the wind about to turn and of a serpent near."), v => Omen.AtSea = v);
        Use(Hide("5. Raven items", "Hugin last chance", true,
            "Hugin's passive: a blow that would kill you leaves you 1 health and a moment when nothing hurts you."),
            v => LastChance.Enabled = v);
        HFloat("5. Raven items", "Hugin last chance cost", 50f,
            "Strength the last chance takes; with less it does not save you.", v => LastChance.Cost = v);
        HFloat("5. Raven items", "Hugin last chance cooldown minutes", 10f,
            "How long before Hugin can save you again.", v => LastChance.CooldownMinutes = v);
        HFloat("5. Raven items", "Hugin last chance safe seconds", 4f, 2f,
            "How long nothing hurts you after the save.", v => LastChance.SafeSeconds = v);
        HFloat("5. Raven items", "Hugin last chance safe seconds at top level", 8f,
            "And at the top level.", v => LastChance.SafeSecondsTop = v);
        HFloat("5. Raven items", "Hugin light cost", 20f,
            "Strength Hugin's light takes.", v => Power.LightCost = v);
        HFloat("5. Raven items", "Hugin light cooldown seconds", 600f, 300f,
            "Pause between two lights, counted from the start.", v => RavenSkills.LightCooldown = v);
        HFloat("5. Raven items", "Hugin light seconds", 300f,
            "How long the wisp shines over your head.", v => RavenLight.Seconds = v);
        // At least 10 percent, then a share. Example: 125 gives 1.25, 5 gives 0.1.
        HFloat("5. Raven items", "Hugin light radius percent", 125f,
            "How far the light reaches, against a torch (100 = as a torch). Takes effect on the next light.",
            v => RavenLight.RangeMultiplier = Mathf.Max(10f, v) / 100f);
        HFloat("5. Raven items", "Hugin light talk chance", 50f,
            "The chance (%) Hugin says something when you light the wisp.",
            v => RavenSkills.LightTalkChance = Mathf.Clamp01(v / 100f));
        // Read once into RavenLight.GameSounds, with no handler.
        RavenLight.GameSounds = Hide("5. Raven items", "Hugin light game sounds", true,
            "The sounds the wisp brings from the game (the torch's and the Wisplight ball's own). Off: the wisp is silent. " +
            "Takes effect on the next light.").Value;
        // Kept between 0 and 200 percent, then a share. Example: 70 gives 0.7.
        HFloat("5. Raven items", "Hugin light sound volume", 70f,
            "How loud the wisp's sounds are (switch-on, hum, and the switch-on backwards when it goes out), against " +
            "the Wisplight's own (100). Takes effect on the next light.",
            v => RavenLight.SoundVolume = Mathf.Clamp(v, 0f, 200f) / 100f);
        HFloat("5. Raven items", "Hugin light follow lag seconds", 0.6f,
            "How slowly the wisp catches up with its spot over your head when you move off (0: fixed to it, as before).",
            v => WispLife.FollowLag = Mathf.Clamp(v, 0f, 3f));
        HFloat("5. Raven items", "Hugin light runes per second", 1.2f,
            "How many runes drift off the wisp each second (0: none). Takes effect on the next light.",
            v => RavenLight.RunesPerSecond = Mathf.Clamp(v, 0f, 10f));
        HFloat("5. Raven items", "Hugin leap cost", 50f, 30f,
            "Strength Hugin's leap takes.", v => Power.LeapCost = v);
        HFloat("5. Raven items", "Hugin leap cooldown minutes at level 1", 30f,
            "Pause between two leaps at the trust level the gift opens on, counted from the start.",
            v => RavenSkills.LeapCooldown = v * 60f);
        HFloat("5. Raven items", "Hugin leap cooldown minutes at top level", 24f,
            "And at the top level; the levels between in equal steps.",
            v => RavenSkills.LeapCooldownTop = v * 60f);
        // An entry still at the former 7.5 moves to 10.
        HFloat("5. Raven items", "Hugin leap seconds at level 1", 10f, 7.5f,
            "How long every jump from the ground goes high and falls do not hurt at the trust level the gift opens on. " +
            "Runs out in the air: the landing hurts as usual.",
            v => Leap.Seconds = v);
        HFloat("5. Raven items", "Hugin leap seconds at top level", 40f, 30f,
            "And at the top level (the leap opens at level 4: 10, 20, 30, 40 s by default).", v => Leap.SecondsTop = v);
        HFloat("5. Raven items", "Hugin shadow cost", 60f,
            "Strength Hugin's shadow takes.", v => Power.ShadowCost = v);
        HFloat("5. Raven items", "Hugin shadow cooldown minutes at level 1", 40f,
            "Pause between two shadows at the trust level the gift opens on, counted from the start.",
            v => RavenSkills.ShadowCooldown = v * 60f);
        HFloat("5. Raven items", "Hugin shadow cooldown minutes at top level", 20f,
            "And at the top level; the levels between in equal steps.",
            v => RavenSkills.ShadowCooldownTop = v * 60f);
        HFloat("5. Raven items", "Hugin shadow seconds at level 1", 15f, 10f,
            "How long monsters and other players do not see you at the trust level the gift opens on. " +
            "A swing, a shot or a cast ends it sooner.", v => Shadow.Seconds = v);
        HFloat("5. Raven items", "Hugin shadow seconds at top level", 35f, 20f,
            "And at the top level.", v => Shadow.SecondsTop = v);
        HFloat("5. Raven items", "Hugin dome cost", 60f,
            "Strength Hugin's dome («Under the Wing») takes.", v => Power.DomeCost = v);
        HFloat("5. Raven items", "Hugin dome cooldown minutes at level 1", 10f,
            "Pause between two domes at the trust level it opens on, counted from the start.",
            v => RavenSkills.DomeCooldown = v * 60f);
        HFloat("5. Raven items", "Hugin dome cooldown minutes at top level", 7f,
            "And at the top level; the levels between in equal steps.",
            v => RavenSkills.DomeCooldownTop = v * 60f);
        HFloat("5. Raven items", "Hugin dome seconds at level 1", 60f,
            "How long the dome stands at the trust level the gift opens on.", v => Dome.Seconds = v);
        HFloat("5. Raven items", "Hugin dome seconds at top level", 90f,
            "And at the top level.", v => Dome.SecondsTop = v);
        // The radius is kept between 2 and 20 m.
        HFloat("5. Raven items", "Hugin dome radius", 6f,
            "Meters from the centre to the edge of the dome.", v => Dome.Radius = Mathf.Clamp(v, 2f, 20f));
        Use(Hide("5. Raven items", "Hugin dome boss blows", 3,
            "How many boss blows (any boss, any damage) the dome takes; it breaks on the last one."),
            v => Dome.BossBlows = Mathf.Clamp(v, 1, 10));
        Use(Hide("5. Raven items", "Hugin dome trust level", 3,
            "The trust level Hugin's dome opens on."), v => Dome.UnlockLevel = Mathf.Clamp(v, 1, 7));
        // Empty by default. RavenAbilities.SetLevels gets the string as it is, or the server's
        // string when one is sent.
        Use(Hide("5. Raven items", "Gift unlock levels", "",
            "Trust levels the gifts open on, to change the built-in ones: id:level, comma-separated (thought, scout, hstrike, light, hdecoy, leap, shadow, hflight; mthought, mstrike, scream, wings, mtame, heal, fury, mberserk). Empty: as built in (Hugin 1 thought, scout, beak; 2 light; 3 dome, decoy; 4 leap; 5 shadow; 6 flight. Munin 1 thought, claws; 2 scream; 3 wings, taming; 4 heal; 5 fury; 6 the beast)."),
            v => RavenAbilities.SetLevels(v));
        // Kept between 0.2 and 3 times the clip's speed.
        HFloat("5. Raven items", "Flight wing beat speed", 1f,
            "How fast the game's flying clip plays when a raven flies (the dome, a strike): 1 = as the game has it.",
            v => ShoulderLife.FlyClipSpeed = Mathf.Clamp(v, 0.2f, 3f));
        // The ?? turns a null Value into an empty string, so this assignment never stores null.
        ShoulderLife.FlyClipName = Hide("5. Raven items", "Flight clip", "HuginFlyAway",
            "The raven's animation clip used in flight, by name (the log lists them: \"Raven animation clips\"). The game's raven has no looping flight, so the middle of its fly-away clip is played round and round.").Value ?? "";
        ShoulderLife.HoverVanilla = Hide("5. Raven items", "Hover uses game flight", true,
            "While you dance or lie down the ravens hang in the air above the shoulder: with the game's own wing beats (and no preening up there). Off: the mod's own beats.").Value;
        // Kept between 0 and 150 percent, then a share, so values above 100 are allowed.
        HFloat("5. Raven items", "Flight level percent", 85f,
            "The game's fly-away clip holds the raven nose-up; this much of that is taken out in flight (100 = flat, 0 = as the clip has it).",
            v => ShoulderLife.FlyLevel = Mathf.Clamp(v, 0f, 150f) / 100f);
        ShoulderLife.FlyAuto = Hide("5. Raven items", "Flight loop auto", true,
            "Find whole wing beats in the flight clip by itself and loop them (the percents below are used only when this is off or nothing is found).").Value;
        // Each of the from and to percents is clamped to 0..100 on its own and turned into a
        // share. Example: 25 gives 0.25.
        HFloat("5. Raven items", "Flight clip from percent", 25f,
            "Where in that clip the loop starts (percent of its length).",
            v => ShoulderLife.FlyFrom = Mathf.Clamp(v, 0f, 100f) / 100f);
        HFloat("5. Raven items", "Flight clip to percent", 80f,
            "And where it ends; the part between plays round and round.",
            v => ShoulderLife.FlyTo = Mathf.Clamp(v, 0f, 100f) / 100f);
        HFloat("5. Raven items", "Hugin strike cost", 25f,
            "Strength «Eye Peck» takes.", v => Strike.HuginCost = v);
        HFloat("5. Raven items", "Strike flight speed", 12f,
            "Meters a second a raven flies to its target (a real raven: 12-14).", v => Strike.Speed = Mathf.Clamp(v, 3f, 60f));
        HFloat("5. Raven items", "Strike return speed", 10f,
            "Meters a second on the way back to the shoulder.", v => Strike.ReturnSpeed = Mathf.Clamp(v, 3f, 60f));
        HFloat("5. Raven items", "Strike series pause seconds", 0.45f,
            "Between two blows of a series on the same target: up, and dive again.",
            v => Strike.SeriesGap = Mathf.Clamp(v, 0.1f, 3f));
        HFloat("5. Raven items", "Munin strike reach meters", 8f,
            "How far from the first target Munin goes on to two more.",
            v => Strike.MuninReach = Mathf.Clamp(v, 1f, 30f));
        HFloat("5. Raven items", "Munin strike cost", 35f,
            "Strength «Talons» takes.", v => Strike.MuninCost = v);
        // An entry still at the former 45 moves to 40.
        HFloat("5. Raven items", "Hugin strike cooldown seconds", 40f, 45f,
            "Pause between two strikes of Hugin (trust shortens it, as for other gifts).",
            v => Strike.HuginCooldown = v);
        HFloat("5. Raven items", "Munin strike cooldown seconds", 60f,
            "Pause between two strikes of Munin.", v => Strike.MuninCooldown = v);
        // The three strike ranges are each kept between 5 and 200 m.
        HFloat("5. Raven items", "Strike range at training level 1", 30f,
            "Meters the raven flies to a target at the first training level.",
            v => Strike.Range = Mathf.Clamp(v, 5f, 200f));
        HFloat("5. Raven items", "Strike range at training level 20", 100f,
            "And at training level 20; the levels between in equal steps.",
            v => Strike.RangeTop = Mathf.Clamp(v, 5f, 200f));
        HFloat("5. Raven items", "Strike range at training level 30", 120f,
            "And at the top training level: mastery levels 21 to 30 in equal steps.",
            v => Strike.RangeMaster = Mathf.Clamp(v, 5f, 200f));
        // A percent of boss health turned into a share. Example: 3 gives 0.03.
        HFloat("5. Raven items", "Strike boss cap percent Hugin", 3f,
            "One flight of Hugin takes at most this share of a boss's health.",
            v => Strike.BossCapHugin = Mathf.Clamp(v, 0f, 100f) / 100f);
        HFloat("5. Raven items", "Strike boss cap percent Munin", 5f,
            "One flight of Munin takes at most this share of a boss's health.",
            v => Strike.BossCapMunin = Mathf.Clamp(v, 0f, 100f) / 100f);
        HFloat("5. Raven items", "Strike training bonus percent per level", 3f,
            "Each training level above the first, up to 20, adds this to the blow.",
            v => Strike.TrainPct = v);
        HFloat("5. Raven items", "Strike mastery bonus percent per level", 1f,
            "Each training level from 21 to 30 (the mastery) adds this to the blow.",
            v => Strike.TrainPctHigh = v);
        HFloat("5. Raven items", "Strike trust bonus percent per level", 5f,
            "Each trust level above the first adds this to the blow.", v => Strike.TrustPct = v);
        HFloat("5. Raven items", "Strike fed bonus percent", 20f,
            "A raven fed lately strikes this much harder.", v => Strike.FedPct = v);
        HFloat("5. Raven items", "Strike fed minutes", 10f,
            "How long after feeding the bonus lasts.", v => Strike.FedMinutes = v);
        // An entry still at the former 10 moves to 20.
        HFloat("5. Raven items", "Strike crit bonus percent", 20f, 10f,
            "Points of crit chance added to the training's own (with the training and trust at the top: " +
            "Hugin 85%, Munin 90%).", v => Strike.CritBonus = v);
        // One share serves both refunds. Example: 50 gives 0.5.
        HFloat("5. Raven items", "Strike miss refund percent", 50f,
            "A strike that reached nobody gives back this share of its strength and lets off this share of its pause.",
            v => Strike.MissRefund = Mathf.Clamp(v, 0f, 100f) / 100f);
        HFloat("5. Raven items", "Strike crit percent per trust level", 5f,
            "Points of crit chance for each trust level above the first.", v => Strike.CritPerTrust = v);
        // Floored at 1, like the two golden-rune multipliers below.
        HFloat("5. Raven items", "Hugin shadow strike multiplier", 3f,
            "The first hit from the shadow deals this many times the damage " +
            "(Path of Valheiman's sneak attack passives add on top).", v => Shadow.StrikeMultiplier = Mathf.Max(1f, v));
        HFloat("5. Raven items", "Hugin shadow strike multiplier golden I", 4f,
            "The same with the first golden rune in the gift.", v => Shadow.StrikeGoldI = Mathf.Max(1f, v));
        HFloat("5. Raven items", "Hugin shadow strike multiplier golden II", 5f,
            "The same with the second golden rune (the third doubles it).", v => Shadow.StrikeGoldII = Mathf.Max(1f, v));
        Use(Hide("5. Raven items", "Hugin shadow strike staggers", true,
            "The first hit from the shadow also staggers the enemy."), v => Shadow.Stun = v);
        // Kept between 5 and 100 percent, then a share; an entry still at the former 60 moves to
        // 80.
        HFloat("5. Raven items", "Hugin shadow self opacity percent", 80f, 60f,
            "How solid you see your own dark shape in the shadow (others do not see you at all). 100 = not see-through.",
            v => Shadow.SelfOpacity = Mathf.Clamp(v, 5f, 100f) / 100f);
        Use(Hide("5. Raven items", "Hugin shadow fools bosses", false,
            "Bosses do not see you in the shadow either (and take the strike)."), v => Shadow.FoolsBosses = v);
        // An entry still at the former 25 moves to 12.5.
        HFloat("5. Raven items", "Hugin leap height", 12.5f, 25f,
            "Meters a jump throws you up.", v => Leap.Height = v);
        HFloat("5. Raven items", "Hugin leap forward meters", 45f, 30f,
            "Jumping on the run: about how far ahead you land (an arc up and forward) at the trust level the gift " +
            "opens on. Standing still you go straight up. 0 = always straight up.", v => Leap.Forward = v);
        HFloat("5. Raven items", "Hugin leap forward meters at top level", 65f,
            "And at the top level.", v => Leap.ForwardTop = v);
        // Read once; an unreadable colour string leaves RavenLight.WispColor as it was.
        var wispC = Hide("5. Raven items", "Hugin light wisp color", "#FFEDB3",
            "Color of the wisp over your head, as #RRGGBB (the Wisplight's own is blue, about #6EC8FF). " +
            "Takes effect on the next light.").Value;
        if (ColorUtility.TryParseHtmlString(wispC, out Color wispCol)) RavenLight.WispColor = wispCol;
        // Clamp01 keeps the opacity between 0 and 1, read once at start.
        RavenLight.WispOpacity = Mathf.Clamp01(Hide("5. Raven items", "Hugin light wisp opacity", 0.7f,
            "How solid the wisp looks: 1 = as the Wisplight, 0.7 = 30% see-through, 0 = invisible (the light stays). " +
            "Takes effect on the next light.").Value);
        HFloat("5. Raven items", "Munin wings cost", 30f,
            "Strength Munin's wings take.", v => Power.WingsCost = v);
        HFloat("5. Raven items", "Munin wings cooldown minutes at level 1", 20f,
            "Pause between two wings at the trust level the gift opens on.",
            v => RavenSkills.WingsCooldown = v * 60f);
        HFloat("5. Raven items", "Munin wings cooldown minutes at top level", 10f,
            "And at the top level.", v => RavenSkills.WingsCooldownTop = v * 60f);
        HFloat("5. Raven items", "Munin wings seconds at level 1", 30f, 20f,
            "How long you run faster at the trust level the gift opens on.", v => Wings.Seconds = v);
        HFloat("5. Raven items", "Munin wings seconds at top level", 60f, 40f,
            "And at the top level.", v => Wings.SecondsTop = v);
        HFloat("5. Raven items", "Munin wings speed percent", 50f,
            "How much faster you move.", v => Wings.SpeedPercent = v);
        HFloat("5. Raven items", "Munin wings run stamina percent", 30f,
            "How much less stamina running costs while the wings carry you.", v => Wings.RunStaminaPercent = v);
        HFloat("5. Raven items", "Munin heal cost", 40f,
            "Strength Munin's healing takes.", v => Power.HealCost = v);
        HFloat("5. Raven items", "Munin heal cooldown minutes at level 1", 30f,
            "Pause between two healings at the trust level the gift opens on.",
            v => RavenSkills.HealCooldown = v * 60f);
        HFloat("5. Raven items", "Munin heal cooldown minutes at top level", 10f,
            "And at the top level.", v => RavenSkills.HealCooldownTop = v * 60f);
        HFloat("5. Raven items", "Munin heal seconds", 10f,
            "How long the healing takes to bring you to full health, like a mead.", v => RavenHeal.Seconds = v);
        HFloat("5. Raven items", "Hugin decoy cost", 35f,
            "Strength Hugin's decoy («Обманка») takes.", v => Power.DecoyCost = v);
        // Kept between 1 and 30 s; an entry still at the former 8 moves to 10.
        HFloat("5. Raven items", "Hugin decoy seconds at level 1", 10f, 8f,
            "How long the enemy fights nobody but Hugin, at the lowest trust level the gift has.",
            v => Decoy.Seconds = Mathf.Clamp(v, 1f, 30f));
        HFloat("5. Raven items", "Hugin decoy seconds at top level", 25f, 20f,
            "And at the top level.", v => Decoy.SecondsTop = Mathf.Clamp(v, 1f, 30f));
        // At least 0.1 minute, stored in seconds. Example: 10 gives 600 s, 0 gives 6 s.
        HFloat("5. Raven items", "Hugin decoy cooldown minutes at level 1", 10f,
            "Pause between two decoys at the lowest trust level the gift has.",
            v => Decoy.Cooldown = Mathf.Max(0.1f, v) * 60f);
        HFloat("5. Raven items", "Hugin decoy cooldown minutes at top level", 5f,
            "And at the top level.", v => Decoy.CooldownTop = Mathf.Max(0.1f, v) * 60f);
        HFloat("5. Raven items", "Hugin decoy range", 30f,
            "Meters to the enemy Hugin flies to.", v => Decoy.Range = Mathf.Clamp(v, 5f, 100f));
        var decoyHits = Hide("5. Raven items", "Hugin decoy hits to break", 5,
            "Blows from players on a lured enemy before it sees through it.");
        // Same change of a former default, from 3 to 5 hits.
        if (decoyHits.Value == 3) decoyHits.Value = 5;
        // Kept between 1 and 20 hits.
        Use(decoyHits, v => Decoy.HitsToBreak = Mathf.Clamp(v, 1, 20));
        HFloat("5. Raven items", "Hugin decoy stun seconds", 3f,
            "When the decoy ends (time up, seen through or called back), the fooled enemies stand dazed this long. " +
            "0 = not at all.", v => Decoy.StunSeconds = Mathf.Clamp(v, 0f, 10f));
        // An entry still at the former 80 moves to 100.
        HFloat("5. Raven items", "Hugin wings cost", 100f, 80f,
            "Strength Odin's wings (Hugin's flight) take.", v => Power.FlightCost = v);
        HFloat("5. Raven items", "Hugin wings cooldown minutes", 40f, 20f,
            "Pause between two flights.", v => RavenSkills.FlightCooldown = v * 60f);
        HFloat("5. Raven items", "Hugin wings seconds at level 1", 75f, 60f,
            "How long you fly at the lowest trust level the gift has.", v => OdinWings.Seconds = Mathf.Max(5f, v));
        HFloat("5. Raven items", "Hugin wings seconds at top level", 120f, 75f,
            "And at the top level.", v => OdinWings.SecondsTop = Mathf.Max(5f, v));
        HFloat("5. Raven items", "Hugin wings speed", 13f,
            "Metres a second ahead.", v => OdinWings.Speed = Mathf.Clamp(v, 2f, 40f));
        HFloat("5. Raven items", "Hugin wings climb speed", 7f,
            "Metres a second up or down.", v => OdinWings.ClimbSpeed = Mathf.Clamp(v, 1f, 20f));
        // The height limit is kept between 5 and 200 m.
        HFloat("5. Raven items", "Hugin wings max height", 40f,
            "Metres over the ground (or the sea) you may fly at most.",
            v => OdinWings.MaxHeight = Mathf.Clamp(v, 5f, 200f));
        HFloat("5. Raven items", "Hugin wings acceleration", 9f,
            "How fast the pace builds up (m/s each second).",
            v => OdinWings.Accel = Mathf.Clamp(v, 1f, 100f));
        HFloat("5. Raven items", "Hugin wings deceleration", 6f,
            "How fast it fades when you let go (m/s each second).",
            v => OdinWings.Decel = Mathf.Clamp(v, 1f, 100f));
        HFloat("5. Raven items", "Munin beast cost", 100f,
            "Strength Munin's beast takes.", v => Power.BeastCost = v);
        HFloat("5. Raven items", "Munin beast cooldown minutes", 30f,
            "Pause between two beasts.", v => RavenSkills.BeastCooldown = v * 60f);
        HFloat("5. Raven items", "Munin beast seconds at level 1", 30f,
            "How long the beast lasts at the lowest trust level the gift has.", v => Beast.Seconds = Mathf.Max(5f, v));
        HFloat("5. Raven items", "Munin beast seconds at top level", 60f, 40f,
            "And at the top level.", v => Beast.SecondsTop = Mathf.Max(5f, v));
        // Kept between 1.1 and 3 times the normal size.
        HFloat("5. Raven items", "Munin beast size", 2f,
            "How many times bigger you grow (a real body).", v => Beast.Size = Mathf.Clamp(v, 1.1f, 3f));
        HFloat("5. Raven items", "Munin beast damage percent", 50f,
            "How much more damage you do.", v => Beast.DamagePercent = Mathf.Max(0f, v));
        HFloat("5. Raven items", "Munin beast speed percent", 50f,
            "How much faster you move as the beast (the big body steps slower).",
            v => Beast.SpeedPercent = Mathf.Max(0f, v));
        HFloat("5. Raven items", "Munin beast armor percent", 50f,
            "How much more armour you have.", v => Beast.ArmorPercent = Mathf.Max(0f, v));
        HFloat("5. Raven items", "Munin beast tired seconds", 30f,
            "After the beast: how long stamina comes back slower.", v => Beast.TiredSeconds = Mathf.Max(0f, v));
        // The eye offsets are small metre values, each clamped to its own narrow range.
        HFloat("5. Raven items", "Munin beast eyes up", 0.115f,
            "The burning eyes: metres up from the head bone (at normal size).", v => BeastEyes.Up = Mathf.Clamp(v, -0.3f, 0.3f));
        HFloat("5. Raven items", "Munin beast eyes ahead", 0.12f,
            "The burning eyes: metres ahead of the head bone (only when the face cannot be measured).",
            v => BeastEyes.Ahead = Mathf.Clamp(v, -0.3f, 0.4f));
        HFloat("5. Raven items", "Munin beast eyes depth", 0f,
            "The burning eyes: metres behind the front of the face (0: on it; more hides them inside the head).",
            v => BeastEyes.Depth = Mathf.Clamp(v, -0.05f, 0.15f));
        HFloat("5. Raven items", "Munin beast eyes apart", 0.04f,
            "The burning eyes: metres from the middle to each eye.", v => BeastEyes.Apart = Mathf.Clamp(v, 0f, 0.15f));
        HFloat("5. Raven items", "Munin beast eyes brightness", 1f,
            "The burning eyes: brightness (1 as made, 0 off).", v => BeastEyes.Power = Mathf.Clamp(v, 0f, 5f));
        HFloat("5. Raven items", "Munin ward cost", 40f,
            "Strength Munin's ward takes.", v => Power.WardCost = v);
        HFloat("5. Raven items", "Munin ward cooldown minutes at level 1", 10f,
            "Pause between two wards at the trust level the gift opens on.",
            v => RavenSkills.WardCooldown = v * 60f);
        // An entry still at the former 10 moves to 6.
        HFloat("5. Raven items", "Munin ward cooldown minutes at top level", 6f, 10f,
            "And at the top level.", v => RavenSkills.WardCooldownTop = v * 60f);
        HFloat("5. Raven items", "Munin ward seconds", 120f,
            "How long the ward stands if no blow breaks it.", v => Ward.Seconds = Mathf.Max(5f, v));
        Use(Hide("5. Raven items", "Munin ward trust level", 4,
            "The trust level Munin's ward opens on."), v => Ward.UnlockLevel = Mathf.Clamp(v, 1, 7));
        // Kept between 1 and 4 blows.
        Use(Hide("5. Raven items", "Munin ward blows", 2,
            "How many hard blows the ward takes at first."), v => Ward.Blows = Mathf.Clamp(v, 1, 4));
        // This threshold and the next are each kept between 1 and 8.
        Use(Hide("5. Raven items", "Munin ward one more blow at trust level", 6,
            "From this trust level the ward takes one hard blow more."),
            v => Ward.ThreeBlowsAt = Mathf.Clamp(v, 1, 8));
        Use(Hide("5. Raven items", "Munin ward two more blows at trust level", 7,
            "From this trust level the ward takes two hard blows more."),
            v => Ward.FourBlowsAt = Mathf.Clamp(v, 1, 8));
        // A percent of health turned into a share. Example: 10 gives 0.1.
        Use(Hide("5. Raven items", "Munin ward free blow percent", 10f,
            "A blow under this percent of your health that would not stagger you is stopped " +
            "without spending a charge."),
            v => Ward.FreeShare = Mathf.Clamp(v, 0f, 100f) / 100f);
        // Kept between 30 and 360 degrees.
        HFloat("5. Raven items", "Munin ward front degrees", 180f,
            "How wide the guarded front is, in degrees (180: the whole front half).",
            v => Ward.FrontDegrees = Mathf.Clamp(v, 30f, 360f));
        HFloat("5. Raven items", "Munin ward push", 40f,
            "How hard a monster close by is pushed back when the ward takes its blow (0: not at all).",
            v => Ward.PushForce = Mathf.Max(0f, v));
        Use(Hide("5. Raven items", "Munin ward shows damage", true,
            "Show over you in red the damage the blow taken by the ward would have done."),
            v => Ward.ShowNumber = v);

        // Bone names are read once into Shoulder, with no handler.
        Shoulder.HuginBone = Hide("5. Raven items", "Hugin bone", "RightShoulder",
            "The character bone Hugin sits on.").Value;
        Shoulder.MuninBone = Hide("5. Raven items", "Munin bone", "LeftShoulder",
            "The character bone Munin sits on.").Value;
        // Kept as a field, with the offsets, rotations and tilts below, so SaveShoulder and
        // SaveTilt can write them back.
        _shoulderScale = Hide("5. Raven items", "Shoulder scale", 0.3f,
            "Size of the ravens on the shoulders, against the real Hugin (1 = full size). Easiest to pick " +
            "in game: raven shoulder <size> [x y z [rx ry rz]].");
        // Indexes 0, 1 and 2 hold X, Y and Z; SaveShoulder writes them back in the same order.
        _shoulderOff = new ConfigEntry<float>[] {
            Hide("5. Raven items", "Shoulder offset X", 0.14f, "Meters sideways from the shoulder bone, outwards (Hugin to the right, Munin to the left)."),
            Hide("5. Raven items", "Shoulder offset Y", 0.05f, "Meters up from the shoulder bone."),
            Hide("5. Raven items", "Shoulder offset Z", 0f, "Meters forward from the shoulder bone.")
        };
        _shoulderRot = new ConfigEntry<float>[] {
            Hide("5. Raven items", "Shoulder rotation X", 0f, "Degrees, if the ravens sit crooked."),
            Hide("5. Raven items", "Shoulder rotation Y", 180f, "Degrees (180: the raven model faces forward)."),
            Hide("5. Raven items", "Shoulder rotation Z", 0f, "Degrees.")
        };
        _huginTilt = Hide("5. Raven items", "Hugin tilt", 0f,
            "Degrees Hugin leans sideways, away from the head (negative: towards it). Easiest to pick in game: raven tilt <munin> [hugin].");
        _muninTilt = Hide("5. Raven items", "Munin tilt", 0f,
            "Degrees Munin leans sideways, away from the head (negative: towards it).");
        // Copied into Shoulder now; SaveTilt later keeps these values and the entries in step.
        Shoulder.HuginTilt = _huginTilt.Value;
        Shoulder.MuninTilt = _muninTilt.Value;
        // The entry itself is kept in LandPanel.Saved, so the test window can write to it; Unpack
        // then reads the string it holds now.
        LandPanel.Saved = Hide("5. Raven items", "Landing tuning v2", "",
            "Written by the test window's «Landing» tab (console: raven test, button «Save»). " +
            "Empty: as built in.");
        LandPanel.Unpack(LandPanel.Saved.Value);
        // These Load calls run after the landing tuning is unpacked and before the remaining
        // binds.
        WingKeys.Load();
        TakeoffKeys.Load();
        RavenMotor.Load();
        PerchTurn.Load();
        FlightTemplates.Load();
        SitTemplates.Load();
        BodyClips.Load();
        SitSystem.Load();
        // Read once into BlackBox.Key; KeyCode.None leaves it off.
        BlackBox.Key = Hide("5. Raven items", "Flight black box key", KeyCode.None,
            "For testing (admins): saves the last 15 s of your ravens' flight (a file in config/RavenWatch/rec " +
            "and a replay in the test window, tab «Flight»). It only listens: the key still works for the game " +
            "and other mods. None: off.").Value;
        Outing.On = Config.Bind("5. Raven items", "Raven outings", true,
            "«Adaptive ravens»: now and then a raven leaves the shoulder to stretch its wings (flies along behind " +
            "you or circles above), then comes back. Never underground, under a roof or in a fight.").Value;
        // This bound and the next are each kept between 1 and 240 minutes.
        HFloat("5. Raven items", "Raven outings check from minutes", 20f,
            "The animation director looks whether the ravens may stretch their wings once in a random while " +
            "between this...", v => AnimDirector.OutingMinMinutes = Mathf.Clamp(v, 1f, 240f));
        HFloat("5. Raven items", "Raven outings check to minutes", 30f,
            "...and this many minutes; then a coin toss (see the chance) decides.",
            v => AnimDirector.OutingMaxMinutes = Mathf.Clamp(v, 1f, 240f));
        HFloat("5. Raven items", "Raven outings chance percent", 50f,
            "The chance an outing begins at each such look. With both ravens on the shoulders, half the time both " +
            "go, circling opposite ways.", v => AnimDirector.OutingChance = Mathf.Clamp01(v / 100f));
        // An entry still at the former 8 moves to 10; kept between 0 and 60 s.
        HFloat("5. Raven items", "Shoulder arrival delay seconds", 10f, 8f,
            "After you enter the world (or come back from death) the ravens fly to your shoulders only this many " +
            "seconds after the world around you has loaded (a loading screen or teleport holds the count), so the game " +
            "and other mods are done first. Their gifts open once each has landed.",
            v => Shoulder.ArriveDelay = Mathf.Clamp(v, 0f, 60f));
        // The comma list is passed to Shoulder.SetHoverEmotes once at start.
        Shoulder.SetHoverEmotes(Hide("5. Raven items", "Hover during emotes", "dance,relax,rest",
            "Emotes during which the ravens leave the shoulder and hover above it, beating their wings, then " +
            "sit back down. Sleeping in a bed also makes them fly clear; sitting (on the ground or a chair) only " +
            "with 'sit' in the list. Comma-separated: wave, sit, challenge, cheer, nonono, thumbsup, point, " +
            "blowkiss, bow, cower, cry, despair, flex, comehere, headbang, kneel, laugh, roar, shrug, dance, " +
            "relax, toast, rest, vibe, loveyou, count.").Value);
        // The list is passed to EyeGlow.SetList once at start: the first value is for a raven not
        // yet woken, then one per trust level.
        EyeGlow.SetList(Hide("5. Raven items", "Eye glow by trust level",
            "5, 30, 30, 47.5, 65, 82.5, 100, 130",
            "How brightly the shoulder ravens' eyes glow, in percent of the game's own: for a raven not yet " +
            "woken, then for trust level 1, 2 ... 7. Comma-separated; a level past the list takes the last " +
            "value. Try live: raven eyes <percent>.").Value);
        Outfits.VanillaOnly = Config.Bind("5. Raven items", "Outfits only from the game", true,
            "The book's outfit page offers only the game's own head pieces; off: those added by other mods too.").Value;
        // Kept between 40 and 200 percent.
        Float("5. Raven items", "Book of ravens size percent", 90f,
            "How big the Book of ravens window is, against the game's own interface scale. It " +
            "shrinks by itself when it would not fit the screen.",
            v => RavenBook.SizePct = Mathf.Clamp(v, 40f, 200f));
        // Kept between 0 and 1000.
        HFloat("5. Raven items", "Perch strength per day", 30f,
            "A raven sitting on a perch (built with the hammer; E sends Hugin, Shift+E " +
            "Munin) gathers strength up to the perch's own day norm; this is the norm " +
            "of a perch that names none. Under a bare roof the norm comes in over a " +
            "game day, comfort speeds it up, out in the open and not cosy it is 80% slower.",
            v => Perches.DailyCap = Mathf.Clamp(v, 0f, 1000f));
        Use(Hide("5. Raven items", "Perches from workshop files", false,
            "For testing only: perches made in the Workshop (config/RavenWatch/models, marked for the mod) join the hammer too when the world loads. " +
            "Other players do not have them, so leave it off on a server."),
            v => Perches.FilesWanted = v);
        Outfits.TuningWanted = Hide("5. Raven items", "Outfits all for tuning", false,
            "For server admins only: on, the outfit page opens every piece that can sit on a raven, " +
            "also those not yet tuned, and every thing for a raven saved in the Workshop (back, neck, " +
            "legs), with the fitting buttons; off: only the finished pieces, opened by trust.").Value;
        // Applied after every bind, from the values read.
        Shoulder.Scale = _shoulderScale.Value;
        // Built from the three offset entries in X, Y, Z order, after every bind of the method.
        Shoulder.Offset = new(_shoulderOff[0].Value, _shoulderOff[1].Value, _shoulderOff[2].Value);
        Shoulder.Rotation = new(_shoulderRot[0].Value, _shoulderRot[1].Value, _shoulderRot[2].Value);
    }

    /// <summary>
    /// Binds section 7, mostly in tuning.cfg; the Guide switch goes to the main config. Trust,
    /// satiety, order and shy-raven values go through HFloat or Use, so a server's values apply
    /// here too.
    /// </summary>
    void BindTrust()
    {
        // Defaults to Trust.Heads' built-in list of trophy names with counts; the number of
        // entries is the top trust level.
        var heads = Hide("7. Trust", "Ritual heads", Trust.Heads,
            "What each ritual at the Sacrificial stones asks for: the first wakes a raven just bought, " +
            "each next one raises its level. TrophyName:count, comma-separated; the number of entries is the top level.");
        // Replaces either of two former default lists with the current built-in one. Any other
        // edited list is kept.
        if (heads.Value == "TrophyTheElder:4,TrophyBonemass:3,TrophyDragonQueen:3,TrophyGoblinKing:3,TrophySeekerQueen:3,TrophyFader:3" ||
            heads.Value == "TrophyEikthyr:3,TrophyTheElder:4,TrophyBonemass:3,TrophyDragonQueen:3,TrophyGoblinKing:3,TrophySeekerQueen:3,TrophyFader:3")
            heads.Value = Trust.Heads;
        // Use runs after the list swap above, so for an old default list the setter already gets
        // the built-in one.
        Use(heads, v => Trust.Heads = v);
        // Food tables for each raven; the string is passed to Trust as it is, or the server's
        // string when one is sent.
        Use(Hide("7. Trust", "Hugin foods", Trust.HuginFoods,
            "What Hugin eats and the trust it gives a hungry raven: "
            + "ItemName:points or ItemName:points:class (1 Meadows .. 5 Ashlands; satiety = 10 + 5 × class; "
            + "without a class it is taken from a built-in table), comma-separated. "
            + "Trust 1–2 accepts classes 1–3, trust 3–5 classes 2–4, trust 6–7 classes 2–5. " +
              "Other classes are refused without consuming the item."),
            v => Trust.HuginFoods = v);
        Use(Hide("7. Trust", "Munin foods", Trust.MuninFoods,
            "What Munin eats and the trust it gives. The same trust-level limits apply: food from up to one " +
            "land past the last boss beaten (level 1 = Eikthyr), and from level 3 no class 1 (Meadows) " +
            "food. Other food is refused without consuming the item."),
            v => Trust.MuninFoods = v);
        // Strength at the first and the last trust level; the levels between are spread between
        // these two.
        HFloat("7. Trust", "Strength at level 1", 100f, "A raven's most strength at the first level of trust.",
            v => Trust.MinStrength = v);
        HFloat("7. Trust", "Strength at the top level", 300f,
            "And at the last; the levels between share the difference equally.", v => Trust.MaxStrength = v);
        // At least 1 point per level. Example: 100 means 100 points from level 1 to 2.
        HFloat("7. Trust", "Points per level", 100f,
            "Trust from level 1 to 2; every next level takes this much more.", v => Trust.PerLevelPoints = Mathf.Max(1f, v));
        // A share of a deed's strength, given as a fraction, not a percent. Example: 0.5 gives
        // half to the raven of that side.
        HFloat("7. Trust", "Deeds: own side share", 0.5f,
            "Of what a deed gives in strength, this share comes as trust to the raven of that side " +
            "(Hugin: peace, Munin: fight).", v => Trust.DeedOwnShare = v);
        HFloat("7. Trust", "Deeds: other side share", 0.35f,
            "And this share to the other worn raven: both learn from both lives.", v => Trust.DeedOtherShare = v);
        HFloat("7. Trust", "Deeds: daily limit", 40f,
            "Most trust a raven gets from deeds in one game day.", v => Trust.DeedDailyCap = v);
        HFloat("7. Trust", "Trust per thought", 1f,
            "Trust the raven gets each time you ask its thought (a talk together). " +
            "Counts toward the daily limit of deeds.", v => Trust.TalkTrust = v);
        HFloat("7. Trust", "Trust from thoughts: daily limit", 10f,
            "Most trust a raven gets from thoughts in one game day.", v => Trust.TalkDailyCap = v);
        HFloat("7. Trust", "Trust per order", 1f,
            "Trust the raven gets for each order it flies (play together). " +
            "Counts toward the daily limit of deeds.", v => Trust.OrderTrust = v);
        HFloat("7. Trust", "Trust from orders: daily limit", 8f,
            "Most trust a raven gets from orders in one game day.", v => Trust.OrderDailyCap = v);
        HFloat("7. Trust", "Lost on death", 20f,
            "Points both worn ravens lose when you die.", v => Trust.DeathLoss = v);
        // Floored at 0.
        HFloat("7. Trust", "Lost on death at levels 1 and 2", 10f,
            "Points a worn raven of trust level 1 or 2 loses when you die (new players die most).",
            v => Trust.DeathLossEarly = Mathf.Max(0f, v));
        // The percent is clamped to 0..100, then turned into a share.
        HFloat("7. Trust", "Death loss back percent", 50f,
            "Share of the points a death took that comes back when you take your raven from your grave in time.",
            v => Trust.GraveBackShare = Mathf.Clamp(v, 0f, 100f) / 100f);
        HFloat("7. Trust", "Death loss back minutes", 10f,
            "How long after the death the raven still gives that share back.",
            v => Trust.GraveBackMinutes = Mathf.Max(0f, v));
        // The percent is divided by 100; an entry still at the former 5 moves to 30.
        HFloat("7. Trust", "Lost when taken off percent", 30f, 5f,
            "Share of the current level's bar lost when you take the raven off the shoulder.",
            v => Trust.TakeOffLoss = v / 100f);
        // An entry still at the former 5 moves to 10.
        HFloat("7. Trust", "Lost per hungry day", 10f, 5f,
            "Trust a worn raven loses per game day spent starving (satiety 0).",
            v => Trust.HungryLossPerDay = v);
        HFloat("7. Trust", "Starving strike damage cut percent", 50f,
            "At satiety 0 the raven droops on the shoulder and its strike (Eye Peck / Talons) " +
            "does this much less damage.", v => Trust.StarveStrikePct = Mathf.Clamp(v, 0f, 100f));
        HFloat("7. Trust", "Trust from food: daily limit", 24f,
            "Most trust a raven gets from food in one game day.", v => Trust.FoodDailyCap = Mathf.Max(0f, v));
        // An entry still at the former 30 moves to 25.
        HFloat("7. Trust", "Satiety lost per game day", 25f, 30f,
            "Satiety (0–100) a raven loses by itself in one game day.", v => Satiety.PerDay = Mathf.Max(0f, v));
        // A percent of the gift's cost as a share; an entry still at the former 30 moves to 25.
        // Example: 25 gives 0.25.
        HFloat("7. Trust", "Satiety per gift percent", 25f, 30f,
            "Every gift used takes this share of its strength cost off the raven's satiety.",
            v => Satiety.GiftShare = Mathf.Max(0f, v) / 100f);
        HFloat("7. Trust", "Order strength cost", 1f,
            "Strength an order costs (beside, circling, a trick, the chase).",
            v => Orders.Cost = Mathf.Max(0f, v));
        HFloat("7. Trust", "Order scouting strength cost", 10f,
            "Strength the scouting order costs.",
            v => Orders.ScoutCost = Mathf.Max(0f, v));
        // An entry still at the former 3 moves to 2.5; the trick and the chase below carry their
        // own former defaults.
        HFloat("7. Trust", "Order satiety: beside or circling", 2.5f, 3f,
            "Satiety the order to fly beside you or circle over you takes (it lasts 5 minutes).",
            v => Orders.HungerStay = Mathf.Max(0f, v));
        HFloat("7. Trust", "Order satiety: a trick", 1.25f, 1.5f,
            "Satiety one trick takes.",
            v => Orders.HungerTrick = Mathf.Max(0f, v));
        HFloat("7. Trust", "Order satiety: the chase", 5f, 6f,
            "Satiety the chase takes from each raven.",
            v => Orders.HungerChase = Mathf.Max(0f, v));
        // Both cost multipliers are at least 1.
        HFloat("7. Trust", "Hungry gift cost multiplier", 1.5f,
            "Gifts cost this many times more strength when the raven is hungry " +
            "(satiety 15 or less).", v => Satiety.HungryCostMul = Mathf.Max(1f, v));
        HFloat("7. Trust", "Starving gift cost multiplier", 2f,
            "And at satiety 0.", v => Satiety.StarveCostMul = Mathf.Max(1f, v));
        HFloat("7. Trust", "Fed strength gain multiplier", 1.25f,
            "Strength comes this many times faster while the raven is fed " +
            "(satiety 41–80). When hungry (15 or less) none comes.",
            v => Satiety.FedGainMul = Mathf.Max(0f, v));
        HFloat("7. Trust", "Stuffed strike damage cut percent", 25f,
            "Above satiety 80 the raven is stuffed: it does not fly about on its own " +
            "and strikes this much weaker.", v => Satiety.StuffedStrikePct = Mathf.Clamp(v, 0f, 100f));
        HFloat("7. Trust", "Favourite food fill multiplier", 1.5f,
            "Each raven has its own hidden favourite food: it fills this many times more.",
            v => Satiety.FavFillMul = Mathf.Max(1f, v));
        // One value sets two multipliers: FavFedMul copies FavTrustMul after its floor of 1.
        HFloat("7. Trust", "Favourite food trust multiplier", 2f,
            "And gives this many times more trust (and the fed strike bonus lasts as many times longer).",
            v => { Satiety.FavTrustMul = Mathf.Max(1f, v); Satiety.FavFedMul = Satiety.FavTrustMul; });
        HFloat("7. Trust", "Hungry steal minutes", 5f,
            "A hungry raven (satiety 15 or less) helps itself from your bag this often.",
            v => Satiety.StealMinutes = Mathf.Max(1f, v));
        HFloat("7. Trust", "Hungry coin steal chance percent", 25f,
            "Chance that, when it steals, it also takes coins.",
            v => Satiety.CoinChance = Mathf.Clamp(v, 0f, 100f));
        // Rounded to whole coins and floored at 0.
        HFloat("7. Trust", "Hungry coin steal amount", 100f,
            "Coins taken at once (all of them, if you have fewer).",
            v => Satiety.CoinTake = Mathf.Max(0, Mathf.RoundToInt(v)));
        HFloat("7. Trust", "Munin corpse peck chance percent", 50f,
            "A hungry Munin (satiety 40 or less) may peck at what you kill (at most once a minute).",
            v => Satiety.CorpseChance = Mathf.Clamp(v, 0f, 100f));
        HFloat("7. Trust", "Munin corpse peck satiety", 8f,
            "Satiety a peck at a kill gives Munin.", v => Satiety.CorpseFill = Mathf.Max(0f, v));
        HFloat("7. Trust", "Starving peck minutes", 30f,
            "A starving raven pecks you this often (never when your health is this low or lower).",
            v => Trust.StarvePeckMinutes = Mathf.Max(1f, v));
        HFloat("7. Trust", "Starving peck damage", 10f,
            "Health a starving raven's peck takes.", v => Trust.StarvePeckDamage = Mathf.Max(0f, v));
        HFloat("7. Trust", "Shy raven check minutes", 10f,
            "At trust levels 1 and 2 the raven may fly off: this often it decides.",
            v => Trust.WanderCheckMinutes = Mathf.Max(1f, v));
        // Index 0 is trust level 1 and index 1 is level 2; the away minutes below use the same
        // indexes.
        HFloat("7. Trust", "Shy raven chance percent at level 1", 45f,
            "Chance a level 1 raven flies off at each check.",
            v => Trust.WanderChance[0] = Mathf.Clamp01(v / 100f));
        HFloat("7. Trust", "Shy raven chance percent at level 2", 15f,
            "Chance a level 2 raven flies off at each check (0: it stays).",
            v => Trust.WanderChance[1] = Mathf.Clamp01(v / 100f));
        HFloat("7. Trust", "Shy raven away minutes min", 3f,
            "Shortest time a level 1 raven stays away.", v => Trust.WanderMinMinutes[0] = v);
        HFloat("7. Trust", "Shy raven away minutes max", 6f,
            "Longest time a level 1 raven stays away.", v => Trust.WanderMaxMinutes[0] = v);
        HFloat("7. Trust", "Shy raven away minutes min at level 2", 2f,
            "Shortest time a level 2 raven stays away.", v => Trust.WanderMinMinutes[1] = v);
        HFloat("7. Trust", "Shy raven away minutes max at level 2", 4f,
            "Longest time a level 2 raven stays away.", v => Trust.WanderMaxMinutes[1] = v);
        HFloat("7. Trust", "Waking away seconds", 60f,
            "After the waking ritual the raven flies to Odin for this long.",
            v => Trust.WakeAwaySeconds = v);
        HFloat("7. Trust", "Ritual away minutes", 5f,
            "After every later ritual the raven flies to Odin for this long and comes back grown.",
            v => Trust.RitualAwaySeconds = v * 60f);
        // Every apply, at start and on each change, also calls Shoulder.Redraw; an entry still at
        // the former 70 moves to 56. Example: 56 gives 0.56.
        HFloat("7. Trust", "Raven size at level 1 percent", 56f, 70f,
            "How big a raven of trust level 1 (or asleep) sits on the shoulder, against the top level; " +
            "it grows by the same step at every level.",
            v => { Shoulder.SmallestShare = Mathf.Clamp(v, 10f, 100f) / 100f; Shoulder.Redraw(); });
        // An entry still at the former 5 moves to 1.
        HFloat("7. Trust", "Stranger peck minutes", 1f, 5f,
            "A raven worn by someone other than whoever woke it pecks them this often.",
            v => Trust.PeckMinutes = v);
        HFloat("7. Trust", "Stranger peck damage", 10f,
            "How much health a peck takes (never when the wearer has this much or less).",
            v => Trust.PeckDamage = v);
        // Bound in the main config and read once at start.
        Guide.Enabled = Config.Bind("7. Trust", "Guide raven", true,
            "A red raven, the Guide, comes to explain each part of the ravens when it becomes yours " +
            "(the nest and Odin's trial, waking, gifts, food, orders, gear, runes...). " +
            "Each topic once per character, once talked to (E).").Value;
        // Read once from tuning.cfg, at least one minute, stored in seconds. Example: 12 gives 720
        // s.
        Guide.RetrySeconds = Mathf.Max(1f, Hide("7. Trust", "Guide repeat minutes", 12f,
            "If you do not talk to the Guide, he comes again after this many minutes.").Value) * 60f;
        HFloat("7. Trust", "Ritual range", 25f,
            "Meters from the Sacrificial stones (where the boss trophies are left) the ritual works.",
            v => Trust.RitualRange = v);
    }

    /// <summary>
    /// Always updates the live values. The config is written only once BindRavenItem has created
    /// the entries.
    /// </summary>
    internal void SaveTilt(float hugin, float munin)
    {
        // Live values are set first, so a call made before BindRavenItem still changes the ravens.
        Shoulder.HuginTilt = hugin;
        Shoulder.MuninTilt = munin;
        // Null until BindRavenItem has run; _muninTilt is bound right after _huginTilt, so one
        // check covers both.
        if (_huginTilt == null)
            return;
        _huginTilt.Value = hugin;
        _muninTilt.Value = munin;
    }

    /// <summary>
    /// Same as SaveTilt: the values are live at once and saved only when the entries exist.
    /// </summary>
    internal void SaveShoulder(float scale, Vector3 off, Vector3 rot)
    {
        Shoulder.Scale = scale;
        Shoulder.Offset = off;
        Shoulder.Rotation = rot;
        // Only the scale is checked, because the offset and rotation arrays are created in the
        // same BindRavenItem run right after it.
        if (_shoulderScale == null)
            return;
        _shoulderScale.Value = scale;
        _shoulderOff[0].Value = off.x;
        _shoulderOff[1].Value = off.y;
        _shoulderOff[2].Value = off.z;
        _shoulderRot[0].Value = rot.x;
        _shoulderRot[1].Value = rot.y;
        _shoulderRot[2].Value = rot.z;
    }

    /// <summary>
    /// Overload taking a plain description string.
    /// </summary>
    internal ConfigEntry<T> Hide<T>(string sec, string key, T def, string desc) =>
        Hide(sec, key, def, new ConfigDescription(desc));

    /// <summary>
    /// The first call creates tuning.cfg and reads the main config's orphaned entries. An entry
    /// moved to tuning.cfg takes its old value from there, and the orphan is removed so the main
    /// file stops keeping it.
    /// </summary>
    internal ConfigEntry<T> Hide<T>(string sec, string key, T def, ConfigDescription desc)
    {
        // tuning.cfg and the orphan list are set up once, on the first Hide call, and every later
        // call reuses them.
        if (_tuning == null)
        {
            // The same folder as the phrase files.
            string dir = Path.Combine(Paths.ConfigPath, Name);
            // A failure to create the directory is ignored. The ConfigFile constructor is then the
            // step that reports a real problem.
            try { Directory.CreateDirectory(dir); } catch (Exception) { }
            // The second argument asks BepInEx to save the file as soon as it is created.
            _tuning = new ConfigFile(Path.Combine(dir, "tuning.cfg"), true);
            try
            {
                // OrphanedEntries is not public, so it is read by reflection. When this fails,
                // _mainOrphans stays null and Hide only binds, with no carry-over.
                _mainOrphans = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")
                    .GetValue(Config) as Dictionary<ConfigDefinition, string>;
            }
            catch (Exception e) { Logger.LogWarning("Could not read the old settings for tuning.cfg: " + e.Message); }
        }
        // Bound in tuning.cfg first; an orphan with the same section and key then overwrites the
        // value read from tuning.cfg.
        var entry = _tuning.Bind(sec, key, def, desc);
        var definition = new ConfigDefinition(sec, key);
        if (_mainOrphans != null && _mainOrphans.TryGetValue(definition, out string raw))
        {
            // An old value that no longer parses is dropped, and the entry keeps its default.
            try { entry.SetSerializedValue(raw); } catch (Exception) { }
            // Removing it from the live dictionary keeps the next Config.Save from writing the key
            // back into the main file.
            _mainOrphans.Remove(definition);
            _orphansMoved = true;
        }
        return entry;
    }

    /// <summary>
    /// Saves both files once, after all binds, but only when something was moved. The main file
    /// then loses the moved keys and tuning.cfg gains them.
    /// </summary>
    void SaveMovedSettings()
    {
        if (!_orphansMoved)
            return;
        // The flag is cleared first, so a second call saves nothing more.
        _orphansMoved = false;
        try
        {
            // The main file is saved before tuning.cfg; an exception in the first save skips the
            // second and is logged as a warning.
            Config.Save();
            if (_tuning != null)
                _tuning.Save();
        }
        catch (Exception e) { Logger.LogWarning("Could not save the moved settings: " + e.Message); }
    }

    /// <summary>
    /// The value in force comes from ServerConfig.Get, so a server may override the local setting.
    /// The setter is applied now, on a local change, and again whenever ServerConfig delivers
    /// values.
    /// </summary>
    void Use<T>(ConfigEntry<T> e, Action<T> set)
    {
        // ServerConfig.Get is asked on each run of apply, so the setter gets whatever it returns
        // at that moment.
        Action apply = () => set(ServerConfig.Get(e));
        // Applied at once, so the static setting holds the right value before anything reads it.
        apply();
        e.SettingChanged += (_, _) => apply();
        // ServerConfig keeps the apply action with the entry and runs it when server values
        // arrive.
        ServerConfig.Add(e, apply);
    }

    /// <summary>
    /// oldDef is a former default. An entry still holding exactly that value is moved to the new
    /// default, while a value changed by the player stays as it is.
    /// </summary>
    void HFloat(string sec, string key, float def, float oldDef, string desc, Action<float> set)
    {
        // Bound in tuning.cfg through Hide, which may already have copied an orphaned value over
        // from the main file.
        var e = Hide(sec, key, def, desc);
        // Approximately avoids float noise from the text round trip. A player who set exactly the
        // old default by hand is moved as well.
        if (Mathf.Approximately(e.Value, oldDef)) e.Value = def;
        // Use comes after the change of default, so the setter never gets the old default.
        Use(e, set);
    }

    /// <summary>
    /// Overload without a former default: bound in tuning.cfg and applied through Use.
    /// </summary>
    void HFloat(string sec, string key, float def, string desc, Action<float> set) => Use(Hide(sec, key, def, desc), set);

    /// <summary>
    /// Same as HFloat, but in the main config file instead of tuning.cfg.
    /// </summary>
    void Float(string sec, string key, float def, float oldDef, string desc, Action<float> set)
    {
        // The same steps as HFloat, but Config.Bind keeps the entry in the main file, so there is
        // no orphan carry-over.
        var e = Config.Bind(sec, key, def, desc);
        if (Mathf.Approximately(e.Value, oldDef)) e.Value = def;
        Use(e, set);
    }

    /// <summary>
    /// Main-file overload without a former default.
    /// </summary>
    void Float(string sec, string key, float def, string desc, Action<float> set) => Use(Config.Bind(sec, key, def, desc), set);
    /// <summary>
    /// One list per raven (0 Hugin, 1 Munin) with the tags of its last three thoughts, passed to
    /// Composer so topics are not repeated.
    /// </summary>
    readonly List<string>[] _thoughtTopics = { new(), new() };

    /// <summary>
    /// Composes a thought for the given raven. Index 0 is Hugin's topic list and 1 Munin's; the
    /// look-back is the reactive window with a one-minute floor.
    /// </summary>
    internal string ComposeThought(Player p, bool munin)
    {
        var recent = _thoughtTopics[munin ? 1 : 0];
        try
        {
            // The recent list is passed in, so Composer can avoid those tags.
            var r = Composer.ComposeThought(PhraseDir, p, munin, recent, Mathf.Max(1f, _reactiveLookBack.Value) * 60f);
            if (r != null)
            {
                // Only a successful compose adds its tag, and the list is trimmed from the front
                // to the newest three. Example: tags a, b, c followed by d leave b, c, d.
                recent.Add(r.Tag);
                while (recent.Count > 3) recent.RemoveAt(0);
                return r.Title;
            }
        }
        catch (Exception e) { Logger.LogWarning($"{RavenName(munin)}'s thought failed: {e.Message}"); }
        // Fallback used when composing fails or returns nothing: player name plus a stock phrase,
        // so a thought always has a line.
        return p.GetPlayerName() + ", " + Phrases.Pick(PhraseDir, munin, true);
    }

    /// <summary>
    /// Returns null after a warning when composing throws, so a caller has to handle null.
    /// </summary>
    internal string ComposeMemory(Player p, bool munin)
    {
        try { return Composer.ComposeMemory(PhraseDir, p, munin); }
        catch (Exception e) { Logger.LogWarning($"{RavenName(munin)}'s memory failed: {e.Message}"); return null; }
    }

    /// <summary>
    /// The planned-visit Munin percent, read live from its entry.
    /// </summary>
    internal int MuninChance => _muninChance.Value;

    /// <summary>
    /// Like ComposeMemory: null on failure, with the tag named in the warning.
    /// </summary>
    internal string ComposeTagged(Player p, bool munin, string tag)
    {
        try { return Composer.ComposeTag(PhraseDir, p, munin, tag); }
        catch (Exception e) { Logger.LogWarning($"Raven line [{tag}] failed: {e.Message}"); return null; }
    }

    /// <summary>
    /// Removes the keys of an older section name from the orphans and saves only if something was
    /// removed, so the file is not rewritten at every start.
    /// </summary>
    private void DropOldSharedKeys()
    {
        try
        {
            // The orphan dictionary is read by reflection as in Hide; when it is not the expected
            // type, the method stops without saving.
            if (AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")
                .GetValue(Config) is not Dictionary<ConfigDefinition, string> orphans)
                return;
            // Both removes run; |= keeps changed true when only one of them found its key.
            bool changed = orphans.Remove(new ConfigDefinition("4. Experimental", "Shared ravens"));
            changed |= orphans.Remove(new ConfigDefinition("4. Experimental", "Shared ravens map pin"));
            if (changed)
                Config.Save();
        }
        catch (Exception e) { Logger.LogWarning("Could not drop the old shared ravens setting: " + e.Message); }
    }

    /// <summary>
    /// Copies the old config file only when the new one does not exist, and moves the old phrase
    /// folder only when the new one is absent, so existing settings are never overwritten. This
    /// must run before any Bind reads the config.
    /// </summary>
    void Migrate()
    {
        try
        {
            // The plugin's older config file name. It is copied, not moved, so the old file stays
            // where it was.
            string oldFile = Path.Combine(Paths.ConfigPath, "valsarel.weldavex.cfg");
            if (File.Exists(oldFile) && !File.Exists(Config.ConfigFilePath))
            {
                File.Copy(oldFile, Config.ConfigFilePath);
                // Reload makes Config read the copied file, so the binds that follow get its
                // values.
                Config.Reload();
            }
            string oldDir = Path.Combine(Paths.ConfigPath, "WeldaVex");
            string newDir = Path.Combine(Paths.ConfigPath, Name);
            // Directory.Move is skipped when the new folder exists, so an existing folder is never
            // merged or replaced.
            if (Directory.Exists(oldDir) && !Directory.Exists(newDir))
                Directory.Move(oldDir, newDir);
        }
        catch (Exception e) { Logger.LogWarning("Could not move the old WeldaVex settings: " + e.Message); }
    }

    /// <summary>
    /// The diary keeps events for the longer of the two look-back windows plus one minute. Example:
    /// 10 and 20 minutes give 1260 s.
    /// </summary>
    private void UpdateKeep()
    {
        // Diary.WindowSeconds is already in seconds; the reactive look-back is converted here with
        // its one-minute floor, and 60 s are added to the larger of the two.
        Diary.KeepSeconds = Mathf.Max(Diary.WindowSeconds,
            Mathf.Max(1f, _reactiveLookBack.Value) * 60f) + 60f;
    }

    /// <summary>
    /// Clears everything tied to a world session, so a raven pending or a server's values do not
    /// carry into the next world.
    /// </summary>
    internal void ResetSession()
    {
        // RemoveOurTexts goes first and drops the mod's texts and pending state; then the quip
        // fields, each subsystem's session state and the admin window's choice are cleared.
        RemoveOurTexts();
        _quipEndsAt = 0f;
        _quipRaven = null;
        RavenSkills.Reset();
        Diary.Reset();
        Mute.ResetClient();
        ServerConfig.ResetClient();
        Shared.Reset();
        Group.ResetClient();
        _windowOpen = false;
        _status = "";
        _targetUid = 0;
        _targetName = "";
    }

    internal void Log(string message) => Logger.LogInfo(message);

    internal void LogError(string message) => Logger.LogError(message);

    /// <summary>
    /// Admin if the game says so, or if the server reported this client as admin.
    /// </summary>
    internal static bool IsLocalAdmin()
    {
        // Without ZNet there is no session, so nobody counts as admin.
        if (ZNet.instance == null)
            return false;
        return ZNet.instance.LocalPlayerIsAdminOrHost() || Mute.AdminByServer;
    }

    internal string AdminQuick(bool munin)
    {
        // Goes straight to Quip with no group check, gate or minimum gap; with a null line and
        // tag, Composer picks both.
        Quip(munin, Mathf.Max(1f, _reactiveLookBack.Value) * 60f, null, null);
        return Lang.F("{0} (швидкий) летить до тебе.", munin ? Lang.T("Мунін") : Lang.T("Хугін"));
    }

    /// <summary>
    /// Busy while a visit waits or a quip is on screen.
    /// </summary>
    internal bool RavenBusy => _pendingKey != null || _quipEndsAt > 0f;
    /// <summary>
    /// True while the pending key is the Guide's key, as Guide.IsGuide judges it.
    /// </summary>
    internal bool GuideOnWay => _pendingKey != null && Guide.IsGuide(_pendingKey);

    internal string AdminVisit(bool munin)
    {
        // Empty title and text let Visit compose or pick them; _pendingScheduled stays false, so a
        // timeout leaves the schedule alone.
        Visit(munin, "", "");
        return Lang.F("{0} (звичайний) летить до тебе.", munin ? Lang.T("Мунін") : Lang.T("Хугін"));
    }

    internal string AdminDiary()
    {
        Player p = Player.m_localPlayer;
        // A preview only: ComposeQuip is called directly, not through Quip, so nothing is sent and
        // the diary events are not cleared.
        var m = Composer.ComposeQuip(PhraseDir, p, false, null, null,
            Mathf.Max(1f, _reactiveLookBack.Value) * 60f);
        // Counts of events in the reactive look-back window, shown in one translated line with the
        // preview's tag and title.
        var s = Diary.Summarize(Mathf.Max(1f, _reactiveLookBack.Value) * 60f);
        return Lang.F("Щоденник: {0} замірів, смертей {1}, вбивств {2}, будівництва {3}, афк {4}.\nХугін сказав би: {5}",
            s.Ticks, s.N(Ev.Death), s.N(Ev.Kill), s.N(Ev.Build), s.N(Ev.Afk),
            m != null ? "[" + m.Tag + "] " + m.Title : Lang.T("нічого"));
    }

    /// <summary>
    /// Called when the game spawns the raven for our pending text. The Tick timeout uses it to tell
    /// "planned but never appeared" from "appeared but ignored".
    /// </summary>
    internal static void MarkSpawned()
    {
        // A spawn with no text pending sets nothing.
        if (Instance != null && Instance._pendingKey != null)
            Instance._pendingSpawned = true;
    }

    internal static void RegisterRpcs()
    {
        // Without a routed RPC instance the method returns without registering anything.
        if (ZRoutedRpc.instance == null)
            return;
        // This class's four handlers: admin requests to the server, visits to the target client,
        // replies to the admin and kill credit to the killer.
        ZRoutedRpc.instance.Register<ZPackage>(RpcRequest, OnRequest);
        ZRoutedRpc.instance.Register<ZPackage>(RpcVisit, OnVisit);
        ZRoutedRpc.instance.Register<ZPackage>(RpcReply, OnReply);
        ZRoutedRpc.instance.Register<ZPackage>(RpcKill, OnKill);
        // Every other system registers its RPCs here as well, in this order.
        Mute.Register();
        ServerConfig.Register();
        Shared.Register();
        Group.Register();
        Commands.Register();
        RavenSkills.Register();
        Perches.RegisterRpcs();
        FateRite.Register();
        Home.RegisterRpcs();
        Locs.RegisterRpcs();
        StoryQuests.RegisterRpcs();
        StoryWatch.RegisterRpcs();
        StoryScenes.RegisterRpcs();
        StoryAir.RegisterRpcs();
        StoryAudio.RegisterRpcs();
        StoryHush.RegisterRpcs();
    }

    /// <summary>
    /// RPC names carry KeyPrefix as well.
    /// </summary>
    const string RpcRequest = KeyPrefix + "Request";
    const string RpcVisit = KeyPrefix + "Visit";
    const string RpcReply = KeyPrefix + "Reply";
    const string RpcKill = KeyPrefix + "Kill";
    /// <summary>
    /// Key in the player's custom data for the last remark tag; Visit, Quip and FromShoulder pass
    /// it to Composer or store the new one.
    /// </summary>
    const string LastTagKey = "WeldaVex.lastTag";
    /// <summary>
    /// How long a quick raven has to land before Tick drops it: 180 s.
    /// </summary>
    const float QuipLandSeconds = 180f;

    static void OnRequest(long sender, ZPackage pkg)
    {
        // Only the server handles requests; a client that receives one ignores it.
        if (ZNet.instance == null || !ZNet.instance.IsServer())
            return;
        // Read in the order DrawWindow writes: target uid, raven, title, text, then the optional
        // quick flag.
        long target = pkg.ReadLong();
        bool munin = pkg.ReadBool();
        string title = pkg.ReadString();
        string text = pkg.ReadString();
        // A missing trailing bool reads as false, so older senders without the quick flag still
        // work.
        bool quick = pkg.GetPos() < pkg.Size() && pkg.ReadBool();
        Instance.Logger.LogInfo($"Raven request from {sender} to {target}" + (quick ? " (quick)" : ""));
        // Only the server decides on admin rights, by checking the sender against the admin list.
        // Clients cannot send ravens to each other directly.
        if (!IsAdminSender(sender))
        {
            Reply(sender, Lang.T("Сервер відмовив: тебе немає в adminlist.txt."));
            return;
        }
        // A player who opted out is refused on the server, whatever the admin window showed.
        if (Mute.IsMutedUid(target))
        {
            Reply(sender, Lang.T("Цьому гравцю ворони вимкнені (галочка «без воронів»)."));
            return;
        }
        // A new package for the target, without the target uid.
        var pkg2 = new ZPackage();
        pkg2.Write(munin);
        pkg2.Write(title ?? "");
        pkg2.Write(text ?? "");
        pkg2.Write(quick);
        // The request is forwarded to the target client, with empty strings in place of nulls so
        // the package layout stays fixed.
        ZRoutedRpc.instance.InvokeRoutedRPC(target, RpcVisit, pkg2);
        // The admin gets a confirmation naming the raven, with the quick marker added for a quick
        // one.
        Reply(sender, Lang.F("{0} вирушив.", (munin ? Lang.T("Мунін") : Lang.T("Хугін")) + (quick ? Lang.T(" (швидкий)") : "")));
    }

    internal static bool IsAdminSender(long sender)
    {
        // The server's own session (a host playing) is always treated as admin.
        if (sender == ZDOMan.GetSessionID())
            return true;
        // For any other sender, the peer's host name is checked against the game's admin list; a
        // peer not found, or one without a socket, is refused.
        var peer = ZNet.instance.GetPeer(sender);
        return peer != null && peer.m_socket != null && ZNet.instance.IsAdmin(peer.m_socket.GetHostName());
    }

    internal static void ReplyTo(long to, string message) => Reply(to, message);

    /// <summary>
    /// On the server this is its own session id. On a client it is the server peer's uid, or 0
    /// while no server is connected.
    /// </summary>
    internal static long ServerPeerId()
    {
        // 0 when there is no network at all.
        if (ZNet.instance == null)
            return 0;
        if (ZNet.instance.IsServer())
            return ZDOMan.GetSessionID();
        ZNetPeer server = ZNet.instance.GetServerPeer();
        return server != null ? server.m_uid : 0L;
    }

    /// <summary>
    /// A reply goes to one peer through the routed RPC; OnReply on that side stores the text as the
    /// admin window's status line.
    /// </summary>
    static void Reply(long to, string message)
    {
        var pkg = new ZPackage();
        pkg.Write(message);
        ZRoutedRpc.instance.InvokeRoutedRPC(to, RpcReply, pkg);
    }

    static void OnVisit(long sender, ZPackage pkg)
    {
        // Nothing to do without a local player or the plugin instance.
        if (Player.m_localPlayer == null || Instance == null)
            return;
        // A visit is accepted only from the server peer, or from ourselves on a host. Any other
        // routed sender is ignored.
        if (sender != ServerPeerId() && sender != ZDOMan.GetSessionID())
        {
            Instance.Logger.LogWarning("Raven visit ignored: not from the server (" + sender + ")");
            return;
        }
        // A player who turned ravens off for themself drops the visit without a word.
        if (Mute.SelfMuted)
            return;
        // The same layout as pkg2 in OnRequest.
        bool munin = pkg.ReadBool();
        string title = pkg.ReadString();
        string text = pkg.ReadString();
        bool quick = pkg.GetPos() < pkg.Size() && pkg.ReadBool();
        Instance.Logger.LogInfo("Raven visit from server: " + (munin ? "Munin" : "Hugin") + (quick ? " (quick)" : ""));
        // A quick visit uses the admin's title as its line, and an empty title makes Quip compose
        // one. A normal visit goes through Visit, which leaves it marked as not scheduled.
        if (quick)
            Instance.Quip(munin, Mathf.Max(1f, Instance._reactiveLookBack.Value) * 60f, title, null);
        else
            Instance.Visit(munin, title, text);
    }

    /// <summary>
    /// Sent to the client of the killer. A zero uid means there is no player to credit, so nothing
    /// is sent. The write order must match OnKill's reads.
    /// </summary>
    internal static void SendKill(long killerUid, string token, int boss, int stars, string prefab, bool tamed, bool raven, bool own, ZDOID id)
    {
        if (ZRoutedRpc.instance == null || killerUid == 0)
            return;
        var pkg = new ZPackage();
        pkg.Write(token ?? "");
        pkg.Write(boss);
        pkg.Write(stars);
        pkg.Write(prefab ?? "");
        pkg.Write(tamed);
        pkg.Write(raven);
        pkg.Write(own);
        // The ZDOID goes last; OnKill reads it only while bytes remain.
        pkg.Write(id);
        ZRoutedRpc.instance.InvokeRoutedRPC(killerUid, RpcKill, pkg);
    }

    static void OnKill(long sender, ZPackage pkg)
    {
        // Kill credit applies only to the local player, so an instance with no player ignores it.
        if (Player.m_localPlayer == null)
            return;
        string token = pkg.ReadString();
        int boss = pkg.ReadInt();
        // Each field after the first two is read only while bytes remain, so shorter packages from
        // older senders fall back to defaults. When own is missing, it is the opposite of raven.
        int stars = pkg.GetPos() < pkg.Size() ? pkg.ReadInt() : 0;
        string prefab = pkg.GetPos() < pkg.Size() ? pkg.ReadString() : "";
        bool tamed = pkg.GetPos() < pkg.Size() && pkg.ReadBool();
        bool raven = pkg.GetPos() < pkg.Size() && pkg.ReadBool();
        bool own = pkg.GetPos() < pkg.Size() ? pkg.ReadBool() : !raven;
        ZDOID id = pkg.GetPos() < pkg.Size() ? pkg.ReadZDOID() : ZDOID.None;
        // The first argument is passed as null.
        KillCredit.Mine(null, token, boss, stars, prefab, tamed, raven, own, id);
    }

    static void OnReply(long sender, ZPackage pkg)
    {
        if (Instance == null)
            return;
        // The latest reply replaces the status shown in the admin window.
        Instance._status = pkg.ReadString();
    }

    /// <summary>
    /// These ticks run every frame and before the local-player checks, because several of them are
    /// server ticks that also run on a dedicated server with no player.
    /// </summary>
    void Update()
    {
        // The server-side ticks come first and run whether or not a local player exists.
        ServerConfig.Update();
        RavenTree.ServerTick();
        NpcCensus.Tick();
        NpcHeart.ServerTick();
        NpcRescue.ServerTick();
        NpcStray.ServerTick();
        LocModules.ServerTick();
        LocModules.Tick();
        NpcMap.Tick();
        StoryModules.ServerTick();
        RavenMsg.Tick();
        // The admin key works only in a world with a local player. The close branch comes first
        // and needs no rights check; only opening is limited to admins and hosts.
        if (_adminKey.Value.IsDown() && Player.m_localPlayer != null && ZNet.instance != null)
        {
            if (_windowOpen)
                _windowOpen = false;
            else if (ZNet.instance.LocalPlayerIsAdminOrHost() || Mute.AdminByServer)
            {
                _windowOpen = true;
                _status = "";
                // Opening asks the server for the muted list, which DrawWindow shows beside each
                // player.
                Mute.RequestList();
            }
            else
            {
                if (MessageHud.instance != null)
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                        Lang.T("Панель воронів — лише для адміна сервера"));
            }
        }
        if (_windowOpen && Input.GetKeyDown(KeyCode.Escape))
            _windowOpen = false;
        if (Shared.Enabled)
            Shared.Update();
        // Any key or open menu counts as activity, so the diary does not log reading the inventory
        // or the map as afk.
        if (Input.anyKey || InventoryGui.IsVisible() || Minimap.IsOpen() || StoreGui.IsVisible() || Menu.IsVisible())
            Diary.MarkActive();
        // A quip ends when its time is up or its raven has been destroyed.
        if (_quipEndsAt > 0 && (Time.time >= _quipEndsAt || _quipRaven == null))
            QuipDone();
        else if (_quipEndsAt > 0 && Time.time >= _nextQuipCheck)
        {
            // Every 0.3 s rather than every frame, since KeepQuipText does screen maths and may
            // set the bubble again.
            _nextQuipCheck = Time.time + 0.3f;
            KeepQuipText();
        }
        if (RavenItem.Enabled)
        {
            // Perf timing brackets only RavenSkills.Update, and only while Perf.On is set.
            long p0 = Perf.On ? Perf.Now : 0;
            RavenSkills.Update(this);
            if (Perf.On)
                Perf.Add(p0, 0);
            Perf.Tick();
        }
        // The rest of the logic runs every 5 seconds, not every frame.
        if (Time.time < _nextTick)
            return;
        // The next tick is planned before Tick runs, so an exception does not make it run again on
        // the following frame.
        _nextTick = Time.time + 5f;
        try { Tick(); }
        catch (Exception e)
        {
            // A failing tick is logged at most once every 5 minutes, so the log is not flooded
            // every 5 seconds.
            if (Time.time - _lastTickError > 300f)
            {
                _lastTickError = Time.time;
                Logger.LogWarning("Raven tick failed: " + e);
            }
        }
    }

    private void Tick()
    {
        var p = Player.m_localPlayer;
        // Tick needs the player, the network and the environment, since it uses game time and the
        // day length.
        if (p == null || ZNet.instance == null || EnvMan.instance == null)
            return;
        // The diary is sampled before any early return, so events are recorded even while ravens
        // are muted or disabled.
        Diary.Sample(p);
        // The Mute hello is sent on the first tick that has a routed RPC instance, and not again
        // while Mute.HelloSent holds.
        if (!Mute.HelloSent && ZRoutedRpc.instance != null)
            Mute.SendHello();
        ServerConfig.Hello();
        // While a visit is pending, nearby players are told that the raven still lives, so shared
        // copies do not time out.
        if (_pendingKey != null && Shared.Enabled)
            TellRavenAlive();
        if (_pendingKey != null)
        {
            // A quick raven that has not landed yet gets QuipLandSeconds to land. Once it has
            // landed, or for a planned visit, the timeout is the configured minutes. When the time
            // runs out, all of this mod's raven texts are dropped.
            if (Time.time - _pendingSince > (IsQuip(_pendingKey) && _quipEndsAt <= 0 ? QuipLandSeconds : _unansweredMinutes.Value * 60f))
            {
                // The value is true only for a raven that was planned by the schedule and never
                // appeared. In that case the next visit is moved a quarter to half a game day
                // ahead, so it does not wait the full min–max day gap again.
                bool spawned = _pendingScheduled && !_pendingSpawned;
                // The timed-out text is removed with all its pending state, so the raven is no
                // longer held and the next raven may be planned.
                RemoveOurTexts();
                // Only a scheduled raven that never appeared moves the date; any other timeout
                // leaves the stored date alone, and for a planned visit that date was already
                // drawn when it started.
                if (spawned && EnvMan.instance != null && EnvMan.instance.m_dayLengthSec > 0)
                {
                    double now = ZNet.instance.GetTimeSeconds();
                    // Example: with a day length of 1800 s, the next visit lands between 450 and
                    // 900 game seconds from now.
                    double after = now + UnityEngine.Random.Range(0.25f, 0.5f) * EnvMan.instance.m_dayLengthSec;
                    // The time is stored with the "R" format and the invariant culture, so it
                    // parses back exactly the same on any locale.
                    p.m_customData[NextVisitKey] = after.ToString("R", CultureInfo.InvariantCulture);
                }
            }
        }
        // The order matters: the silence skill stops everything below, and a Guide visit in
        // progress ends the tick before planned or reactive ravens.
        if (RavenSkills.Silenced())
            return;
        // When Guide.Tick returns true the tick ends here, so no planned or reactive raven starts
        // in the same tick.
        if (Guide.Tick(this, p))
            return;
        // A dead or self-muted player, or visits turned off, gets no planned or reactive raven;
        // the diary sample above has still run.
        if (!_visitsEnabled.Value || p.IsDead() || Mute.SelfMuted)
            return;
        // The reactive window in seconds with a one-minute floor; Composer.Intensity,
        // ReactiveCandidate, Quip and FromShoulder all get it.
        float windowSeconds = Mathf.Max(1f, _reactiveLookBack.Value) * 60f;
        // A planned visit: the first tick draws its game time; once the game time passes it (and
        // the min gap after any raven), Hugin or Munin flies in and the next one is drawn.
        double gameNow = ZNet.instance.GetTimeSeconds();
        // A missing or unreadable date is replaced by a fresh one instead of causing a visit, so a
        // new character first waits a whole min-to-max gap.
        if (!p.m_customData.TryGetValue(NextVisitKey, out string nextVisit)
            || !double.TryParse(nextVisit, NumberStyles.Float, CultureInfo.InvariantCulture, out double visitAt))
            ScheduleNext(p, gameNow, EnvMan.instance.m_dayLengthSec);
        else if (gameNow >= visitAt && _pendingKey == null && !Group.Waiting
            && Time.time - _lastVisit >= _minGapMinutes.Value * 60f)
        {
            // Example: a Munin chance of 30 gives Munin when Random.Range(0, 100) returns 0 to 29.
            bool muninVisit = UnityEngine.Random.Range(0, 100) < _muninChance.Value;
            if (!CanSpeak(p, muninVisit))
                muninVisit = !muninVisit;
            Logger.LogInfo((muninVisit ? "Munin" : "Hugin") + " comes on the planned visit.");
            // Visit clears _pendingScheduled, so the flag is set right after it to mark this text
            // as planned.
            Visit(muninVisit, "", "");
            _pendingScheduled = true;
            // _lastVisit feeds both the minimum gap before planned visits and the busy floor in
            // ReactiveReady.
            _lastVisit = Time.time;
            // The next date is drawn now, while this visit is still pending, from the current game
            // time.
            ScheduleNext(p, gameNow, EnvMan.instance.m_dayLengthSec);
            return;
        }
        bool decided;
        // Group.Decided reports once, after the server has answered a Group.Ask. decided=false
        // means other players close by have already used up the group limit.
        if (Group.Decided(out decided))
        {
            // Any answer counts as a reactive moment and clears the rolled calm pause, so
            // ReactiveReady starts a fresh wait from here.
            _lastReactive = Time.time;
            // With _quietCooldown at -1, the next ReactiveReady call rolls a fresh calm pause.
            _quietCooldown = -1f;
            // A raven already pending (a planned visit or the Guide) takes priority. The answer is
            // spent without a reaction, and the diary events stay.
            if (decided && _pendingKey == null)
            {
                // The reactive Munin chance, separate from the planned one.
                bool muninVisit = UnityEngine.Random.Range(0, 100) < _reactiveMuninChance.Value;
                // If the rolled raven cannot speak (it is away, or it is owned but not worn), the
                // other raven is tried. If neither can, the events are cleared and the time is
                // marked, so the same events do not trigger again right away.
                if (!CanSpeak(p, muninVisit))
                {
                    if (!CanSpeak(p, !muninVisit))
                    {
                        Logger.LogInfo("No raven can say it (out, or yours but not on you): no reaction to " + _askedTag);
                        Diary.ClearEvents();
                        // Setting _lastVisit here also holds the next reactive raven back for the
                        // busy pause.
                        _lastVisit = Time.time;
                        return;
                    }
                    muninVisit = !muninVisit;
                }
                Logger.LogInfo((muninVisit ? "Munin" : "Hugin") + " reacts to: " + _askedTag);
                // A raven worn on the shoulder speaks from there instead of a copy flying in.
                if (OnShoulder(p, muninVisit))
                    FromShoulder(p, muninVisit, windowSeconds, _askedTag);
                else
                    Quip(muninVisit, windowSeconds);
                // The director records an event voice lasting QuipSeconds.
                Director.Spoke(Director.Voice.Event, QuipSeconds);
                _lastVisit = Time.time;
                return;
            }
            else
            {
                // The events are cleared on a refusal as well, so the same fight does not ask
                // again on the next tick.
                Logger.LogInfo("Hugin skips (group already visited): " + _askedTag);
                Diary.ClearEvents();
            }
        }
        // Ask the server only when nothing is pending and no group answer is outstanding.
        // Group.Ask makes Group.Waiting true, so one question is sent at a time.
        if (!Group.Waiting && _reactiveEnabled.Value && _pendingKey == null
            && ReactiveReady(windowSeconds)
            && DirectorAllows()
            && Composer.ReactiveCandidate(windowSeconds,
                _reactiveMinScore.Value, Mathf.Max(0f, _reactiveDelay.Value), out string tag))
        {
            // The tag is saved before asking, because the answer comes on a later tick.
            _askedTag = tag;
            // The player's position is sent so the server can count nearby players as one group.
            Group.Ask(p.transform.position);
        }
    }

    /// <summary>
    /// Used for short moment lines (a fall, a portal...). It returns false without any side effect
    /// whenever a raven may not speak now, so the caller can try again later.
    /// </summary>
    internal static bool MomentLine(string tag)
    {
        var plugin = Instance;
        var p = Player.m_localPlayer;
        // The same gates as Tick, plus the pending raven, the group wait and the silence skill. A
        // moment line never overrides a visit.
        if (plugin == null || p == null || p.IsDead() || Mute.SelfMuted
            || plugin._pendingKey != null || Group.Waiting || RavenSkills.Silenced())
            return false;
        if (!plugin._visitsEnabled.Value || !plugin._reactiveEnabled.Value)
            return false;
        // The reactive Munin chance, with the same fallback to the other raven as in Tick.
        bool munin = UnityEngine.Random.Range(0, 100) < plugin._reactiveMuninChance.Value;
        if (!CanSpeak(p, munin))
        {
            if (!CanSpeak(p, !munin))
                return false;
            munin = !munin;
        }
        float window = Mathf.Max(1f, plugin._reactiveLookBack.Value) * 60f;
        plugin.Logger.LogInfo($"{RavenName(munin)} says a line about the moment: {tag}");
        // The moment's tag is the preferred tag, so the composed line can be about that moment.
        if (plugin.OnShoulder(p, munin))
            plugin.FromShoulder(p, munin, window, tag);
        else
            plugin.Quip(munin, window, null, tag);
        Director.Spoke(Director.Voice.Event, plugin.QuipSeconds);
        // This is counted as a visit, so ReactiveReady's busy floor also spaces out the next
        // reactive raven.
        plugin._lastVisit = Time.time;
        return true;
    }

    /// <summary>
    /// An event line may be spoken only when the director allows the event voice now.
    /// </summary>
    static bool DirectorAllows() => Director.May(Director.Voice.Event);

    bool ReactiveReady(float window)
    {
        // The busy pause in seconds with a one-minute floor. Example: 10 gives 600 s.
        float busy = Mathf.Max(1f, _busyCooldown.Value) * 60f;
        // sinceQuick counts from _lastVisit, the last raven of any kind this class recorded;
        // sinceAny counts from the last group answer.
        float sinceQuick = Time.time - _lastVisit;
        float sinceAny = Time.time - _lastReactive;
        // A hard floor comes first: no reactive raven sooner than the busy pause after either the
        // last quick raven or the last group decision, however busy it gets.
        if (sinceQuick < busy || sinceAny < busy)
            return false;
        // A negative value means "not rolled yet". The roll is kept until a group decision resets
        // it to -1, so one calm pause holds for a whole wait instead of being rerolled every tick.
        if (_quietCooldown < 0f)
        {
            // The calm range never starts below the busy pause, and a min set above the max is
            // swapped into order. Example: cooldown 30, max 40 and busy 10 give a range of 30–40
            // minutes. Cooldown 50 with max 40 gives 40–40.
            float lo = Mathf.Max(_busyCooldown.Value,
                       Mathf.Min(_reactiveCooldown.Value, _reactiveCooldownMax.Value));
            float hi = Mathf.Max(lo, _reactiveCooldownMax.Value);
            // Random.Range on floats can return either end; the minutes become seconds. Example: a
            // roll of 35 gives 2100 s.
            _quietCooldown = UnityEngine.Random.Range(lo, hi) * 60f;
        }
        // The number of notable events in the window, as Composer counts them.
        int events = Composer.Intensity(window);
        int busyMin = Mathf.Max(2, _busyEvents.Value);
        // Both terms count the first event as nothing: one event gives t = 0, busyMin events give
        // t = 1. busyMin is at least 2, so the divisor is never zero.
        float t = events <= 1 ? 0f : Mathf.Clamp01((events - 1f) / (busyMin - 1f));
        // Picks the pause needed since the last reactive raven. With no notable event or one, the
        // random calm pause applies. With busyMin events or more, the short busy pause applies.
        // Between the two it blends linearly. Example: busy 10 min, calm 35 min, busyMin 4 and 3
        // events give t = 2/3, so the pause is 35 + (10 − 35)·2/3 ≈ 18.3 minutes.
        return sinceAny >= Mathf.Lerp(_quietCooldown, busy, t);
    }

    /// <summary>
    /// Tick and MomentLine call this for the rolled raven and then for the other one; a false
    /// result passes the line to the other raven or drops it.
    /// </summary>
    private static bool CanSpeak(Player p, bool munin)
    {
        // A raven that is worn but out never speaks.
        if (WornButOut(p, munin))
            return false;
        // After Odin's trial for a kind of raven, that raven only speaks when it is on the
        // shoulder. A free-flying copy is no longer sent.
        if (RavenItem.Enabled && Trial.HadKind(p, munin))
        {
            if (Instance == null || !Instance.OnShoulder(p, munin))
                return false;
        }
        // A raven that is not worn and had no trial may still come as a flying copy.
        return true;
    }

    private static bool WornButOut(Player p, bool munin)
    {
        if (!RavenItem.Enabled || p == null)
            return false;
        // Worn fills both raven slots; a slot is null when that raven is not worn.
        RavenItem.Worn(p, out ItemDrop.ItemData hugin, out ItemDrop.ItemData munn);
        // The out variable is named munn so it does not clash with the bool parameter munin.
        var worn = munin ? munn : hugin;
        if (worn == null)
            return false;
        // A raven away (after a ritual, or shy) or in the middle of a strike cannot talk, even
        // though it is worn.
        if (Trust.Away(worn) || Strike.Busy(p, munin))
            return true;
        // Only Hugin has the dome and the scouting flight, which take him off the shoulder.
        if (!munin && (Dome.Mine() || RavenSkills.Scouting()))
            return true;
        // Once a shoulder model exists but the raven is not sitting on it (in flight, an outing),
        // the raven counts as out. With no model yet, this check does not hold it back.
        return Shoulder.ModelOf(p, munin) != null && !Shoulder.Present(p, munin);
    }

    /// <summary>
    /// True for a worn raven that is not out. With raven items off or no player it is false, so the
    /// line then comes from a flying copy.
    /// </summary>
    bool OnShoulder(Player p, bool munin)
    {
        if (!RavenItem.Enabled || p == null)
            return false;
        RavenItem.Worn(p, out ItemDrop.ItemData hugin, out ItemDrop.ItemData munn);
        var worn = munin ? munn : hugin;
        return worn != null && !WornButOut(p, munin);
    }

    /// <summary>
    /// Events are cleared whatever happens, and a failed compose falls back to the name plus a
    /// stock phrase, so the raven always says something.
    /// </summary>
    void FromShoulder(Player p, bool munin, float window, string preferTag)
    {
        string title = null;
        try
        {
            // Composes for the shoulder, preferring the given tag, within the window.
            var r = Composer.ComposeShoulderQuip(PhraseDir, p, munin, preferTag, window);
            if (r != null)
            {
                title = r.Title;
                // The tag is stored as Quip does, so the next quick remark gets it as the previous
                // topic.
                p.m_customData[LastTagKey] = r.Tag;
            }
        }
        catch (Exception e) { Logger.LogWarning($"{RavenName(munin)} could not speak from the shoulder: {e.Message}"); }
        Diary.ClearEvents();
        if (string.IsNullOrEmpty(title))
            title = p.GetPlayerName() + ", " + Phrases.Pick(PhraseDir, munin, true);
        Logger.LogInfo($"{RavenName(munin)} speaks from the shoulder instead of flying in.");
        // The line goes to RavenSkills.SayFromShoulder; no temporary text is added, so _pendingKey
        // is left as it was.
        RavenSkills.SayFromShoulder(p, munin, title);
    }

    /// <summary>
    /// The lower bound is at least 0.1 day and the bounds are put in order. Example: min 3, max 5
    /// and a 1800 s day give the next visit 5400–9000 game seconds later.
    /// </summary>
    private void ScheduleNext(Player p, double now, double day)
    {
        float min = Mathf.Max(0.1f, Mathf.Min(_minDays.Value, _maxDays.Value));
        float max = Mathf.Max(_minDays.Value, _maxDays.Value);
        double after = now + UnityEngine.Random.Range(min, max) * day;
        p.m_customData[NextVisitKey] = after.ToString("R", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The two-argument Quip composes its own line and prefers the tag saved when the group was
    /// asked.
    /// </summary>
    private void Quip(bool munin, float lookBackSeconds)
    {
        Quip(munin, lookBackSeconds, null, _askedTag);
    }

    void Quip(bool munin, float lookBackSeconds, string line,
              string preferTag)
    {
        Player p = Player.m_localPlayer;
        if (p == null)
            return;
        if (string.IsNullOrEmpty(line))
        {
            // The last stored tag is handed to Composer as the previous one.
            p.m_customData.TryGetValue(LastTagKey, out string previousTag);
            try
            {
                var r = Composer.ComposeQuip(PhraseDir, p, munin, preferTag, previousTag, lookBackSeconds);
                if (r != null)
                {
                    line = r.Title;
                    p.m_customData[LastTagKey] = r.Tag;
                }
            }
            catch (Exception e) { Logger.LogWarning("Raven could not compose a quick remark: " + e.Message); }
            // Events are cleared even when composing fails, so the same events do not make the
            // next raven repeat itself.
            Diary.ClearEvents();
        }
        // A quip still showing is ended before the new one, so HoldsQuip and KeepQuipText do not
        // refer to the old raven.
        _quipEndsAt = 0f;
        _quipRaven = null;
        if (string.IsNullOrEmpty(line))
            line = p.GetPlayerName() + ", " + Phrases.Pick(PhraseDir, munin, true);
        // RemoveOurTexts runs before the add, so only this quip's text is in the list; it also
        // clears _pendingKey, which is set again below.
        RemoveOurTexts();
        // Example: a quick Munin gets the key QuipPrefix + munin.
        string tutKey = QuipPrefix + (munin ? "munin" : "hugin");
        // The game skips raven texts already in m_shownTutorials. Removing the key lets the same
        // key be shown again on every visit.
        if (ShownTutorialsField.GetValue(p) is HashSet<string> shown)
            shown.Remove(tutKey);
        // The text goes through the game's own temporary raven texts, so the game's raven spawns
        // and lands by itself. The mod only tracks which text is ours.
        Raven.AddTempText(tutKey, Grammar.Fix(line), "", "", munin);
        // From here, Tick, HoldsVisit, MomentLine and RavenBusy treat a raven as pending.
        _pendingKey = tutKey;
        // The RavenText object is kept as well as the key. After RemoveOurTexts and a new add
        // under the same key, IsPending still tells the old entry from the new one.
        _pendingText = FindTemp(tutKey);
        // With the game's tutorials turned off, a text flagged as a tutorial would never be shown,
        // so the flag is cleared.
        NotTutorial(_pendingText);
        // The landing timeout in Tick counts from here.
        _pendingSince = Time.time;
    }

    internal static bool IsQuip(string key) => key != null && key.StartsWith(QuipPrefix);

    /// <summary>
    /// True only for the key KeyPrefix + guide.
    /// </summary>
    internal static bool IsPrivate(string key) => key == KeyPrefix + "guide";

    internal void QuipLanded(Raven raven, Raven.RavenText text)
    {
        // Runs only once per quip. A repeated landing callback does not restart the timer or the
        // speech.
        if (_quipEndsAt > 0f)
            return;
        // The line stays up at least QuipSeconds, and longer when the text needs more reading
        // time.
        float vis = Mathf.Max(QuipSeconds, RavenSpeech.ReadSeconds(text.m_topic));
        // Example: QuipSeconds 15 and a text that ReadSeconds rates at 20 keep the line up for 20
        // s.
        _quipEndsAt = Time.time + vis;
        // The raven is kept so Update can end the quip when it is destroyed and HoldsQuip can hold
        // it until then.
        _quipRaven = raven;
        _quipLine = text.m_topic;
        // The game's own bubble is set for the same time vis, with the raven's name beside the
        // text.
        if (Chat.instance != null)
            Chat.instance.SetNpcText(raven.gameObject, Vector3.up * raven.m_textOffset, 60f, vis, RavenName(raven.m_isMunin), text.m_topic, true);
        var anim = RavenAnimator(raven);
        if (anim != null)
            anim.SetTrigger("talk");
        // The voice and the broadcast to nearby players start on landing, not when the text is
        // added.
        RavenVoice.SayBig(raven, text.m_topic, false);
        Shared.BroadcastSay(text);
    }

    /// <summary>
    /// Four forms of each raven's name, each passed through Lang.T on its own.
    /// </summary>
    internal static string RavenName(bool munin) => munin ? Lang.T("Мунін") : Lang.T("Хугін");
    internal static string RavenNameGen(bool munin) => munin ? Lang.T("Муніна") : Lang.T("Хугіна");
    internal static string RavenNameDat(bool munin) => munin ? Lang.T("Муніну") : Lang.T("Хугіну");
    internal static string RavenNameIns(bool munin) => munin ? Lang.T("Муніном") : Lang.T("Хугіном");

    /// <summary>
    /// Called every 0.3 s while a quip is showing. It puts the game's bubble back if it has gone,
    /// but only when the raven is on screen, in front of the camera and within 60 m. Off screen,
    /// nothing is set.
    /// </summary>
    void KeepQuipText()
    {
        Raven raven = _quipRaven;
        Camera cam = Utils.GetMainCamera();
        if (raven == null || cam == null || Chat.instance == null || string.IsNullOrEmpty(_quipLine))
            return;
        // If another NPC text is already on the raven, it is not overwritten.
        if (Style.HasNpcText(raven.gameObject))
            return;
        // The bubble's anchor, at the raven's text offset above it.
        Vector3 pos = raven.transform.position + Vector3.up * raven.m_textOffset;
        Vector3 screen = cam.WorldToScreenPoint(pos);
        // A z at or below 0 means the point is behind the camera; x or y outside the screen means
        // it is off screen.
        if (screen.z <= 0f || screen.x < 0f || screen.y < 0f || screen.x > Screen.width || screen.y > Screen.height)
            return;
        if (Vector3.Distance(cam.transform.position, pos) > 60f)
            return;
        // The bubble lasts for the time the quip has left, at least 1 s. Example: 4.2 s left gives
        // 4.2 s; 0.5 s left gives 1 s.
        Chat.instance.SetNpcText(raven.gameObject, Vector3.up * raven.m_textOffset, 60f,
            Mathf.Max(1f, _quipEndsAt - Time.time), RavenName(raven.m_isMunin), _quipLine, true);
    }

    /// <summary>
    /// The first mod raven found that is spawned and holds our pending text triggers one broadcast;
    /// the loop then stops.
    /// </summary>
    private static void TellRavenAlive()
    {
        // Every Raven in the scene is scanned without sorting; Tick runs this every 5 s while a
        // visit is pending and shared ravens are on.
        foreach (Raven r in FindObjectsByType<Raven>(FindObjectsSortMode.None))
        {
            if (r == null)
                continue;
            if (IsPending(CurrentText(r)) && IsSpawned(r))
            {
                // One broadcast at most per call, because of the break.
                Shared.BroadcastAlive();
                break;
            }
        }
    }

    /// <summary>
    /// True while this raven is the one showing a quip and its time has not run out. It lets
    /// patches keep the raven from flying off early.
    /// </summary>
    internal static bool HoldsQuip(Raven raven) =>
        Instance != null && raven != null && raven == Instance._quipRaven &&
        Instance._quipEndsAt > Time.time;

    /// <summary>
    /// True only once the raven has talked and its current text carries this mod's prefix, so texts
    /// of the game's own ravens never count.
    /// </summary>
    internal static bool SaidItsPiece(Raven raven)
    {
        // A missing m_hasTalked field counts as not talked.
        if (raven == null || RavenHasTalked == null || !(bool)RavenHasTalked.GetValue(raven))
            return false;
        Raven.RavenText t = CurrentText(raven);
        // Any key under KeyPrefix counts: visits, quips and the Guide alike.
        return t != null && t.m_key != null && t.m_key.StartsWith(KeyPrefix, StringComparison.Ordinal);
    }

    /// <summary>
    /// A visit raven is held while it waits for E: the text is ours, it has not talked yet, and the
    /// player is inside the raven's despawn distance. Leaving that distance lets the game remove
    /// it.
    /// </summary>
    internal static bool HoldsVisit(Raven raven)
    {
        if (Instance == null || raven == null || Instance._pendingKey == null)
            return false;
        if (!IsPending(CurrentText(raven)))
            return false;
        // Once the raven has talked it is no longer held and may leave.
        if (RavenHasTalked != null && (bool)RavenHasTalked.GetValue(raven))
            return false;
        Player p = Player.m_localPlayer;
        // The distance check uses the raven's own despawn distance, so holding never fights the
        // game's despawn rule.
        return p != null && Vector3.Distance(p.transform.position, raven.transform.position) < raven.m_despawnDistance;
    }

    /// <summary>
    /// Marking the raven as having talked lets the game's raven leave as if the player had read the
    /// line. The fields are cleared before RemoveOurTexts, which also drops the pending key.
    /// </summary>
    void QuipDone()
    {
        Raven r = _quipRaven;
        _quipEndsAt = 0f;
        _quipRaven = null;
        _quipLine = null;
        if (r != null)
            RavenHasTalked.SetValue(r, true);
        RemoveOurTexts();
    }

    private static Animator RavenAnimator(Raven r)
    {
        // Null when the field was not found, so QuipLanded skips the talk trigger.
        if (RavenAnimatorField == null)
            return null;
        return RavenAnimatorField.GetValue(r) as Animator;
    }

    /// <summary>
    /// Adds a normal visit to the game's temporary texts. Hugin without text composes a remark from
    /// the diary; Munin without text sometimes gets an assembled line; whatever is still empty gets
    /// a stock phrase; then the text is added under KeyPrefix plus who or the raven name.
    /// </summary>
    internal void Visit(bool munin, string title, string text, string who = null)
    {
        Player p = Player.m_localPlayer;
        if (p == null)
            return;
        if (!munin && string.IsNullOrEmpty(text))
        {
            p.m_customData.TryGetValue(LastTagKey, out string prevTag);
            Composer.Remark r = null;
            // Hugin's window is Diary.WindowSeconds, the look-back set in Awake, not the reactive
            // window.
            try { r = Composer.Compose(PhraseDir, p, prevTag, Diary.WindowSeconds); }
            catch (Exception e) { Logger.LogWarning("Hugin could not compose a remark: " + e.Message); }
            if (r != null)
            {
                // An "idle" remark is skipped 30% of the time, so a quiet stretch more often gets
                // a stock phrase than "you did nothing". The tag is only stored when the remark is
                // used.
                if (!(r.Tag == "idle" && Rng.Next(100) < 30))
                {
                    text = r.Text;
                    if (string.IsNullOrEmpty(title) && !string.IsNullOrEmpty(r.Title))
                        title = r.Title;
                    p.m_customData[LastTagKey] = r.Tag;
                }
            }
            // Cleared even when the remark failed or was skipped, so the next remark starts from
            // fresh events.
            Diary.ClearEvents();
        }
        else if (munin && string.IsNullOrEmpty(text) && Rng.NextDouble() < Composer.VisitAssembled)
        {
            // Runs with the chance Composer.VisitAssembled; a title from ComposeQuip becomes the
            // body of Munin's visit.
            Composer.Remark r = null;
            try { r = Composer.ComposeQuip(PhraseDir, p, true, null, null, Diary.WindowSeconds); }
            catch (Exception e) { Logger.LogWarning("Munin could not compose a letter: " + e.Message); }
            if (r != null && !string.IsNullOrEmpty(r.Title))
            {
                text = r.Title;
                // Here the events are cleared only when the assembled line is used.
                Diary.ClearEvents();
            }
        }
        // Stock picks fill whatever is still empty: true asks Phrases.Pick for a title, false for
        // a body.
        if (string.IsNullOrEmpty(title))
            title = Phrases.Pick(PhraseDir, munin, true);
        if (string.IsNullOrEmpty(text))
            text = Phrases.Pick(PhraseDir, munin, false);
        RemoveOurTexts();
        // who lets callers use their own key (for example the Guide) under the same prefix, so
        // RemoveOurTexts and IsPending still cover it.
        string key = KeyPrefix + (who ?? (munin ? "munin" : "hugin"));
        if (ShownTutorialsField.GetValue(p) is HashSet<string> shown)
            shown.Remove(key);
        // Grammar.Fix runs on both title and text before the add.
        Raven.AddTempText(key, Grammar.Fix(title), Grammar.Fix(text), "", munin);
        _pendingKey = key;
        _pendingText = FindTemp(key);
        NotTutorial(_pendingText);
        _pendingSince = Time.time;
        // These flags are reset after the add. A caller that schedules the visit sets
        // _pendingScheduled itself; MarkSpawned sets _pendingSpawned when the raven appears.
        _pendingScheduled = false;
        _pendingSpawned = false;
    }

    static void NotTutorial(Raven.RavenText t)
    {
        if (t != null && !Raven.m_tutorialsEnabled)
            t.m_isTutorial = false;
    }

    private static Raven.RavenText FindTemp(string key)
    {
        // When the field cannot be read as the list, null is returned, and IsPending then falls
        // back to comparing keys.
        if (!(TempTextsField.GetValue(null) is System.Collections.Generic.List<Raven.RavenText> list))
            return null;
        // FindLast finds the newest of several entries with the same key.
        return list.FindLast(t => t.m_key == key);
    }

    /// <summary>
    /// Removes every mod text from the game's list and the shown set, and resets all pending state.
    /// It is used both to end a visit and before adding a new one, so only one mod text ever
    /// exists.
    /// </summary>
    internal void RemoveOurTexts()
    {
        // Removal is by prefix, so a Guide text, a visit and a quip are all removed together.
        if (TempTextsField.GetValue(null) is System.Collections.Generic.List<Raven.RavenText> list)
            list.RemoveAll(t => t.m_key != null && t.m_key.StartsWith(KeyPrefix));
        Player p = Player.m_localPlayer;
        // Shown keys are cleared only for the local player.
        if (p != null && ShownTutorialsField.GetValue(p) is HashSet<string> shown)
            shown.RemoveWhere(k => k.StartsWith(KeyPrefix));
        _pendingKey = null;
        _pendingText = null;
        _pendingScheduled = false;
        _pendingSpawned = false;
    }
    internal bool WindowOpen => _windowOpen;
    /// <summary>
    /// The starting position and size; OnGUI clamps the rectangle to the screen every frame.
    /// </summary>
    private UnityEngine.Rect _windowRect = new UnityEngine.Rect(80f, 80f, 540f, 700f);
    /// <summary>
    /// Window fields: the chosen player's name, the admin's title and text, the status line and the
    /// preview text.
    /// </summary>
    private string _targetName = "", _adminTitle = "", _adminText = "", _status = "", _preview = "";

    /// <summary>
    /// True while any mod text is pending, whatever its kind.
    /// </summary>
    internal static bool Waiting => Instance != null && Instance._pendingKey != null;

    /// <summary>
    /// Moves the start time far into the past, so the next Tick treats the visit as timed out and
    /// removes it.
    /// </summary>
    internal static void RunOutVisit()
    {
        // Example: with the default 5 minutes, an elapsed time of about 1,000,000 s is over any
        // timeout, so the next Tick removes the text.
        if (Instance != null)
            Instance._pendingSince = Time.time - 1000000f;
    }

    /// <summary>
    /// When the object is known, it must be that exact object. Only before FindTemp has found it
    /// does the key alone decide.
    /// </summary>
    internal static bool IsPending(Raven.RavenText text)
    {
        if (Instance == null || text == null || Instance._pendingKey == null)
            return false;
        // Before FindTemp has found the object, any text with the pending key counts.
        if (Instance._pendingText == null)
            return text.m_key == Instance._pendingKey;
        return text == Instance._pendingText;
    }

    internal static UnityEngine.Texture2D Solid(Color c)
    {
        // HideAndDontSave keeps the texture out of the hierarchy, out of saving and out of
        // unused-asset unloading, so it lasts while the window style holds it.
        var tex = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave };
        tex.SetPixel(0, 0, c);
        // Apply uploads the set pixel, so the texture can be drawn.
        tex.Apply();
        return tex;
    }

    void OnGUI()
    {
        if (!_windowOpen)
            return;
        // Leaving the world closes the window.
        if (Player.m_localPlayer == null)
        {
            _windowOpen = false;
            return;
        }
        // Built once; every normal and focused state gets the same opaque background.
        if (_windowStyle == null || _windowBg == null)
        {
            _windowStyle = new GUIStyle(GUI.skin.window);
            _windowBg = Solid(new Color(0.08f, 0.07f, 0.06f, 1f));
            var bg = _windowBg;
            _windowStyle.normal.background = bg;
            _windowStyle.onNormal.background = bg;
            _windowStyle.focused.background = bg;
            _windowStyle.onFocused.background = bg;
            _windowStyle.normal.textColor = new Color(0.95f, 0.82f, 0.55f);
            _windowStyle.onNormal.textColor = _windowStyle.normal.textColor;
            _windowStyle.fontSize = 15;
            _windowStyle.padding = new RectOffset(12, 12, 28, 12);
        }
        // The window is kept on screen: at most 700 px high, or the screen less 40, and it cannot
        // be dragged past the left or right edges.
        _windowRect.height = Mathf.Min(700f, Screen.height - 40f);
        // Example: on a 1280-wide screen with a 540-wide window, x stays within 0..740.
        _windowRect.x = Mathf.Clamp(_windowRect.x, 0f, Mathf.Max(0f, Screen.width - _windowRect.width));
        // y may go down to 60 px above the screen's bottom, so at least that much of the window
        // stays on screen.
        _windowRect.y = Mathf.Clamp(_windowRect.y, 0f, Mathf.Max(0f, Screen.height - 60f));
        GUI.color = Color.white;
        GUI.backgroundColor = Color.white;
        // A fixed window id keeps IMGUI from mixing this window up with other windows.
        _windowRect = GUILayout.Window(1213548361, _windowRect, DrawWindow, Lang.T("Надіслати ворона"), _windowStyle);
    }

    private void DrawWindow(int id)
    {
        // Draws the opaque background again inside the window, because the skin's own background
        // may be see-through.
        GUI.DrawTexture(new Rect(0f, 0f, _windowRect.width, _windowRect.height), _windowBg);
        GUILayout.Label(Lang.T("Кому:"));
        _playerScroll = GUILayout.BeginScrollView(_playerScroll, GUILayout.Height(150f));
        // The game's player list; without ZNet the list is empty.
        List<ZNet.PlayerInfo> players = ZNet.instance != null ? ZNet.instance.GetPlayerList() : new List<ZNet.PlayerInfo>();
        foreach (ZNet.PlayerInfo info in players)
        {
            ZDOID cid = info.m_characterID;
            // The uid comes from the character's ZDOID and is what OnRequest forwards the visit
            // to.
            long uid = cid.UserID;
            // Entries without a character (still loading) cannot be targets.
            if (uid == 0L)
                continue;
            bool chosen = uid == _targetUid;
            bool muted = Mute.MutedOnline.Contains(uid);
            GUILayout.BeginHorizontal();
            // Mute.Set is called only when the user flips the toggle.
            bool mute = GUILayout.Toggle(muted, Lang.T(" без воронів"), GUILayout.Width(130f));
            if (mute != muted)
                Mute.Set(uid, mute);
            // A toggle styled as a button works as a radio choice. Clicking the chosen player
            // again does not unselect it.
            if (GUILayout.Toggle(chosen, " " + info.m_name, "Button"))
            {
                if (!chosen)
                {
                    _targetUid = uid;
                    _targetName = info.m_name;
                }
            }
            GUILayout.EndHorizontal();
        }
        GUILayout.EndScrollView();
        GUILayout.BeginHorizontal();
        // Two toggles styled as buttons act as a radio choice between the raven kinds.
        if (GUILayout.Toggle(!_sendMunin, Lang.T(" Хугін"), "Button"))
            _sendMunin = false;
        if (GUILayout.Toggle(_sendMunin, Lang.T(" Мунін"), "Button"))
            _sendMunin = true;
        GUILayout.EndHorizontal();
        GUILayout.BeginHorizontal();
        GUILayout.Label(Lang.T("Режим:"), GUILayout.Width(55f));
        // Switching mode clears the preview, which belongs to the other mode.
        if (GUILayout.Toggle(!_sendQuick, Lang.T(" Звичайний (чекає на E)"), "Button") && _sendQuick)
        {
            _sendQuick = false;
            _preview = "";
        }
        if (GUILayout.Toggle(_sendQuick, Lang.T(" Швидкий (одразу каже фразу)"), "Button") && !_sendQuick)
        {
            _sendQuick = true;
            _preview = "";
        }
        GUILayout.EndHorizontal();
        if (_sendQuick)
        {
            GUILayout.Label(Lang.T("Фраза (порожньо — сам підбере з ніком гравця, про його останні хвилини):"));
            // A quick line is capped at 200 characters; a normal title at 120 and a text at 1000
            // below.
            _adminTitle = GUILayout.TextField(_adminTitle, 200);
        }
        else
        {
            GUILayout.Label(_sendMunin ? Lang.T("Над головою (порожньо — випадкова фраза Муніна):") : Lang.T("Над головою (порожньо — під подію або випадкова):"));
            _adminTitle = GUILayout.TextField(_adminTitle, 120);
            GUILayout.Label(_sendMunin ? Lang.T("Після розмови (порожньо — випадкова фраза Муніна):") : Lang.T("Після розмови (порожньо — коментар про останні хвилини гравця):"));
            _adminText = GUILayout.TextArea(_adminText, 1000, GUILayout.Height(120f));
        }
        GUILayout.BeginHorizontal();
        // Random phrases are offered for normal visits only.
        if (!_sendQuick && GUILayout.Button(Lang.T("Випадкові фрази")))
        {
            _adminTitle = Phrases.Pick(PhraseDir, _sendMunin, true);
            _adminText = Phrases.Pick(PhraseDir, _sendMunin, false);
        }
        if (GUILayout.Button(Lang.T("Очистити")))
        {
            _adminTitle = "";
            _adminText = "";
            _preview = "";
        }
        GUILayout.EndHorizontal();
        // A preview of a quick line about the local player; nothing is sent and no event is
        // cleared.
        if (_sendQuick && GUILayout.Button(Lang.F("Перевірити, що скаже {0} (про тебе, нічого не надсилає)", _sendMunin ? Lang.T("Мунін") : Lang.T("Хугін"))))
        {
            Composer.Remark q = null;
            try { q = Composer.ComposeQuip(PhraseDir, Player.m_localPlayer, _sendMunin, null, null,
                Mathf.Max(1f, _reactiveLookBack.Value) * 60f); }
            catch (Exception e) { _preview = Lang.F("Помилка: {0}", e.Message); }
            if (q != null)
                _preview = "[" + q.Tag + "]  " + q.Title;
        }
        if (!_sendQuick && !_sendMunin && GUILayout.Button(Lang.T("Перевірити, що скаже Хугін (про тебе, нічого не надсилає)")))
        {
            Composer.Remark r = null;
            // Called with no previous tag; nothing is stored, cleared or sent.
            try { r = Composer.Compose(PhraseDir, Player.m_localPlayer, null); }
            catch (Exception e) { _preview = Lang.F("Помилка: {0}", e.Message); }
            if (r != null)
                _preview = "[" + r.Tag + "]  " + (r.Title ?? Lang.T("(загальний заголовок)")) + "\n" + r.Text;
        }
        // The preview shows only in the modes that have a preview button: quick, or Hugin's normal
        // visit.
        if ((_sendQuick || !_sendMunin) && !string.IsNullOrEmpty(_preview))
        {
            _previewScroll = GUILayout.BeginScrollView(_previewScroll, GUILayout.Height(80f));
            GUILayout.Label(_preview);
            GUILayout.EndScrollView();
        }
        bool muted2 = _targetUid != 0L && Mute.MutedOnline.Contains(_targetUid);
        // Send stays disabled until a player is chosen and while that player has ravens muted.
        GUI.enabled = _targetUid != 0L && !muted2;
        string mainButton = _targetUid == 0L ? Lang.T("Вибери гравця") :
            muted2 ? Lang.F("{0}: ворони вимкнені", _targetName) : Lang.F("Надіслати: {0}", _targetName);
        if (GUILayout.Button(mainButton, GUILayout.Height(32f)))
        {
            // Written in the order OnRequest reads it.
            var pkg = new ZPackage();
            pkg.Write(_targetUid);
            pkg.Write(_sendMunin);
            pkg.Write(_adminTitle ?? "");
            // A quick raven sends no body text. The quick flag goes last, matching OnRequest's
            // optional read.
            pkg.Write(_sendQuick ? "" : (_adminText ?? ""));
            pkg.Write(_sendQuick);
            // The status reads as sending until the server's reply replaces it.
            _status = Lang.T("Надсилаю…");
            // The request always goes to the server peer, which checks admin rights before
            // forwarding it.
            ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeerId(), RpcRequest, pkg);
        }
        // GUI.enabled is turned back on, so the rest of the window stays clickable.
        GUI.enabled = true;
        if (!string.IsNullOrEmpty(_status))
            GUILayout.Label(_status);
        if (GUILayout.Button(Lang.T("Закрити")))
            _windowOpen = false;
        // With no rectangle given, the whole window can be dragged.
        GUI.DragWindow();
    }
    /// <summary>
    /// The raven and mode the admin window sends; both start false, meaning Hugin and a normal
    /// visit.
    /// </summary>
    private bool _sendMunin;

    private bool _sendQuick;
    private Vector2 _playerScroll, _previewScroll;

    /// <summary>
    /// Set in BindRavenItem and null before it, which SaveTilt and SaveShoulder check.
    /// </summary>
    private ConfigEntry<float> _shoulderScale, _huginTilt, _muninTilt;
    private ConfigEntry<float>[] _shoulderOff, _shoulderRot;
}
