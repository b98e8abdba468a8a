/*
 * Sends the game's raven guides to the local player with composed lines, and binds the large set
 * of settings that the rest of the mod reads from static fields. Awake binds the settings, puts
 * most of them into a separate tuning.cfg through Hide with values carried over from the main
 * file's orphaned entries, prepares the phrase folder and applies the Harmony patch classes of the
 * assembly. Update handles the admin window key, shared ravens, quip timers and raven item skills
 * each frame, and every 5 seconds a Tick samples the diary, expires unanswered ravens and asks the
 * nearby group whether a reactive raven should come. A visit or quip is shown by adding a temp
 * text to the Raven class and keeping its key in _pendingKey; the pending, hold and timeout checks
 * read that key until RemoveOurTexts clears it. An admin send goes from the window to the server
 * as RpcRequest, which checks rights and mutes and then forwards RpcVisit to the target client.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Registered with BepInEx under Guid and Version. The dependency is soft, so the plugin also
    /// loads when that library is absent.
    /// </summary>
    [BepInPlugin(Guid, "RavenWatch", Version)]
    [BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "valsarel.ravenwatch";
        public const string Name = "RavenWatch";
        public const string Version = "2.0.1";
        /// <summary>
        /// Prefix of every temp text key this plugin adds. RemoveOurTexts deletes by this prefix,
        /// and QuipPrefix begins with it, so quick lines go in the same sweep.
        /// </summary>
        internal const string KeyPrefix = "WeldaVex_";
        /// <summary>
        /// A quick line's key is QuipPrefix plus hugin or munin. IsQuip uses the prefix to tell
        /// quips from visits, and Tick gives a quip that has not landed the shorter 180 s timeout.
        /// </summary>
        internal const string QuipPrefix = "WeldaVex_quip_";

        /// <summary>
        /// Used only for the 50% skip of idle remarks in Visit; every other roll in this class uses
        /// UnityEngine.Random.
        /// </summary>
        static readonly System.Random Rng = new System.Random();
        /// <summary>
        /// Private game fields read by reflection: the per-player set of tutorial keys already
        /// shown, and the raven's list of temp texts. The list is static, so it is read with a null
        /// instance.
        /// </summary>
        static readonly FieldInfo ShownTutorialsField = AccessTools.Field(typeof(Player), "m_shownTutorials");
        static readonly FieldInfo TempTextsField = AccessTools.Field(typeof(Raven), "m_tempTexts");

        internal static Plugin Instance;
        ConfigEntry<bool> _visitsEnabled;
        ConfigEntry<float> _minDays;
        ConfigEntry<float> _maxDays;
        ConfigEntry<int> _muninChance;
        ConfigEntry<float> _unansweredMinutes;
        ConfigEntry<KeyboardShortcut> _adminKey;
        ConfigEntry<float> _lookBackMinutes;
        ConfigEntry<bool> _reactiveEnabled;
        ConfigEntry<float> _reactiveLookBack;
        ConfigEntry<float> _reactiveCooldown;
        ConfigEntry<float> _reactiveCooldownMax;
        ConfigEntry<float> _busyCooldown;
        ConfigEntry<int> _busyEvents;
        ConfigEntry<int> _reactiveMinScore;
        ConfigEntry<float> _reactiveDelay;
        ConfigEntry<int> _reactiveMuninChance;
        /// <summary>
        /// Calm pause in seconds before the next reactive raven. -1 means none is drawn yet;
        /// ReactiveReady draws a fresh random value whenever it finds -1, and Tick sets it back to
        /// -1 after each group decision.
        /// </summary>
        float _quietCooldown = -1f;
        /// <summary>
        /// Seconds a quick raven's line stays up. Awake and its change handler keep it at 3 or
        /// more.
        /// </summary>
        float QuipSeconds = 15f;
        /// <summary>
        /// Text of the quick line on show. KeepQuipText uses it to put the bubble back when the
        /// game has dropped it.
        /// </summary>
        string _quipLine;
        /// <summary>
        /// Time.time of the next 0.3 s check made by KeepQuipText while a quick line is up.
        /// </summary>
        float _nextQuipCheck;
        /// <summary>
        /// Typed getter for the raven's private current text. TellRavenAlive and HoldsVisit call it
        /// once for each raven they examine.
        /// </summary>
        internal static readonly Func<Raven, Raven.RavenText> CurrentText = BuildCurrentTextGetter();
        /// <summary>
        /// Private raven fields: whether the player has talked to it (QuipDone sets this,
        /// HoldsVisit reads it) and its animator (used to trigger the talk animation).
        /// </summary>
        static readonly FieldInfo RavenHasTalked = AccessTools.Field(typeof(Raven), "m_hasTalked");
        static readonly FieldInfo RavenAnimatorField = AccessTools.Field(typeof(Raven), "m_animator");
        /// <summary>
        /// The temp text object added for the pending raven. When FindTemp found it, IsPending
        /// compares by this reference; otherwise IsPending compares by _pendingKey.
        /// </summary>
        Raven.RavenText _pendingText;
        /// <summary>
        /// 0 while no quick raven is speaking. Otherwise it is the Time.time at which the quick
        /// line ends, and Update calls QuipDone at that moment.
        /// </summary>
        float _quipEndsAt;
        /// <summary>
        /// The raven that landed with the quick line. A destroyed raven compares equal to null in
        /// Unity, and Update then ends the line early.
        /// </summary>
        Raven _quipRaven;
        /// <summary>
        /// Start far in the past so the first cooldown checks in ReactiveReady pass at once.
        /// </summary>
        float _lastReactive = -99999f;
        float _lastVisit = -99999f;
        /// <summary>
        /// Throttles Tick error logging to one message per 300 s.
        /// </summary>
        float _lastTickError = -99999f;
        ConfigEntry<bool> _sharedRavens;
        /// <summary>
        /// Copy of the exclamation mark setting, kept live by its change handler in Awake.
        /// </summary>
        internal static bool Exclamation = true;
        ConfigEntry<float> _minGapMinutes;
        /// <summary>
        /// Tag of the event last sent to Group.Ask. When the group's answer arrives, the raven that
        /// speaks prefers this tag.
        /// </summary>
        string _askedTag;
        /// <summary>
        /// Delegates bound to the raven's private IsSpawned and IsFlying methods; the raven is
        /// passed as the first argument.
        /// </summary>
        internal static readonly Func<Raven, bool> IsSpawned = AccessTools.MethodDelegate<Func<Raven, bool>>(AccessTools.Method(typeof(Raven), "IsSpawned"));
        internal static readonly Func<Raven, bool> IsFlying = AccessTools.MethodDelegate<Func<Raven, bool>>(AccessTools.Method(typeof(Raven), "IsFlying"));
        /// <summary>
        /// Time.time before which Update does not run Tick; this gives one Tick per 5 s.
        /// </summary>
        float _nextTick;
        /// <summary>
        /// Key of the temp text of the raven now on its way or waiting, or null when there is none.
        /// Every check for a busy raven tests this first.
        /// </summary>
        string _pendingKey;
        /// <summary>
        /// Time.time when the pending text was added. Tick measures its timeout from here.
        /// </summary>
        float _pendingSince;
        /// <summary>
        /// At timeout these two decide whether the next planned visit is moved closer: only a
        /// scheduled raven that never spawned causes that. Both are false after RemoveOurTexts and
        /// Visit.
        /// </summary>
        bool _pendingScheduled;
        bool _pendingSpawned;
        /// <summary>
        /// Gates OnGUI. The admin key toggles it; Escape, the close button, a lost local player and
        /// ResetSession close it.
        /// </summary>
        bool _windowOpen;
        /// <summary>
        /// Kept so SaveShoulder and SaveTilt can write values picked in game back to tuning.cfg.
        /// Array indexes 0, 1 and 2 hold x, y and z.
        /// </summary>
        ConfigEntry<float> _shoulderScale;
        ConfigEntry<float>[] _shoulderOff;
        ConfigEntry<float>[] _shoulderRot;
        ConfigEntry<float> _huginTilt;
        ConfigEntry<float> _muninTilt;
        
        /// <summary>
        /// Folder of the phrase files, under BepInEx's config path and named after the plugin.
        /// Every compose call and phrase pick reads from it.
        /// </summary>
        string _phraseDir;
        /// <summary>
        /// Recent thought topic tags for each raven, index 0 Hugin and index 1 Munin.
        /// ComposeThought passes them to the composer and trims each list to the last three.
        /// </summary>
        readonly List<string>[] _thoughtTopics = new List<string>[] { new List<string>(), new List<string>() };

        /// <summary>
        /// Builds r =&gt; r.m_currentText as an expression tree and compiles it once. Each later
        /// read is then a direct typed field load, not a FieldInfo.GetValue call followed by a
        /// cast.
        /// </summary>
        static Func<Raven, Raven.RavenText> BuildCurrentTextGetter()
        {
            ParameterExpression r = Expression.Parameter(typeof(Raven), "r");
            FieldInfo field = AccessTools.Field(typeof(Raven), "m_currentText");
            return Expression.Lambda<Func<Raven, Raven.RavenText>>(Expression.Field(r, field), r).Compile();
        }

        internal string PhraseDir { get { return _phraseDir; } }

        /// <summary>
        /// Sets Instance first. It calls Migrate before the first Bind, so a config file copied in
        /// by Migrate is reloaded and its values are the ones the binds below read. Each setting is
        /// copied into a static of the class that uses it. Most also get a SettingChanged handler
        /// so live edits reach that static; a few, such as speech cards and the raven item flag,
        /// are read once only.
        /// </summary>
        void Awake()
        {
            Instance = this;
            Migrate();
            _visitsEnabled = Config.Bind("1. Visits", "Enabled", true, "Hugin and Munin visit you now and then with a phrase.");
            _minDays = Config.Bind("1. Visits", "Min days between visits", 3f, "Fewest in-game days between two visits.");
            _maxDays = Config.Bind("1. Visits", "Max days between visits", 5f, "Most in-game days between two visits.");
            _muninChance = Config.Bind("1. Visits", "Munin chance percent", 30, new ConfigDescription("Chance that Munin comes instead of Hugin.", new AcceptableValueRange<int>(0, 100)));
            _unansweredMinutes = Config.Bind("1. Visits", "Leaves after minutes", 5f, "If nobody talks to the raven, it gives up after this many real minutes.");
            // A stored value approximately equal to 10 is rewritten to 5, the current default. Any
            // other value the user set is kept.
            if (Mathf.Approximately(_unansweredMinutes.Value, 10f)) _unansweredMinutes.Value = 5f;
            _adminKey = Config.Bind("2. Admin", "Window key", new KeyboardShortcut(KeyCode.Insert), "Opens the admin window for sending a raven (admins only).");
            // Hide binds into tuning.cfg, not the main file. Diary.WindowSeconds never drops below
            // 60 s: a setting of 0 or less still gives one minute, and the default 10 gives 600 s.
            _lookBackMinutes = Hide("1. Visits", "Hugin looks back minutes", 10f, "Hugin comments on what you did in this many real minutes before he lands.");
            Diary.WindowSeconds = Mathf.Max(1f, _lookBackMinutes.Value) * 60f;
            _reactiveEnabled = Config.Bind("3. Reactive Hugin", "Enabled", true, "Besides the planned visits, Hugin comes on his own soon after something notable happens (a boss, a death, a narrow escape...).");
            _reactiveLookBack = Hide("3. Reactive Hugin", "Looks back minutes", 20f, "How many real minutes the reactive Hugin considers.");
            _reactiveCooldown = Config.Bind("3. Reactive Hugin", "Cooldown minutes", 30f, "Quick ravens on a calm day: the pause after one is random between this and the max below (real minutes).");
            _reactiveCooldownMax = Config.Bind("3. Reactive Hugin", "Cooldown minutes max", 40f, "Upper end of the calm pause between quick ravens.");
            _busyCooldown = Hide("3. Reactive Hugin", "Busy cooldown minutes", 10f, "When a lot happens, quick ravens may come this soon after the previous raven, but never sooner.");
            // The range is 2..20, and ReactiveReady clamps the value to 2 or more again. So lot -
            // 1 is at least 1 and the intensity blend never divides by zero.
            _busyEvents = Hide("3. Reactive Hugin", "Busy events", 4, new ConfigDescription("How many notable events (deaths, narrow escapes, a boss, a level, a new biome...) since the last quick raven count as a lot. Fewer events give a pause between the busy and the calm one.", new AcceptableValueRange<int>(2, 20)));
            _reactiveMinScore = Hide("3. Reactive Hugin", "Min importance", 60, new ConfigDescription("How notable an event must be: boss 100, several deaths 92, death 88, narrow escape 80, level 75, friendly fire 68, slaughter 65, prey escaped 62, fled 60, new biome 60. Fresher events count more.", new AcceptableValueRange<int>(1, 100)));
            _reactiveDelay = Hide("3. Reactive Hugin", "Delay seconds", 45f, "He comes only after the event is this old, so not in the middle of a fight.");
            // Read once; no change handler is attached, so the choice holds until restart.
            RavenSpeech.Enabled = Config.Bind("3. Reactive Hugin", "Speech cards", true, "The ravens speak in cards of their own (blue frame Hugin, red Munin) over the raven, or under the hotbar with an arrow when your raven is out of view. Off: the game's small speech bubble.").Value;
            ConfigEntry<float> quipSecs = Hide("3. Reactive Hugin", "Talk seconds", 15f, "How long a quick raven's words stay over it before it flies off.");
            // A talk time under 3 s becomes 3, both here and in the change handler.
            QuipSeconds = Mathf.Max(3f, quipSecs.Value);
            quipSecs.SettingChanged += (o, e) => { QuipSeconds = Mathf.Max(3f, quipSecs.Value); };
            _reactiveMuninChance = Config.Bind("3. Reactive Hugin", "Munin chance percent", 40, new ConfigDescription("Chance that Munin comes instead of Hugin to comment on an event. Either way the raven says one line straight away and flies off.", new AcceptableValueRange<int>(0, 100)));
            // A stored 30 is rewritten to 40 before use.
            if (_reactiveMuninChance.Value == 30) _reactiveMuninChance.Value = 40;
            // UpdateKeep needs the reactive look-back entry and Diary.WindowSeconds, both set
            // above, so it must come after them.
            UpdateKeep();
            // Read again on each use, so it needs no handler.
            _minGapMinutes = Config.Bind("1. Visits", "Min minutes between any visits", 15f, "No raven (planned or reactive) comes sooner than this many real minutes after the previous one.");
            var groupMax = Hide("3. Reactive Hugin", "Max per group", 2, new ConfigDescription("Server setting: at most this many players standing close together get a reactive Hugin within the group window (a party after the same fight).", new AcceptableValueRange<int>(1, 10)));
            var groupRadius = Hide("3. Reactive Hugin", "Group radius meters", 50f, "Server setting: players within this distance count as one group.");
            var groupWindow = Hide("3. Reactive Hugin", "Group window minutes", 10f, "Server setting: how long a reactive visit counts toward the group limit.");
            // Group settings go into Group at once and again on every change. The window is stored
            // in seconds with a floor of one minute: the default 10 gives 600 s.
            Group.MaxPerGroup = groupMax.Value; Group.Radius = groupRadius.Value; Group.WindowSeconds = Mathf.Max(1f, groupWindow.Value) * 60f;
            groupMax.SettingChanged += (o, e) => Group.MaxPerGroup = groupMax.Value;
            groupRadius.SettingChanged += (o, e) => Group.Radius = groupRadius.Value;
            groupWindow.SettingChanged += (o, e) => Group.WindowSeconds = Mathf.Max(1f, groupWindow.Value) * 60f;
            _sharedRavens = Config.Bind("4. Shared ravens", "Enabled", true, "Players nearby see a copy of the raven that landed next to someone, with its words above it.");
            ConfigEntry<bool> excl = Config.Bind("1. Visits", "Exclamation mark", true, "Your own raven shows a ! above its head until you talk to it.");
            Exclamation = excl.Value; excl.SettingChanged += (o, e) => Exclamation = excl.Value;
            // Shared ravens follow the setting at start. Turning the setting off at runtime also
            // calls Shared.Reset, dropping whatever it holds; turning it on only sets the flag.
            Shared.Enabled = _sharedRavens.Value;
            ConfigEntry<bool> sharedPin = Config.Bind("4. Shared ravens", "Map pin", true, "A temporary map mark shows where a raven landed by another player, until it flies off.");
            // Runs before anything in Awake saves the main file, so the two stale keys it removes
            // are not written back.
            DropOldSharedKeys();
            Shared.MapPin = sharedPin.Value;
            sharedPin.SettingChanged += (o, e) => Shared.MapPin = sharedPin.Value;
            _sharedRavens.SettingChanged += (o, e) => { Shared.Enabled = _sharedRavens.Value; if (!Shared.Enabled) Shared.Reset(); };
            // A new look-back changes both Diary.WindowSeconds and the retention computed by
            // UpdateKeep. The reactive look-back changes only retention here, because Tick and the
            // compose calls read it afresh each time.
            _lookBackMinutes.SettingChanged += (o, e) => { Diary.WindowSeconds = Mathf.Max(1f, _lookBackMinutes.Value) * 60f; UpdateKeep(); };
            _reactiveLookBack.SettingChanged += (o, e) => UpdateKeep();
            BindRavenItem();
            // Runs after every Hide call in Awake. It saves both files once, and only if Hide
            // carried any orphaned value over.
            SaveMovedSettings();
            // A failure while preparing phrase files is logged and start-up goes on; composing
            // later falls back to whatever the folder holds.
            _phraseDir = Path.Combine(BepInEx.Paths.ConfigPath, Name);
            try
            {
                Grammar.MigrateFiles(_phraseDir);
                Phrases.EnsureDefaults(_phraseDir);
                Composer.EnsureDefaults(_phraseDir);
            }
            catch (Exception e)
            {
                Logger.LogError("Phrase files: " + e.Message);
            }
            // Patches one class at a time with its own processor. A class whose patch throws is
            // logged, with the inner exception's message when there is one, and the remaining
            // classes are still patched.
            Harmony harmony = new Harmony(Guid);
            foreach (Type t in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly))
                try { harmony.CreateClassProcessor(t).Patch(); }
                catch (Exception e) { Logger.LogError("Patch " + t.FullName + " failed, the rest goes on: " + (e.InnerException ?? e).Message); }
        }

        /// <summary>
        /// Binds the raven item, gift, passive, flight, strike and shoulder settings. The HFloat
        /// and Float helpers put each value into its static once and again on each change; most
        /// clamps and unit conversions (percent to share, minutes to seconds) live in the setter
        /// lambdas.
        /// </summary>
        void BindRavenItem()
        {
            // Read once; the item setup depends on it at start, so a change needs a restart.
            RavenItem.Enabled = Config.Bind("5. Raven items", "Enabled", true, "Haldor sells Hugin and Munin as items; right click puts one on its own shoulder (Hugin right, Munin left, the belt stays free), where it sits and have their own keys. Needs a restart. The server and every player need the same setting.").Value;
            RavenItem.HuginPrice = Config.Bind("5. Raven items", "Hugin price", 1500, "Coins Haldor asks for Hugin.").Value;
            RavenItem.MuninPrice = Config.Bind("5. Raven items", "Munin price", 1500, "Coins Haldor asks for Munin.").Value;
            RavenItem.RerollPrice = Config.Bind("5. Raven items", "Fate stone price", 1000, "Coins for the stone that rolls the worn raven's bonus and drawback again.").Value;
            RavenKeys.Bind(Config);
            BindTrust();
            RavenSkills.Animations = Config.Bind("5. Raven items", "Ability gestures", true, "The hero makes a gesture on some abilities (fury: the boss power gesture, light: a toast, scream: a roar, scouting: pointing, wings: a challenge, healing: drinking). Everyone sees it.").Value;
            RavenRadial.Enabled = Config.Bind("5. Raven items", "Radial menu group", true, "A Ravens group in the game's radial menu (G) with the worn ravens' abilities.").Value;
            // The default is the static's own current value, so a fresh tuning.cfg gets the
            // built-in list, and the value read back replaces the static.
            Power.KillSpecial = Hide("5. Raven items", "Munin kill strength: strong creatures", Power.KillSpecial, "Strength Munin gets for killing these creatures (PrefabName:strength, comma-separated; ×1.5 for each star). Any other creature gives 1 (+1 a star).").Value;
            Power.KillBosses = Hide("5. Raven items", "Munin kill strength: bosses", Power.KillBosses, "Strength Munin gets for each boss (PrefabName:strength). A boss not on the list (another mod's) gives the next setting.").Value;
            // A negative value is stored as 0.
            HFloat("5. Raven items", "Munin kill strength: other bosses", 30f, "Strength for a boss not on the list above.", v => Power.OtherBoss = Mathf.Max(0f, v));
            HFloat("5. Raven items", "Hugin per Path of Valheiman level", 15f, "With Path of Valheiman installed: strength Hugin gets for each new character level (above the highest ever reached). 0 = off.", v => Power.PovLevelGain = v);
            HFloat("5. Raven items", "Hugin thought cost", 1f, "Strength (of 100) a thought takes.", v => Power.ThoughtCost = v);
            HFloat("5. Raven items", "Munin thought cost", 1f, "Strength Munin's thought takes.", v => Power.MuninThoughtCost = v);
            HFloat("5. Raven items", "New runes: Hugin strength", 20f, "Strength Hugin gets from a runestone text (or a Vegvisir boss) this character never read.", v => Power.NewStoneHugin = v);
            HFloat("5. Raven items", "New runes: Munin strength", 10f, "Strength Munin gets from the same: he remembers.", v => Power.NewStoneMunin = v);
            HFloat("5. Raven items", "Reread runes: Hugin strength", 5f, "Strength Hugin gets for reading a known runestone or Vegvisir again (the first few different stones of a game day).", v => Power.RereadHugin = v);
            // Rounded to a whole count of stones: 5.4 gives 5, 5.6 gives 6.
            HFloat("5. Raven items", "Reread runes: stones per day", 5f, "How many different known stones a game day pay for reading again.", v => Power.RereadPerDay = Mathf.RoundToInt(v));
            GainNote.On = Config.Bind("5. Raven items", "Show gains in corner", true, "A short line in the top-left corner when a raven gets strength or trust (gathered for a few seconds, one line per raven).").Value;
            HFloat("5. Raven items", "Hugin scout cost", 40f, "Strength a scouting flight takes.", v => Power.ScoutCost = v);
            // This overload takes two numbers. A stored value approximately equal to the second
            // (70) is rewritten to the first (60); any other value is kept.
            HFloat("5. Raven items", "Munin scream cost", 60f, 70f, "Strength a scream takes.", v => Power.ScreamCost = v);
            HFloat("5. Raven items", "Hugin thought cooldown seconds", 5f, "Pause between two thoughts.", v => RavenSkills.ThoughtCooldown = v);
            // The percent becomes a 0..1 share: 60 gives 0.6, and anything under 0 or over 100 is
            // clamped by Clamp01.
            HFloat("5. Raven items", "Thought assembled percent", 60f, "How often a raven's thought is a sentence put together from parts (hugin_patterns.txt, munin_patterns.txt) rather than a whole line, when the theme has both.", v => Patterns.Share = Mathf.Clamp01(v / 100f));
            HFloat("5. Raven items", "Munin thought cooldown seconds", 5f, "Pause between two of Munin's thoughts.", v => RavenSkills.MuninThoughtCooldown = v);
            HFloat("5. Raven items", "Hugin scout cooldown seconds", 300f, "Pause between two scouting flights.", v => RavenSkills.ScoutCooldown = v);
            HFloat("5. Raven items", "Hugin scout seconds", 30f, "How long the enemies stay marked on the map, from Hugin's return.", v => RavenSkills.ScoutSeconds = v);
            HFloat("5. Raven items", "Hugin scout away seconds", 12f, "How soon Hugin is back on your shoulder with his report (the marks stay on the map longer).", v => RavenSkills.ScoutAwaySeconds = v);
            HFloat("5. Raven items", "Hugin scout map radius", 300f, "Meters of map cleared around you, at trust level 1.", v => RavenSkills.ScoutRevealRadius = v);
            HFloat("5. Raven items", "Hugin scout map radius at top level", 450f, "And at the top level; the levels between in equal steps.", v => RavenSkills.ScoutRevealRadiusTop = v);
            HFloat("5. Raven items", "Hugin scout enemy radius", 100f, "Enemies this close get marked (with their trophy as the icon).", v => RavenSkills.ScoutEnemyRadius = v);
            HFloat("5. Raven items", "Hugin scout ore radius", 100f, "Ore deposits this close get marked on the map (copper, tin, silver veins, scrap piles, flametal...). 0 = off.", v => RavenSkills.ScoutOreRadius = v);
            HFloat("5. Raven items", "Hugin scout ore minutes", 5f, "How long the ore marks stay on the map, from Hugin's return.", v => RavenSkills.ScoutOreMinutes = v);
            HFloat("5. Raven items", "Hugin scout dungeon radius", 300f, "Ways under the ground (crypts, burial chambers, caves, infested mines...) this close get marked on the map, as long as the ore marks stay. Only what the game has loaded around you can be seen. 0 = off.", v => RavenSkills.ScoutDungeonRadius = v);
            HFloat("5. Raven items", "Hugin scout dungeon radius at top level", 450f, "Dungeons marked this far at the top level of trust; the levels between in equal steps.", v => RavenSkills.ScoutDungeonRadiusTop = v);
            // Cooldown minutes are kept in seconds: 40 becomes 2400, and the top-level 25 becomes
            // 1500.
            HFloat("5. Raven items", "Munin scream cooldown minutes at level 1", 40f, 45f, "Pause between two screams at trust level 1.", v => RavenSkills.ScreamCooldown = v * 60f);
            HFloat("5. Raven items", "Munin scream cooldown minutes at top level", 25f, 30f, "And at the top level; the levels between in equal steps.", v => RavenSkills.ScreamCooldownTop = v * 60f);
            HFloat("5. Raven items", "Munin scream radius", 6f, "Enemies this close lose their balance.", v => RavenSkills.ScreamRadius = v);
            // Clamped to 0..10 s; 0 leaves only the loss of balance.
            HFloat("5. Raven items", "Munin scream fear seconds", 3f, "How long the enemies it reaches run from you (not bosses). 0 = they only lose their balance.", v => Fear.Seconds = Mathf.Clamp(v, 0f, 10f));
            HFloat("5. Raven items", "Munin fury cost", 60f, 40f, "Strength Munin's fury takes.", v => Power.FuryCost = v);
            HFloat("5. Raven items", "Munin fury cooldown minutes at level 1", 45f, 40f, "Pause between two furies at trust level 1.", v => RavenSkills.FuryCooldown = v * 60f);
            HFloat("5. Raven items", "Munin fury cooldown minutes at top level", 25f, 20f, "And at the top level; the levels between in equal steps.", v => RavenSkills.FuryCooldownTop = v * 60f);
            HFloat("5. Raven items", "Munin fury seconds at level 1", 10f, "How long the fury lasts at trust level 1.", v => Fury.Seconds = v);
            HFloat("5. Raven items", "Munin fury seconds at top level", 20f, "And at the top level.", v => Fury.SecondsTop = v);
            // The colour is applied only when it parses as an HTML colour. An invalid string
            // leaves Fury.FxColor at its built-in value.
            string furyCol = Hide("5. Raven items", "Munin fury effect color", "#BDC2CC", "Color of the effect around you on Munin's fury, as #RRGGBB (raven grey; the boss power's own is red).").Value;
            Color furyColC;
            if (ColorUtility.TryParseHtmlString(furyCol, out furyColC)) Fury.FxColor = furyColC;
            // 35 gives a multiplier of 1.35. A negative value counts as 0, giving 1.
            HFloat("5. Raven items", "Munin fury attack speed percent", 35f, "How much faster you attack in fury.", v => Fury.Multiplier = 1f + Mathf.Max(0f, v) / 100f);

            // Read once; only the minutes and equip time below follow live changes.
            RavenSeat.Enabled = Config.Bind("5. Raven items", "Shoulder change wait", true, "A raven taken off the shoulder takes offence: no raven of that kind sits there again for a while, and one cannot be swapped for another. Each raven on its own; dying and loading do not count. raven ready ends it.").Value;
            HFloat("5. Raven items", "Shoulder change wait minutes", 30f, "How long that lasts.", v => RavenSeat.Minutes = v);
            HFloat("5. Raven items", "Shoulder on/off seconds", 1f, "How long the hero takes to put a raven on the shoulder or take it off (the game's equipping move, as with gear). 0: at once.", v => RavenSeat.EquipSeconds = v);
            // Float binds into the main config file instead of tuning.cfg, so this setting stays
            // where players see it.
            Float("5. Raven items", "Quiet seconds between own lines", 90f, "The ravens' own lines (reactions to events, talks with each other, fireside stories, asking for food) leave this much quiet after one has been read; an event may come after 20 s.", v => Director.Gap = Mathf.Max(0f, v));
            HFloat("5. Raven items", "Moment word chance", 50f, "A fall, a heavy load, a dungeon, a portal, a fish, a long go at trees or ore: the chance (%) the ravens say anything at all when it happens (each kind at most every 5–15 minutes).", v => RavenTalk.MomentChance = Mathf.Clamp01(v / 100f));
            // The one setting both sets the chance and switches the feature: 35 gives 0.35, and 0
            // or less disables it.
            Float("5. Raven items", "Emote words chance", 35f, "You start an emote (a dance, a wave, a bow, a cry...): the chance (%) a raven has a word about it a moment later. 0: never.", v => { EmoteTalk.Chance = Mathf.Clamp01(v / 100f); EmoteTalk.Enabled = v > 0f; });
            HFloat("5. Raven items", "Emote words pause minutes", 4f, "After a word about one kind of emote, the same kind gets no word for this long (any emote: at least 45 s apart).", v => EmoteTalk.KindPauseMinutes = Mathf.Max(0f, v));
            HFloat("5. Raven items", "Moment talk chance", 50f, "When they do: the chance (%) it is a talk of both (only with both on your shoulders); otherwise one raven says one line.", v => RavenTalk.TalkChance = Mathf.Clamp01(v / 100f));
            CrossTalk.Enabled = Config.Bind("5. Raven items", "Talks with other players ravens", true, "Your ravens talk with the ravens of other players near you: when you meet after a while (the first time they get acquainted), after a boss beaten together, by the same fire. Everyone near sees the talk between the players, and it goes to the chat.").Value;
            HFloat("5. Raven items", "Words in passing chance", 30f, "You run past another player with ravens (within a few metres): the chance (%) one raven throws theirs a word (sometimes answered), over the heads and in the chat. Works with the talks with other players' ravens on. 0: never.", v => { PassTalk.Chance = Mathf.Clamp01(v / 100f); PassTalk.Enabled = v > 0f; });
            HFloat("5. Raven items", "Words in passing pause minutes", 10f, "The same two players: a word in passing at most this often, and not this soon after a talk of their ravens.", v => PassTalk.PairMinutes = Mathf.Max(0f, v));
            HFloat("5. Raven items", "Talks with other players ravens pause minutes", 6f, "At least this long between two such talks your ravens are in (after a boss: half).", v => CrossTalk.GapMinutes = Mathf.Max(1f, v));
            // Rounded, with at least 1: 4 gives 4, and 0.3 gives 1.
            Float("5. Raven items", "Own lines per 10 minutes", 4f, "How many own lines both ravens may say in 10 minutes (a talk counts as one; events may go 2 over). What answers your own doing (gifts, thought, feeding) is never held back.", v => Director.PerTenMinutes = Mathf.Max(1, Mathf.RoundToInt(v)));
            TalmeVikShoulders.Wanted = Config.Bind("5. Raven items", "TalmeVik UI shoulder cells", true, "With TalmeVik UI: two round shoulder cells on the head cell of its doll (Munin left, Hugin right), and a raven on the shoulder leaves the bag. Off, or without TalmeVik UI: the ravens on the shoulders stay in the bag with the worn frame.").Value;
            // Kept between 16 and 40 px, whatever is stored.
            HFloat("5. Raven items", "TalmeVik UI shoulder cell size", 30f, 28f, "Size of those cells in pixels (TalmeVik UI's cell is 64).", v => TalmeVikShoulders.Size = Mathf.Clamp(v, 16f, 40f));
            HFloat("5. Raven items", "TalmeVik UI shoulder cell out", -10f, 2f, "How far the centre of each cell lies past the head cell's side, pixels (negative: inside it).", v => TalmeVikShoulders.OutX = Mathf.Clamp(v, -30f, 30f));
            HFloat("5. Raven items", "TalmeVik UI shoulder cell down", 2f, 4f, "How far the centre lies below the head cell's bottom edge, pixels (negative: above it).", v => TalmeVikShoulders.DownY = Mathf.Clamp(v, -30f, 30f));
            WeakPassive.Enabled = Hide("5. Raven items", "Small passives", true, "Munin's anger and Hugin's light step: small passives every awake raven has from the first level of trust.").Value;
            HFloat("5. Raven items", "Small passives cost", 10f, "Strength a small passive takes when it starts.", v => WeakPassive.Cost = v);
            HFloat("5. Raven items", "Small passives cooldown minutes", 30f, "How often a small passive can start at most.", v => WeakPassive.CooldownMinutes = v);
            HFloat("5. Raven items", "Small passives minutes", 5f, "How long a small passive lasts.", v => WeakPassive.Seconds = v * 60f);
            HFloat("5. Raven items", "Munin anger damage percent", 10f, "How much more damage you deal while Munin is angry.", v => WeakPassive.AngerPercent = v);
            HFloat("5. Raven items", "Hugin light step stamina percent", 10f, "How much faster stamina comes back during Hugin's light step.", v => WeakPassive.StepPercent = v);
            RavenAbilities.WeakUnlock = Hide("5. Raven items", "Small passives from trust level", 2, "Hugin's light step and Munin's anger work from this level of trust on.").Value;
            var strongUnlock = Hide("5. Raven items", "Strong passives from trust level", 4, "Hugin's last chance and Munin's blood fury work from this level of trust on.");
            // A stored 3 is rewritten to 4 before it reaches RavenAbilities.
            if (strongUnlock.Value == 3) strongUnlock.Value = 4;
            RavenAbilities.StrongUnlock = strongUnlock.Value;
            BloodFury.Enabled = Hide("5. Raven items", "Munin blood fury", true, "Munin's passive: when your health falls low, for a while you hit harder and faster.").Value;
            HFloat("5. Raven items", "Munin blood fury cost", 50f, 40f, "Strength the blood fury takes; with less it does not start.", v => BloodFury.Cost = v);
            HFloat("5. Raven items", "Munin blood fury cooldown minutes at first level", 30f, "How long before it can start again, at the trust level it opens.", v => BloodFury.CooldownMinutes = v);
            HFloat("5. Raven items", "Munin blood fury cooldown minutes at top level", 10f, "And at the top level; the levels between in equal steps.", v => BloodFury.CooldownMinutesTop = v);
            HFloat("5. Raven items", "Munin blood fury seconds", 15f, "How long it lasts.", v => BloodFury.Seconds = v);
            HFloat("5. Raven items", "Munin blood fury health percent", 30f, "It starts when your health falls below this share.", v => BloodFury.Threshold = Mathf.Clamp(v, 1f, 99f) / 100f);
            HFloat("5. Raven items", "Munin blood fury damage percent", 30f, "How much more damage you deal.", v => BloodFury.DamagePercent = v);
            HFloat("5. Raven items", "Munin blood fury attack speed percent", 20f, "How much faster you attack (multiplies with Fury).", v => BloodFury.SpeedPercent = v);
            Loyal.Enabled = Hide("5. Raven items", "Ravens stay after death", true, "Hugin's «Вірність» and Munin's «Впертість»: when you die, each raven on your shoulder may stay there instead of going into the grave.").Value;
            HFloat("5. Raven items", "Munin death strength minutes", 10f, "Your death gives Munin strength at most once in this many minutes (0: every death).", v => Power.DeathGainMinutes = Mathf.Max(0f, v));
            HFloat("5. Raven items", "Ravens stay after death chance", 30f, "The chance (%) for each raven, rolled on its own.", v => Loyal.Chance = Mathf.Clamp01(v / 100f));
            // Clamped to trust levels 1..7 after reading.
            Loyal.UnlockLevel = Mathf.Clamp(Hide("5. Raven items", "Ravens stay after death from trust level", 3, "That passive works from this level of trust on.").Value, 1, 7);
            LastChance.Enabled = Hide("5. Raven items", "Hugin last chance", true, "Hugin's passive: a blow that would kill you leaves you 1 health and a moment when nothing hurts you.").Value;
            HFloat("5. Raven items", "Hugin last chance cost", 50f, "Strength the last chance takes; with less it does not save you.", v => LastChance.Cost = v);
            HFloat("5. Raven items", "Hugin last chance cooldown minutes", 10f, "How long before Hugin can save you again.", v => LastChance.CooldownMinutes = v);
            HFloat("5. Raven items", "Hugin last chance safe seconds", 2f, "How long nothing hurts you after the save.", v => LastChance.SafeSeconds = v);
            HFloat("5. Raven items", "Hugin light cost", 20f, "Strength Hugin's light takes.", v => Power.LightCost = v);
            HFloat("5. Raven items", "Hugin light cooldown seconds", 300f, "Pause between two lights, counted from the start.", v => RavenSkills.LightCooldown = v);
            HFloat("5. Raven items", "Hugin light seconds", 300f, "How long the wisp shines over your head.", v => RavenLight.Seconds = v);
            // 125 gives 1.25 times a torch's reach. Anything under 10 counts as 10, i.e. 0.1.
            HFloat("5. Raven items", "Hugin light radius percent", 125f, "How far the light reaches, against a torch (100 = as a torch). Takes effect on the next light.", v => RavenLight.RangeMultiplier = Mathf.Max(10f, v) / 100f);
            HFloat("5. Raven items", "Hugin light talk chance", 50f, "The chance (%) Hugin says something when you light the wisp.", v => RavenSkills.LightTalkChance = Mathf.Clamp01(v / 100f));
            RavenLight.GameSounds = Hide("5. Raven items", "Hugin light game sounds", true, "The sounds the wisp brings from the game (the torch's and the Wisplight ball's own). Off: the wisp is silent. Takes effect on the next light.").Value;
            // Clamped to 0..200 and turned into a factor: 70 gives 0.7.
            HFloat("5. Raven items", "Hugin light sound volume", 70f, "How loud the wisp's sounds are (switch-on, hum, and the switch-on backwards when it goes out), against the Wisplight's own (100). Takes effect on the next light.", v => RavenLight.SoundVolume = Mathf.Clamp(v, 0f, 200f) / 100f);
            HFloat("5. Raven items", "Hugin light follow lag seconds", 0.6f, "How slowly the wisp catches up with its spot over your head when you move off (0: fixed to it, as before).", v => WispLife.FollowLag = Mathf.Clamp(v, 0f, 3f));
            HFloat("5. Raven items", "Hugin light runes per second", 1.2f, "How many runes drift off the wisp each second (0: none). Takes effect on the next light.", v => RavenLight.RunesPerSecond = Mathf.Clamp(v, 0f, 10f));
            HFloat("5. Raven items", "Hugin leap cost", 50f, 30f, "Strength Hugin's leap takes.", v => Power.LeapCost = v);
            HFloat("5. Raven items", "Hugin leap cooldown minutes at level 1", 30f, "Pause between two leaps at trust level 1, counted from the start.", v => RavenSkills.LeapCooldown = v * 60f);
            HFloat("5. Raven items", "Hugin leap cooldown minutes at top level", 24f, "And at the top level; the levels between in equal steps.", v => RavenSkills.LeapCooldownTop = v * 60f);
            HFloat("5. Raven items", "Hugin leap seconds at level 1", 7.5f, 5f, "How long every jump from the ground goes high and falls do not hurt, at trust level 1. Runs out in the air: the landing hurts as usual.", v => Leap.Seconds = v);
            HFloat("5. Raven items", "Hugin leap seconds at top level", 30f, 20f, "And at the top level (the leap opens at level 4: 19, 23, 26, 30 s by default).", v => Leap.SecondsTop = v);
            HFloat("5. Raven items", "Hugin shadow cost", 60f, "Strength Hugin's shadow takes.", v => Power.ShadowCost = v);
            HFloat("5. Raven items", "Hugin shadow cooldown minutes at level 1", 40f, "Pause between two shadows at trust level 1, counted from the start.", v => RavenSkills.ShadowCooldown = v * 60f);
            HFloat("5. Raven items", "Hugin shadow cooldown minutes at top level", 20f, "And at the top level; the levels between in equal steps.", v => RavenSkills.ShadowCooldownTop = v * 60f);
            HFloat("5. Raven items", "Hugin shadow seconds at level 1", 10f, "How long monsters and other players do not see you, at trust level 1. A swing, a shot or a cast ends it sooner.", v => Shadow.Seconds = v);
            HFloat("5. Raven items", "Hugin shadow seconds at top level", 20f, "And at the top level.", v => Shadow.SecondsTop = v);
            HFloat("5. Raven items", "Hugin dome cost", 60f, "Strength Hugin's dome («Під крилом») takes.", v => Power.DomeCost = v);
            HFloat("5. Raven items", "Hugin dome cooldown minutes at level 1", 10f, "Pause between two domes at the trust level it opens on, counted from the start.", v => RavenSkills.DomeCooldown = v * 60f);
            HFloat("5. Raven items", "Hugin dome cooldown minutes at top level", 7f, "And at the top level; the levels between in equal steps.", v => RavenSkills.DomeCooldownTop = v * 60f);
            HFloat("5. Raven items", "Hugin dome seconds at level 1", 60f, "How long the dome stands at the lowest trust level.", v => Dome.Seconds = v);
            HFloat("5. Raven items", "Hugin dome seconds at top level", 90f, "And at the top level.", v => Dome.SecondsTop = v);
            HFloat("5. Raven items", "Hugin dome radius", 6f, "Meters from the centre to the edge of the dome.", v => Dome.Radius = Mathf.Clamp(v, 2f, 20f));
            // Clamped to 1..10 blows; the dome level below is clamped to 1..7.
            Dome.BossBlows = Mathf.Clamp(Hide("5. Raven items", "Hugin dome boss blows", 3, "How many boss blows (any boss, any damage) the dome takes; it breaks on the last one.").Value, 1, 10);
            Dome.UnlockLevel = Mathf.Clamp(Hide("5. Raven items", "Hugin dome trust level", 3, "The trust level Hugin's dome opens on.").Value, 1, 7);
            // The raw id:level string is passed on as is; RavenAbilities.SetLevels parses it.
            RavenAbilities.SetLevels(Hide("5. Raven items", "Gift unlock levels", "", "Trust levels the gifts open on, to change the built-in ones: id:level, comma-separated (thought, scout, hstrike, light, leap, shadow, hflight; mthought, mstrike, scream, wings, heal, fury, mberserk). Empty: as built in (Hugin 1 thought, scout, beak; 2 light; 3 dome; 4 leap; 5 shadow; 6 flight. Munin 1 thought, claws; 2 scream; 3 wings; 4 heal; 5 fury; 6 the beast).").Value);
            HFloat("5. Raven items", "Flight wing beat speed", 1f, "How fast the game's flying clip plays when a raven flies (the dome, a strike): 1 = as the game has it.", v => ShoulderLife.FlyClipSpeed = Mathf.Clamp(v, 0.2f, 3f));
            // A null read becomes an empty clip name, so later string use does not meet null.
            ShoulderLife.FlyClipName = Hide("5. Raven items", "Flight clip", "HuginFlyAway", "The raven's animation clip used in flight, by name (the log lists them: \"Raven animation clips\"). The game's raven has no looping flight, so the middle of its fly-away clip is played round and round.").Value ?? "";
            ShoulderLife.HoverVanilla = Hide("5. Raven items", "Hover uses game flight", true, "While you dance or lie down the ravens hang in the air above the shoulder: with the game's own wing beats (and no preening up there). Off: the mod's own beats.").Value;
            // Stored as a factor from 0 to 1.5: the default 85 gives 0.85.
            HFloat("5. Raven items", "Flight level percent", 85f, "The game's fly-away clip holds the raven nose-up; this much of that is taken out in flight (100 = flat, 0 = as the clip has it).", v => ShoulderLife.FlyLevel = Mathf.Clamp(v, 0f, 150f) / 100f);
            ShoulderLife.FlyAuto = Hide("5. Raven items", "Flight loop auto", true, "Find whole wing beats in the flight clip by itself and loop them (the percents below are used only when this is off or nothing is found).").Value;
            // Both loop ends are shares of the clip length: defaults 25 and 80 give 0.25 and 0.8.
            // They are clamped separately, so nothing here orders them.
            HFloat("5. Raven items", "Flight clip from percent", 25f, "Where in that clip the loop starts (percent of its length).", v => ShoulderLife.FlyFrom = Mathf.Clamp(v, 0f, 100f) / 100f);
            HFloat("5. Raven items", "Flight clip to percent", 80f, "And where it ends; the part between plays round and round.", v => ShoulderLife.FlyTo = Mathf.Clamp(v, 0f, 100f) / 100f);
            HFloat("5. Raven items", "Hugin strike cost", 25f, "Strength «Удар в очі» takes.", v => Strike.HuginCost = v);
            HFloat("5. Raven items", "Strike flight speed", 12f, "Meters a second a raven flies to its target (a real raven: 12-14).", v => Strike.Speed = Mathf.Clamp(v, 3f, 60f));
            HFloat("5. Raven items", "Strike return speed", 10f, "Meters a second on the way back to the shoulder.", v => Strike.ReturnSpeed = Mathf.Clamp(v, 3f, 60f));
            HFloat("5. Raven items", "Strike series pause seconds", 0.45f, "Between two blows of a series on the same target: up, and dive again.", v => Strike.SeriesGap = Mathf.Clamp(v, 0.1f, 3f));
            HFloat("5. Raven items", "Munin strike reach meters", 8f, "How far from the first target Munin goes on to two more.", v => Strike.MuninReach = Mathf.Clamp(v, 1f, 30f));
            HFloat("5. Raven items", "Munin strike cost", 35f, "Strength «Кігті» takes.", v => Strike.MuninCost = v);
            HFloat("5. Raven items", "Hugin strike cooldown seconds", 45f, "Pause between two strikes of Hugin (trust shortens it, as for other gifts).", v => Strike.HuginCooldown = v);
            HFloat("5. Raven items", "Munin strike cooldown seconds", 60f, "Pause between two strikes of Munin.", v => Strike.MuninCooldown = v);
            HFloat("5. Raven items", "Strike range at training level 1", 30f, "Meters the raven flies to a target at the first training level.", v => Strike.Range = Mathf.Clamp(v, 5f, 200f));
            HFloat("5. Raven items", "Strike range at training level 20", 100f, "And at the top training level; the levels between in equal steps.", v => Strike.RangeTop = Mathf.Clamp(v, 5f, 200f));
            HFloat("5. Raven items", "Strike boss cap percent Hugin", 3f, "One flight of Hugin takes at most this share of a boss's health.", v => Strike.BossCapHugin = Mathf.Clamp(v, 0f, 100f) / 100f);
            HFloat("5. Raven items", "Strike boss cap percent Munin", 5f, "One flight of Munin takes at most this share of a boss's health.", v => Strike.BossCapMunin = Mathf.Clamp(v, 0f, 100f) / 100f);
            HFloat("5. Raven items", "Strike training bonus percent per level", 3f, "Each training level above the first adds this to the blow.", v => Strike.TrainPct = v);
            HFloat("5. Raven items", "Strike trust bonus percent per level", 5f, "Each trust level above the first adds this to the blow.", v => Strike.TrustPct = v);
            HFloat("5. Raven items", "Strike fed bonus percent", 20f, "A raven fed lately strikes this much harder.", v => Strike.FedPct = v);
            HFloat("5. Raven items", "Strike fed minutes", 10f, "How long after feeding the bonus lasts.", v => Strike.FedMinutes = v);
            // A stored 10 is rewritten to 20.
            HFloat("5. Raven items", "Strike crit bonus percent", 20f, 10f, "Points of crit chance added to the training's own (with the training and trust at the top: Hugin 70%, Munin 90%).", v => Strike.CritBonus = v);
            HFloat("5. Raven items", "Strike miss refund percent", 50f, "A strike that reached nobody gives back this share of its strength and lets off this share of its pause.", v => Strike.MissRefund = Mathf.Clamp(v, 0f, 100f) / 100f);
            HFloat("5. Raven items", "Strike crit percent per trust level", 5f, "Points of crit chance for each trust level above the first.", v => Strike.CritPerTrust = v);
            HFloat("5. Raven items", "Hugin shadow strike multiplier", 3f, "The first hit from the shadow deals this many times the damage (Path of Valheiman's sneak attack passives add on top).", v => Shadow.StrikeMultiplier = Mathf.Max(1f, v));
            Shadow.Stun = Hide("5. Raven items", "Hugin shadow strike staggers", true, "The first hit from the shadow also staggers the enemy.").Value;
            // 80 gives 0.8; kept between 0.05 and 1, so the player's own shape never disappears
            // fully.
            HFloat("5. Raven items", "Hugin shadow self opacity percent", 80f, 60f, "How solid you see your own dark shape in the shadow (others do not see you at all). 100 = not see-through.", v => Shadow.SelfOpacity = Mathf.Clamp(v, 5f, 100f) / 100f);
            Shadow.FoolsBosses = Hide("5. Raven items", "Hugin shadow fools bosses", false, "Bosses do not see you in the shadow either (and take the strike).").Value;
            HFloat("5. Raven items", "Hugin leap height", 12.5f, 25f, "Meters a jump throws you up.", v => Leap.Height = v);
            HFloat("5. Raven items", "Hugin leap forward meters", 30f, "Jumping on the run: about how far ahead you land (an arc up and forward). Standing still you go straight up. 0 = always straight up.", v => Leap.Forward = v);
            string wispCol = Hide("5. Raven items", "Hugin light wisp color", "#FFEDB3", "Color of the wisp over your head, as #RRGGBB (the Wisplight's own is blue, about #6EC8FF). Takes effect on the next light.").Value;
            Color wispColC;
            if (ColorUtility.TryParseHtmlString(wispCol, out wispColC)) RavenLight.WispColor = wispColC;
            // Clamped to 0..1 and read once; the description says it takes effect on the next
            // light.
            RavenLight.WispOpacity = Mathf.Clamp01(Hide("5. Raven items", "Hugin light wisp opacity", 0.7f, "How solid the wisp looks: 1 = as the Wisplight, 0.7 = 30% see-through, 0 = invisible (the light stays). Takes effect on the next light.").Value);
            HFloat("5. Raven items", "Munin wings cost", 30f, "Strength Munin's wings take.", v => Power.WingsCost = v);
            HFloat("5. Raven items", "Munin wings cooldown minutes at level 1", 20f, "Pause between two wings at trust level 1.", v => RavenSkills.WingsCooldown = v * 60f);
            HFloat("5. Raven items", "Munin wings cooldown minutes at top level", 10f, "And at the top level.", v => RavenSkills.WingsCooldownTop = v * 60f);
            HFloat("5. Raven items", "Munin wings seconds at level 1", 20f, "How long you run faster at trust level 1.", v => Wings.Seconds = v);
            HFloat("5. Raven items", "Munin wings seconds at top level", 40f, "And at the top level.", v => Wings.SecondsTop = v);
            HFloat("5. Raven items", "Munin wings speed percent", 50f, "How much faster you move.", v => Wings.SpeedPercent = v);
            HFloat("5. Raven items", "Munin wings run stamina percent", 30f, "How much less stamina running costs while the wings carry you.", v => Wings.RunStaminaPercent = v);
            HFloat("5. Raven items", "Munin heal cost", 40f, "Strength Munin's healing takes.", v => Power.HealCost = v);
            HFloat("5. Raven items", "Munin heal cooldown minutes at level 1", 30f, "Pause between two healings at trust level 1.", v => RavenSkills.HealCooldown = v * 60f);
            HFloat("5. Raven items", "Munin heal cooldown minutes at top level", 10f, "And at the top level.", v => RavenSkills.HealCooldownTop = v * 60f);
            HFloat("5. Raven items", "Munin heal seconds", 10f, "How long the healing takes to bring you to full health, like a mead.", v => RavenHeal.Seconds = v);
            Shoulder.HuginBone = Hide("5. Raven items", "Hugin bone", "RightShoulder", "The character bone Hugin sits on.").Value;
            Shoulder.MuninBone = Hide("5. Raven items", "Munin bone", "LeftShoulder", "The character bone Munin sits on.").Value;
            _shoulderScale = Hide("5. Raven items", "Shoulder scale", 0.3f, "Size of the ravens on the shoulders, against the real Hugin (1 = full size). Easiest to pick in game: raven shoulder <size> [x y z [rx ry rz]].");
            _shoulderOff = new ConfigEntry<float>[] { Hide("5. Raven items", "Shoulder offset X", 0.14f, "Meters sideways from the shoulder bone, outwards (Hugin to the right, Munin to the left)."), Hide("5. Raven items", "Shoulder offset Y", 0.05f, "Meters up from the shoulder bone."), Hide("5. Raven items", "Shoulder offset Z", 0f, "Meters forward from the shoulder bone.") };
            _shoulderRot = new ConfigEntry<float>[] { Hide("5. Raven items", "Shoulder rotation X", 0f, "Degrees, if the ravens sit crooked."), Hide("5. Raven items", "Shoulder rotation Y", 180f, "Degrees (180: the raven model faces forward)."), Hide("5. Raven items", "Shoulder rotation Z", 0f, "Degrees.") };
            _huginTilt = Hide("5. Raven items", "Hugin tilt", 0f, "Degrees Hugin leans sideways, away from the head (negative: towards it). Easiest to pick in game: raven tilt <munin> [hugin].");
            _muninTilt = Hide("5. Raven items", "Munin tilt", 0f, "Degrees Munin leans sideways, away from the head (negative: towards it).");
            // The tilts are read once. Later changes arrive through SaveTilt, not through a change
            // handler.
            Shoulder.HuginTilt = _huginTilt.Value; Shoulder.MuninTilt = _muninTilt.Value;
            LandPanel.Saved = Hide("5. Raven items", "Landing tuning v2", "", "Written by the test window's «Посадка» tab (console: raven test, button «Зберегти»). Empty: as built in.");
            // The saved string is unpacked once at start.
            LandPanel.Unpack(LandPanel.Saved.Value);
            WingKeys.Load(); TakeoffKeys.Load(); RavenMotor.Load(); PerchTurn.Load(); FlightTemplates.Load(); SitTemplates.Load(); SitSystem.Load();
            BlackBox.Key = Hide("5. Raven items", "Flight black box key", KeyCode.None, "For testing (admins): saves the last 15 s of your ravens' flight (a file in config/RavenWatch/rec and a replay in the test window, tab «Політ»). It only listens: the key still works for the game and other mods. None: off.").Value;
            Outing.On = Config.Bind("5. Raven items", "Raven outings", true, "«Адаптивні ворони»: now and then a raven leaves the shoulder to stretch its wings (flies along behind you or circles above), then comes back. Never underground, under a roof or in a fight.").Value;
            HFloat("5. Raven items", "Raven outings check from minutes", 20f, "The animation director looks whether the ravens may stretch their wings once in a random while between this...", v => AnimDirector.OutingMinMinutes = Mathf.Clamp(v, 1f, 240f));
            HFloat("5. Raven items", "Raven outings check to minutes", 30f, "...and this many minutes; then a coin toss (see the chance) decides.", v => AnimDirector.OutingMaxMinutes = Mathf.Clamp(v, 1f, 240f));
            HFloat("5. Raven items", "Raven outings chance percent", 50f, "The chance an outing begins at each such look. With both ravens on the shoulders, half the time both go, circling opposite ways.", v => AnimDirector.OutingChance = Mathf.Clamp01(v / 100f));
            // A stored 8 is rewritten to 10; the result is kept within 0..60 s.
            HFloat("5. Raven items", "Shoulder arrival delay seconds", 10f, 8f, "After you enter the world (or come back from death) the ravens fly to your shoulders only this many seconds after the world around you has loaded (a loading screen or teleport holds the count), so the game and other mods are done first. Their gifts open once each has landed.", v => Shoulder.ArriveDelay = Mathf.Clamp(v, 0f, 60f));
            // The comma-separated emote list is passed raw; Shoulder.SetHoverEmotes splits it.
            Shoulder.SetHoverEmotes(Hide("5. Raven items", "Hover during emotes", "dance,relax,rest", "Emotes during which the ravens leave the shoulder and hover above it, beating their wings, then sit back down. Sleeping in a bed also makes them fly clear; sitting (on the ground or a chair) only with 'sit' in the list. Comma-separated: wave, sit, challenge, cheer, nonono, thumbsup, point, blowkiss, bow, cower, cry, despair, flex, comehere, headbang, kneel, laugh, roar, shrug, dance, relax, toast, rest, vibe, loveyou, count.").Value);
            EyeGlow.SetList(Hide("5. Raven items", "Eye glow by trust level", "5, 30, 30, 47.5, 65, 82.5, 100, 130", "How brightly the shoulder ravens' eyes glow, in percent of the game's own: for a raven not yet woken, then for trust level 1, 2 ... 7. Comma-separated; a level past the list takes the last value. Try live: raven eyes <percent>.").Value);
            Outfits.VanillaOnly = Config.Bind("5. Raven items", "Outfits only from the game", true, "The book's outfit page offers only the game's own head pieces; off: those added by other mods too.").Value;
            Float("5. Raven items", "Book of ravens size percent", 90f, "How big the Book of ravens window is, against the game's own interface scale. It shrinks by itself when it would not fit the screen.", v => RavenBook.SizePct = Mathf.Clamp(v, 40f, 200f));
            HFloat("5. Raven items", "Perch strength per day", 30f, "A raven sitting on a perch (built with the hammer; E sends Hugin, Shift+E Munin) gathers strength up to the perch's own day norm; this is the norm of a perch that names none. Under a bare roof the norm comes in over a game day, comfort speeds it up, out in the open and not cosy it is 80% slower.", v => Perches.DailyCap = Mathf.Clamp(v, 0f, 1000f));
            Perches.FromFiles = Hide("5. Raven items", "Perches from workshop files", false, "For testing only: perches made in the Workshop (config/RavenWatch/models, marked for the mod) join the hammer too when the world loads. Other players do not have them, so leave it off on a server.").Value;
            Outfits.TuningWanted = Hide("5. Raven items", "Outfits all for tuning", false, "For server admins only: on, the outfit page opens every piece that can sit on a raven, also those not yet tuned, and every thing for a raven saved in the Workshop (back, neck, legs), with the fitting buttons; off: only the finished pieces, opened by trust.").Value;
            // Shoulder placement is built from the bound entries, x, y and z from indexes 0, 1 and
            // 2.
            Shoulder.Scale = _shoulderScale.Value;
            Shoulder.Offset = new Vector3(_shoulderOff[0].Value, _shoulderOff[1].Value, _shoulderOff[2].Value);
            Shoulder.Rotation = new Vector3(_shoulderRot[0].Value, _shoulderRot[1].Value, _shoulderRot[2].Value);
            // Both item descriptions are built once from the statics as set above, so later
            // setting changes do not reach them. For example, the default light range 1.25 shows
            // as 25 and 300 s of light shows as 5 minutes.
            RavenItem.HuginDescription = "Ворон думки. Правий клік у сумці — і він сяде тобі на праве плече (пояс лишається вільним). Має одне випадкове благо й один тягар.\n\nДари — у круговому меню (<color=orange>G</color> → Ворони):\n" +
                "• Думка Хугіна: коментар про твої останні хвилини.\n" +
                "• Розвідка: відкриває мапу довкола й позначає ворогів.\n" +
                "• Світло Хугіна: над головою світляк, що світить на " + Mathf.RoundToInt(RavenLight.RangeMultiplier * 100f - 100f) + "% ширше за смолоскип, " + Mathf.RoundToInt(RavenLight.Seconds / 60f) + " хв.\n" +
                "• Останній шанс (пасивний ефект): смертельний удар лишає тобі 1 здоров'я, і " + Mathf.RoundToInt(LastChance.SafeSeconds) + " с ніщо не ранить. −" + Mathf.RoundToInt(LastChance.Cost) + " сили, раз на " + Mathf.RoundToInt(LastChance.CooldownMinutes) + " хв.\n" +
                "• Злет Хугіна: підкидає на " + Mathf.RoundToInt(Leap.Height) + " м угору; " + Mathf.RoundToInt(Leap.Seconds) + " с кожен стрибок такий, а падіння не шкодить.";
            // Fury.Multiplier 1.35 shows as 35; every number in the text is rounded to whole
            // units.
            RavenItem.MuninDescription = "Ворон пам'яті. Правий клік у сумці — і він сяде тобі на ліве плече (пояс лишається вільним). Має одне випадкове благо й один тягар.\n\nДари — у круговому меню (<color=orange>G</color> → Ворони):\n" +
                "• Крик: вороги поруч втрачають рівновагу.\n" +
                "• Лють: удари, натяг лука й перезарядка арбалета на " + Mathf.RoundToInt((Fury.Multiplier - 1f) * 100f) + "% швидші протягом " + Mathf.RoundToInt(Fury.Seconds) + " с.\n" +
                "• Попутний вітер: +" + Mathf.RoundToInt(Wings.SpeedPercent) + "% до швидкості руху на " + Mathf.RoundToInt(Wings.Seconds) + " с.\n" +
                "• Зцілення Муніна: як випита медовуха, за " + Mathf.RoundToInt(RavenHeal.Seconds) + " с відновлює здоров'я до повного, не більше.";
        }

        /// <summary>
        /// Binds the trust, satiety, order and ritual settings into tuning.cfg with the same
        /// pattern. The ritual heads and the two food lists default to the values already held by
        /// Trust.
        /// </summary>
        void BindTrust()
        {
            var heads = Hide("7. Trust", "Ritual heads", Trust.Heads, "What each ritual at the Sacrificial stones asks for: the first wakes a raven just bought, each next one raises its level. TrophyName:count, comma-separated; the number of entries is the top level.");
            // A stored value equal to either of these two exact lists is replaced by the built-in
            // list; any other list the user wrote is kept.
            if (heads.Value == "TrophyTheElder:4,TrophyBonemass:3,TrophyDragonQueen:3,TrophyGoblinKing:3,TrophySeekerQueen:3,TrophyFader:3"
                || heads.Value == "TrophyEikthyr:3,TrophyTheElder:4,TrophyBonemass:3,TrophyDragonQueen:3,TrophyGoblinKing:3,TrophySeekerQueen:3,TrophyFader:3")
                heads.Value = Trust.Heads;
            Trust.Heads = heads.Value;
            Trust.HuginFoods = Hide("7. Trust", "Hugin foods", Trust.HuginFoods, "What Hugin eats and the trust it gives a hungry raven: ItemName:points or ItemName:points:class (1 Meadows .. 5 Ashlands; satiety = 10 + 5 × class; without a class it is taken from a built-in table), comma-separated. Trust 1–2 accepts classes 1–3, trust 3–5 classes 2–4, trust 6–7 classes 2–5. Other classes are refused without consuming the item.").Value;
            Trust.MuninFoods = Hide("7. Trust", "Munin foods", Trust.MuninFoods, "What Munin eats and the trust it gives. The same trust-level class limits apply: levels 1–2 accept classes 1–3, levels 3–5 classes 2–4, and levels 6–7 classes 2–5. Other classes are refused without consuming the item.").Value;
            HFloat("7. Trust", "Strength at level 1", 100f, "A raven's most strength at the first level of trust.", v => Trust.MinStrength = v);
            HFloat("7. Trust", "Strength at the top level", 300f, "And at the last; the levels between share the difference equally.", v => Trust.MaxStrength = v);
            // At least 1 point, so each level has a positive cost.
            HFloat("7. Trust", "Points per level", 100f, "Trust from level 1 to 2; every next level takes this much more.", v => Trust.PerLevelPoints = Mathf.Max(1f, v));
            HFloat("7. Trust", "Deeds: own side share", 0.5f, "Of what a deed gives in strength, this share comes as trust to the raven of that side (Hugin: peace, Munin: fight).", v => Trust.DeedOwnShare = v);
            HFloat("7. Trust", "Deeds: other side share", 0.35f, "And this share to the other worn raven: both learn from both lives.", v => Trust.DeedOtherShare = v);
            HFloat("7. Trust", "Deeds: daily limit", 40f, "Most trust a raven gets from deeds in one game day.", v => Trust.DeedDailyCap = v);
            HFloat("7. Trust", "Trust per thought", 1f, "Trust the raven gets each time you ask its thought (a talk together). Counts toward the daily limit of deeds.", v => Trust.TalkTrust = v);
            HFloat("7. Trust", "Trust from thoughts: daily limit", 10f, "Most trust a raven gets from thoughts in one game day.", v => Trust.TalkDailyCap = v);
            HFloat("7. Trust", "Trust per order", 1f, "Trust the raven gets for each order it flies (play together). Counts toward the daily limit of deeds.", v => Trust.OrderTrust = v);
            HFloat("7. Trust", "Trust from orders: daily limit", 8f, "Most trust a raven gets from orders in one game day.", v => Trust.OrderDailyCap = v);
            HFloat("7. Trust", "Lost on death", 20f, "Points both worn ravens lose when you die.", v => Trust.DeathLoss = v);
            // A stored 5 is rewritten to 30; then 30 becomes a 0.30 share of the bar.
            HFloat("7. Trust", "Lost when taken off percent", 30f, 5f, "Share of the current level's bar lost when you take the raven off the shoulder.", v => Trust.TakeOffLoss = v / 100f);
            HFloat("7. Trust", "Lost per hungry day", 10f, 5f, "Trust a worn raven loses per game day spent starving (satiety 0).", v => Trust.HungryLossPerDay = v);
            HFloat("7. Trust", "Starving strike damage cut percent", 50f, "At satiety 0 the raven droops on the shoulder and its strike (Удар в очі / Кігті) does this much less damage.", v => Trust.StarveStrikePct = Mathf.Clamp(v, 0f, 100f));
            HFloat("7. Trust", "Trust from food: daily limit", 24f, "Most trust a raven gets from food in one game day.", v => Trust.FoodDailyCap = Mathf.Max(0f, v));
            // A stored 60 is rewritten to 30; negative values count as 0.
            HFloat("7. Trust", "Satiety lost per game day", 30f, 60f, "Satiety (0–100) a raven loses by itself in one game day.", v => Satiety.PerDay = Mathf.Max(0f, v));
            HFloat("7. Trust", "Satiety per gift percent", 30f, "Every gift used takes this share of its strength cost off the raven's satiety.", v => Satiety.GiftShare = Mathf.Max(0f, v) / 100f);
            HFloat("7. Trust", "Order strength cost", 1f, "Strength an order costs (beside, circling, a trick, the chase).", v => Orders.Cost = Mathf.Max(0f, v));
            HFloat("7. Trust", "Order scouting strength cost", 10f, "Strength the scouting order costs.", v => Orders.ScoutCost = Mathf.Max(0f, v));
            HFloat("7. Trust", "Order satiety: beside or circling", 3f, "Satiety the order to fly beside you or circle over you takes (it lasts 5 minutes).", v => Orders.HungerStay = Mathf.Max(0f, v));
            HFloat("7. Trust", "Order satiety: a trick", 1.5f, "Satiety one trick takes.", v => Orders.HungerTrick = Mathf.Max(0f, v));
            HFloat("7. Trust", "Order satiety: the chase", 6f, "Satiety the chase takes from each raven.", v => Orders.HungerChase = Mathf.Max(0f, v));
            HFloat("7. Trust", "Hungry gift cost multiplier", 1.5f, "Gifts cost this many times more strength when the raven is hungry (satiety 15 or less).", v => Satiety.HungryCostMul = Mathf.Max(1f, v));
            HFloat("7. Trust", "Starving gift cost multiplier", 2f, "And at satiety 0.", v => Satiety.StarveCostMul = Mathf.Max(1f, v));
            HFloat("7. Trust", "Fed strength gain multiplier", 1.25f, "Strength comes this many times faster while the raven is fed (satiety 41–80). When hungry (15 or less) none comes.", v => Satiety.FedGainMul = Mathf.Max(0f, v));
            HFloat("7. Trust", "Stuffed strike damage cut percent", 25f, "Above satiety 80 the raven is stuffed: it does not fly about on its own and strikes this much weaker.", v => Satiety.StuffedStrikePct = Mathf.Clamp(v, 0f, 100f));
            HFloat("7. Trust", "Favourite food fill multiplier", 1.5f, "Each raven has its own hidden favourite food: it fills this many times more.", v => Satiety.FavFillMul = Mathf.Max(1f, v));
            // The one value drives two multipliers, trust and fed time; both are at least 1.
            HFloat("7. Trust", "Favourite food trust multiplier", 2f, "And gives this many times more trust (and the fed strike bonus lasts as many times longer).", v => { Satiety.FavTrustMul = Mathf.Max(1f, v); Satiety.FavFedMul = Satiety.FavTrustMul; });
            HFloat("7. Trust", "Hungry steal minutes", 5f, "A hungry raven (satiety 15 or less) helps itself from your bag this often.", v => Satiety.StealMinutes = Mathf.Max(1f, v));
            HFloat("7. Trust", "Hungry coin steal chance percent", 25f, "Chance that, when it steals, it also takes coins.", v => Satiety.CoinChance = Mathf.Clamp(v, 0f, 100f));
            // Rounded to whole coins, not below 0.
            HFloat("7. Trust", "Hungry coin steal amount", 100f, "Coins taken at once (all of them, if you have fewer).", v => Satiety.CoinTake = Mathf.Max(0, Mathf.RoundToInt(v)));
            HFloat("7. Trust", "Munin corpse peck chance percent", 50f, "A hungry Munin (satiety 40 or less) may peck at what you kill (at most once a minute).", v => Satiety.CorpseChance = Mathf.Clamp(v, 0f, 100f));
            HFloat("7. Trust", "Munin corpse peck satiety", 8f, "Satiety a peck at a kill gives Munin.", v => Satiety.CorpseFill = Mathf.Max(0f, v));
            HFloat("7. Trust", "Starving peck minutes", 30f, "A starving raven pecks you this often (never when your health is this low or lower).", v => Trust.StarvePeckMinutes = Mathf.Max(1f, v));
            HFloat("7. Trust", "Starving peck damage", 10f, "Health a starving raven's peck takes.", v => Trust.StarvePeckDamage = Mathf.Max(0f, v));
            HFloat("7. Trust", "Shy raven check minutes", 10f, "At trust levels 1 and 2 the raven may fly off: this often it decides.", v => Trust.WanderCheckMinutes = Mathf.Max(1f, v));
            // Index 0 of the wander arrays is trust level 1, and index 1 is level 2.
            HFloat("7. Trust", "Shy raven chance percent at level 1", 45f, "Chance a level 1 raven flies off at each check.", v => Trust.WanderChance[0] = Mathf.Clamp01(v / 100f));
            HFloat("7. Trust", "Shy raven chance percent at level 2", 15f, "Chance a level 2 raven flies off at each check (0: it stays).", v => Trust.WanderChance[1] = Mathf.Clamp01(v / 100f));
            HFloat("7. Trust", "Shy raven away minutes min", 3f, "Shortest time a level 1 raven stays away.", v => Trust.WanderMinMinutes[0] = v);
            HFloat("7. Trust", "Shy raven away minutes max", 6f, "Longest time a level 1 raven stays away.", v => Trust.WanderMaxMinutes[0] = v);
            HFloat("7. Trust", "Shy raven away minutes min at level 2", 2f, "Shortest time a level 2 raven stays away.", v => Trust.WanderMinMinutes[1] = v);
            HFloat("7. Trust", "Shy raven away minutes max at level 2", 4f, "Longest time a level 2 raven stays away.", v => Trust.WanderMaxMinutes[1] = v);
            HFloat("7. Trust", "Waking away seconds", 60f, "After the waking ritual the raven flies to Odin for this long.", v => Trust.WakeAwaySeconds = v);
            HFloat("7. Trust", "Ritual away minutes", 30f, "After every later ritual the raven flies to Odin for this long and comes back grown.", v => Trust.RitualAwaySeconds = v * 60f);
            // Also calls Shoulder.Redraw, so the size change reaches ravens already sitting. A
            // stored 70 is rewritten to 56; 56 gives 0.56, clamped between 10 and 100 percent.
            HFloat("7. Trust", "Raven size at level 1 percent", 56f, 70f, "How big a raven of trust level 1 (or asleep) sits on the shoulder, against the top level; it grows by the same step at every level.", v => { Shoulder.SmallestShare = Mathf.Clamp(v, 10f, 100f) / 100f; Shoulder.Redraw(); });
            HFloat("7. Trust", "Stranger peck minutes", 1f, 5f, "A raven worn by someone other than whoever woke it pecks them this often.", v => Trust.PeckMinutes = v);
            HFloat("7. Trust", "Stranger peck damage", 10f, "How much health a peck takes (never when the wearer has this much or less).", v => Trust.PeckDamage = v);
            Guide.Enabled = Config.Bind("7. Trust", "Guide raven", true, "A crimson raven, the Guide, comes to explain the raven items: after buying, after waking, when outfits open. Each once per character, once talked to (E).").Value;
            // At least one minute: 12 gives 720 s.
            Guide.RetrySeconds = Mathf.Max(1f, Hide("7. Trust", "Guide repeat minutes", 12f, "If you do not talk to the Guide, he comes again after this many minutes.").Value) * 60f;
            HFloat("7. Trust", "Ritual range", 25f, "Meters from the Sacrificial stones (where the boss trophies are left) the ritual works.", v => Trust.RitualRange = v);
        }

        /// <summary>
        /// Applies the tilt to Shoulder at once. It persists only when the entries exist; before
        /// BindRavenItem has bound them they are null, and only the live values change.
        /// </summary>
        internal void SaveTilt(float hugin, float munin)
        {
            Shoulder.HuginTilt = hugin; Shoulder.MuninTilt = munin;
            if (_huginTilt == null) return;
            _huginTilt.Value = hugin; _muninTilt.Value = munin;
        }

        /// <summary>
        /// Same pattern as SaveTilt: the live shoulder placement changes at once, and the entries
        /// are written only after they have been bound.
        /// </summary>
        internal void SaveShoulder(float scale, Vector3 off, Vector3 rot)
        {
            Shoulder.Scale = scale; Shoulder.Offset = off; Shoulder.Rotation = rot;
            if (_shoulderScale == null) return;
            _shoulderScale.Value = scale;
            _shoulderOff[0].Value = off.x; _shoulderOff[1].Value = off.y; _shoulderOff[2].Value = off.z;
            _shoulderRot[0].Value = rot.x; _shoulderRot[1].Value = rot.y; _shoulderRot[2].Value = rot.z;
        }

        /// <summary>
        /// Overload with a plain description and no value range.
        /// </summary>
        internal ConfigEntry<T> Hide<T>(string sec, string key, T def, string desc)
        { return Hide(sec, key, def, new ConfigDescription(desc, null)); }

        /// <summary>
        /// Created on the first Hide call. It holds the hidden settings separately from the main
        /// config file.
        /// </summary>
        ConfigFile _tuning;
        /// <summary>
        /// The main file's unbound entries, section and key mapped to raw text. Hide takes values
        /// out of it as it binds.
        /// </summary>
        Dictionary<ConfigDefinition, string> _mainOrphans;
        /// <summary>
        /// Tells SaveMovedSettings that at least one value was carried over since the last save.
        /// </summary>
        bool _orphansMoved;

        /// <summary>
        /// Binds a setting in tuning.cfg. If the main config file still holds an unbound entry with
        /// the same section and key, Hide copies that raw value over and removes it from the main
        /// file's orphans. Example: an orphaned main-file value of 20 makes the tuning entry 20
        /// instead of its default, and the main file no longer keeps it once saved.
        /// </summary>
        internal ConfigEntry<T> Hide<T>(string sec, string key, T def, ConfigDescription desc)
        {
            if (_tuning == null)
            {
                string dir = Path.Combine(BepInEx.Paths.ConfigPath, Name);
                // A failure to create the folder is ignored here; creating the ConfigFile below
                // then reports its own failure.
                try { Directory.CreateDirectory(dir); } catch (Exception) { }
                // The true argument makes BepInEx write the file as soon as it is created.
                _tuning = new ConfigFile(Path.Combine(dir, "tuning.cfg"), true);
                // OrphanedEntries is not public, so it is read by reflection. If that fails, no
                // values are carried over and the defaults apply.
                try { _mainOrphans = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries").GetValue(Config, null) as Dictionary<ConfigDefinition, string>; }
                catch (Exception e) { Logger.LogWarning("Could not read the old settings for tuning.cfg: " + e.Message); }
            }
            ConfigEntry<T> entry = _tuning.Bind(sec, key, def, desc);
            var id = new ConfigDefinition(sec, key);
            string saved;
            if (_mainOrphans != null && _mainOrphans.TryGetValue(id, out saved))
            {
                // A value that does not parse for the entry's type is dropped and the default
                // stays. The orphan is still removed either way.
                try { entry.SetSerializedValue(saved); } catch (Exception) { }
                _mainOrphans.Remove(id);
                _orphansMoved = true;
            }
            return entry;
        }

        /// <summary>
        /// Saves both files once after carry-over, so the moved values leave the main file and are
        /// stored in tuning.cfg. The flag is cleared before saving, and a save error is only
        /// logged.
        /// </summary>
        void SaveMovedSettings()
        {
            if (!_orphansMoved) return;
            _orphansMoved = false;
            try { Config.Save(); if (_tuning != null) _tuning.Save(); }
            catch (Exception e) { Logger.LogWarning("Could not save the moved settings: " + e.Message); }
        }

        /// <summary>
        /// Hidden float whose one stored value is replaced before use: a value approximately equal
        /// to oldDef becomes def. For example, with (60, 70) a stored 70 becomes 60 and a stored 55
        /// is kept. The setter runs now and again on each change.
        /// </summary>
        void HFloat(string sec, string key, float def, float oldDef, string desc, Action<float> set)
        {
            ConfigEntry<float> e = Hide(sec, key, def, desc);
            if (Mathf.Approximately(e.Value, oldDef)) e.Value = def;
            set(e.Value);
            e.SettingChanged += (o, ev) => set(e.Value);
        }

        /// <summary>
        /// Hidden float: the setter runs on the bound value now and after each change, so the
        /// static and the file stay in step.
        /// </summary>
        void HFloat(string sec, string key, float def, string desc, Action<float> set)
        {
            ConfigEntry<float> e = Hide(sec, key, def, desc);
            set(e.Value);
            e.SettingChanged += (o, ev) => set(e.Value);
        }

        /// <summary>
        /// Same as the hidden overload with oldDef, but bound in the main config file.
        /// </summary>
        void Float(string sec, string key, float def, float oldDef, string desc, Action<float> set)
        {
            ConfigEntry<float> e = Config.Bind(sec, key, def, desc);
            if (Mathf.Approximately(e.Value, oldDef)) e.Value = def;
            set(e.Value);
            e.SettingChanged += (o, ev) => set(e.Value);
        }

        /// <summary>
        /// Same as the hidden overload, but bound in the main config file.
        /// </summary>
        void Float(string sec, string key, float def, string desc, Action<float> set)
        {
            ConfigEntry<float> e = Config.Bind(sec, key, def, desc);
            set(e.Value);
            e.SettingChanged += (o, ev) => set(e.Value);
        }

        /// <summary>
        /// Asks the composer for a thought over the reactive look-back window (default 20 min, 1200
        /// s) and passes this raven's recent tags so topics vary. The new tag is appended and the
        /// list trimmed to the last three. A null result or an exception falls back to the player's
        /// name, a comma and a random title phrase.
        /// </summary>
        internal string ComposeThought(Player p, bool munin)
        {
            List<string> recent = _thoughtTopics[munin ? 1 : 0];
            try
            {
                Composer.Remark r = Composer.ComposeThought(_phraseDir, p, munin, recent, Mathf.Max(1f, _reactiveLookBack.Value) * 60f);
                if (r != null)
                {
                    recent.Add(r.Tag);
                    while (recent.Count > 3) recent.RemoveAt(0);
                    return r.Title;
                }
            }
            catch (Exception e)
            {
                Logger.LogWarning((munin ? "Мунін" : "Хугін") + "'s thought failed: " + e.Message);

            }
            return p.GetPlayerName() + ", " + Phrases.Pick(_phraseDir, munin, true);
        }

        /// <summary>
        /// Exceptions are logged and turned into null, so callers must handle a null line.
        /// </summary>
        internal string ComposeMemory(Player p, bool munin)
        {
            try { return Composer.ComposeMemory(_phraseDir, p, munin); }
            catch (Exception e) { Logger.LogWarning((munin ? "Мунін" : "Хугін") + "'s memory failed: " + e.Message); return null; }
        }

        /// <summary>
        /// Percent chance, 0..100, that Munin makes the planned visit; it is read live from the
        /// setting.
        /// </summary>
        internal int MuninChance
        {
            get { return _muninChance.Value; }
        }

        /// <summary>
        /// Like ComposeMemory: a failure is logged with the tag and returns null.
        /// </summary>
        internal string ComposeTagged(Player p, bool munin, string tag)
        {
            try { return Composer.ComposeTag(_phraseDir, p, munin, tag); }
            catch (Exception e) { Logger.LogWarning("Raven line [" + tag + "] failed: " + e.Message); return null; }
        }

        /// <summary>
        /// Removes two keys of the section 4. Experimental from the main file's orphaned entries.
        /// It saves only if one of them was present; any reflection or save error is logged and
        /// ignored.
        /// </summary>
        void DropOldSharedKeys()
        {
            try
            {
                var orphans = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries").GetValue(Config, null) as Dictionary<ConfigDefinition, string>;
                if (orphans == null) return;
                bool changed = orphans.Remove(new ConfigDefinition("4. Experimental", "Shared ravens"));
                changed |= orphans.Remove(new ConfigDefinition("4. Experimental", "Shared ravens map pin"));
                if (changed) Config.Save();
            }
            catch (Exception e) { Logger.LogWarning("Could not drop the old shared ravens setting: " + e.Message); }
        }

        /// <summary>
        /// Copies a config file under another name into place only when the current one does not
        /// exist, then reloads so the binds in Awake read its values. The phrase folder is moved
        /// only when the new folder is absent, so nothing existing is overwritten.
        /// </summary>
        void Migrate()
        {
            try
            {
                string oldFile = Path.Combine(BepInEx.Paths.ConfigPath, "valsarel.weldavex.cfg");
                if (File.Exists(oldFile) && !File.Exists(Config.ConfigFilePath))
                {
                    File.Copy(oldFile, Config.ConfigFilePath);
                    Config.Reload();
                }
                string oldDir = Path.Combine(BepInEx.Paths.ConfigPath, "WeldaVex");
                string newDir = Path.Combine(BepInEx.Paths.ConfigPath, Name);
                if (Directory.Exists(oldDir) && !Directory.Exists(newDir)) Directory.Move(oldDir, newDir);
            }
            catch (Exception e) { Logger.LogWarning("Could not move the old WeldaVex settings: " + e.Message); }
        }

        /// <summary>
        /// The diary keeps events for the longer of the two look-back windows plus a minute:
        /// defaults 600 s and 1200 s give 1260 s.
        /// </summary>
        void UpdateKeep()
        {
            Diary.KeepSeconds = Mathf.Max(Diary.WindowSeconds, Mathf.Max(1f, _reactiveLookBack.Value) * 60f) + 60f;
        }

        /// <summary>
        /// Clears the pending raven, the quick line timer, and the admin window target and status.
        /// It also resets the per-session state of skills, diary, mutes, shared ravens and groups.
        /// </summary>
        internal void ResetSession()
        {
            RemoveOurTexts();
            _quipEndsAt = 0f;
            _quipRaven = null;
            RavenSkills.Reset();
            Diary.Reset();
            Mute.ResetClient();
            Shared.Reset();
            Group.ResetClient();
            _windowOpen = false;
            _status = "";
            _targetUid = 0;
            _targetName = "";
        }

        internal void Log(string message) { Logger.LogInfo(message); }

        /// <summary>
        /// True for the host or a local admin, or when the server has reported admin rights through
        /// Mute. False when there is no network instance.
        /// </summary>
        internal static bool IsLocalAdmin()
        {
            return global::ZNet.instance != null && (global::ZNet.instance.LocalPlayerIsAdminOrHost() || Mute.AdminByServer);
        }

        /// <summary>
        /// Test path: a quick raven comes to the local player at once, without the server. Its line
        /// is composed over the reactive window.
        /// </summary>
        internal string AdminQuick(bool munin)
        {
            Quip(munin, Mathf.Max(1f, _reactiveLookBack.Value) * 60f, null, null);
            return (munin ? "Мунін" : "Хугін") + " (швидкий) летить до тебе.";
        }

        /// <summary>
        /// Busy while a visit or quip text is pending or a quick line is still on show.
        /// </summary>
        internal bool RavenBusy
        {
            get { return _pendingKey != null || _quipEndsAt > 0f; }
        }

        /// <summary>
        /// Empty title and text make Visit compose or pick both.
        /// </summary>
        internal string AdminVisit(bool munin)
        {
            Visit(munin, "", "", null);
            return (munin ? "Мунін" : "Хугін") + " (звичайний) летить до тебе.";
        }

        /// <summary>
        /// Summarises the diary over the reactive window and previews the quip Hugin would say. It
        /// composes but shows nothing in the world.
        /// </summary>
        internal string AdminDiary()
        {
            Player p = Player.m_localPlayer;
            Composer.Remark r = Composer.ComposeQuip(_phraseDir, p, false, null, null, Mathf.Max(1f, _reactiveLookBack.Value) * 60f);
            Diary.Summary s = Diary.Summarize(Mathf.Max(1f, _reactiveLookBack.Value) * 60f);
            return "Щоденник: " + s.Ticks + " замірів, смертей " + s.N(Ev.Death) + ", вбивств " + s.N(Ev.Kill)
                + ", будівництва " + s.N(Ev.Build) + ", афк " + s.N(Ev.Afk)
                + ".\nХугін сказав би: " + (r != null ? "[" + r.Tag + "] " + r.Title : "нічого");
        }

        /// <summary>
        /// Records that the pending raven really appeared, so Tick does not move the next planned
        /// visit closer when this one times out. It does nothing when no raven is pending.
        /// </summary>
        internal static void MarkSpawned()
        {
            if (Instance != null && Instance._pendingKey != null) Instance._pendingSpawned = true;
        }

        /// <summary>
        /// Key in the player's custom data holding the next planned visit as game seconds in text
        /// form.
        /// </summary>
        const string NextVisitKey = "WeldaVex.nextVisit";
        /// <summary>
        /// Names of the four routed RPCs; sender and receiver must use the same strings.
        /// </summary>
        const string RpcRequest = "WeldaVex_Request";
        const string RpcVisit = "WeldaVex_Visit";
        const string RpcReply = "WeldaVex_Reply";
        const string RpcKill = "WeldaVex_Kill";

        /// <summary>
        /// Does nothing until ZRoutedRpc exists. It then registers this class's handlers and those
        /// of the other modules in one place.
        /// </summary>
        internal static void RegisterRpcs()
        {
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.Register<ZPackage>(RpcRequest, OnRequest);
            ZRoutedRpc.instance.Register<ZPackage>(RpcVisit, OnVisit);
            ZRoutedRpc.instance.Register<ZPackage>(RpcReply, OnReply);
            ZRoutedRpc.instance.Register<ZPackage>(RpcKill, OnKill);
            Mute.Register();
            Shared.Register();
            Group.Register();
            Commands.Register();
            RavenSkills.Register();
            Perches.RegisterRpcs();
        }

        /// <summary>
        /// Server side of an admin send. Read order: target uid, Munin flag, title, text, then a
        /// quick flag read only if bytes remain, so a package without it counts as a normal visit.
        /// The sender must be the server itself or a listed admin, and a muted target is refused
        /// with a reply. Otherwise the fields go to the target in a fresh RpcVisit package and the
        /// sender is told it left.
        /// </summary>
        static void OnRequest(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            long target = pkg.ReadLong();
            bool muninSend = pkg.ReadBool();
            string title = pkg.ReadString();
            string text = pkg.ReadString();
            bool quick = pkg.GetPos() < pkg.Size() && pkg.ReadBool();
            Instance.Logger.LogInfo("Raven request from " + sender + " to " + target + (quick ? " (quick)" : ""));
            if (!IsAdminSender(sender)) { Reply(sender, "Сервер відмовив: тебе немає в adminlist.txt."); return; }
            if (Mute.IsMutedUid(target)) { Reply(sender, "Цьому гравцю ворони вимкнені (галочка «без воронів»)."); return; }
            var f = new ZPackage();
            f.Write(muninSend);
            f.Write(title ?? "");
            f.Write(text ?? "");
            f.Write(quick);
            ZRoutedRpc.instance.InvokeRoutedRPC(target, RpcVisit, f);
            Reply(sender, (muninSend ? "Мунін" : "Хугін") + (quick ? " (швидкий)" : "") + " вирушив.");
        }

        /// <summary>
        /// The server's own session id counts as admin, which covers a host sending to itself.
        /// Otherwise the peer must exist and have a socket, and its host name must be in the
        /// server's admin list.
        /// </summary>
        internal static bool IsAdminSender(long sender)
        {
            if (sender == ZDOMan.GetSessionID()) return true;
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            return peer != null && peer.m_socket != null && ZNet.instance.IsAdmin(peer.m_socket.GetHostName());
        }

        internal static void ReplyTo(long to, string message) { Reply(to, message); }

        /// <summary>
        /// On the server this is its own session id. On a client it is the server peer's uid, or 0
        /// when there is no network or no server peer.
        /// </summary>
        internal static long ServerPeerId()
        {
            if (ZNet.instance == null) return 0;
            if (ZNet.instance.IsServer()) return ZDOMan.GetSessionID();
            ZNetPeer peer = ZNet.instance.GetServerPeer();
            return peer == null ? 0 : peer.m_uid;
        }

        /// <summary>
        /// Sends a text to one peer. OnReply on that peer stores it as the admin window status.
        /// </summary>
        static void Reply(long to, string message)
        {
            var pkg = new ZPackage();
            pkg.Write(message);
            ZRoutedRpc.instance.InvokeRoutedRPC(to, RpcReply, pkg);
        }

        /// <summary>
        /// Client side. A visit is accepted only from the server peer or from this session itself,
        /// and dropped when the player has muted ravens. It then reads the same fields OnRequest
        /// wrote: a quick visit uses the title as its line (empty means compose one), and a normal
        /// one goes to Visit.
        /// </summary>
        static void OnVisit(long sender, ZPackage pkg)
        {
            if (Player.m_localPlayer == null || Instance == null) return;
            if (sender != ServerPeerId() && sender != ZDOMan.GetSessionID())
            {
                Instance.Logger.LogWarning("Raven visit ignored: not from the server (" + sender + ")");
                return;
            }
            if (Mute.SelfMuted) return;
            bool muninSend = pkg.ReadBool();
            string title = pkg.ReadString();
            string text = pkg.ReadString();
            bool quick = pkg.GetPos() < pkg.Size() && pkg.ReadBool();
            Instance.Logger.LogInfo("Raven visit from server: " + (muninSend ? "Munin" : "Hugin") + (quick ? " (quick)" : ""));
            if (quick) Instance.Quip(muninSend, Mathf.Max(1f, Instance._reactiveLookBack.Value) * 60f, title, null);
            else Instance.Visit(muninSend, title, text);
        }

        /// <summary>
        /// Routes a kill note to the killer's client; nothing is sent for uid 0 or before RPCs
        /// exist. Write order: token, boss, stars, prefab, tamed.
        /// </summary>
        internal static void SendKill(long killerUid, string token, int boss, int stars, string prefab, bool tamed)
        {
            if (ZRoutedRpc.instance == null || killerUid == 0) return;
            var pkg = new ZPackage();
            pkg.Write(token ?? "");
            pkg.Write(boss);
            pkg.Write(stars);
            pkg.Write(prefab ?? "");
            pkg.Write(tamed);
            ZRoutedRpc.instance.InvokeRoutedRPC(killerUid, RpcKill, pkg);
        }

        /// <summary>
        /// Reads what SendKill wrote. Stars, prefab and tamed are read only while bytes remain and
        /// default to 0, empty and false, so shorter packages still work. The kill goes into the
        /// diary and into raven strength.
        /// </summary>
        static void OnKill(long sender, ZPackage pkg)
        {
            if (Player.m_localPlayer == null) return;
            string token = pkg.ReadString();
            int boss = pkg.ReadInt();
            int stars = pkg.GetPos() < pkg.Size() ? pkg.ReadInt() : 0;
            string prefab = pkg.GetPos() < pkg.Size() ? pkg.ReadString() : "";
            bool tamed = pkg.GetPos() < pkg.Size() && pkg.ReadBool();
            Diary.Killed(null, token);
            Diary.Add(Ev.Kill, token, boss);
            Power.OnKill(boss, stars, prefab, tamed, token);
        }

        /// <summary>
        /// Stores the server's answer as the status shown under the send button.
        /// </summary>
        static void OnReply(long sender, ZPackage pkg)
        {
            if (Instance == null) return;
            Instance._status = pkg.ReadString();
        }

        /// <summary>
        /// Per-frame work in this order: message tick, admin key, Escape to close, shared raven
        /// sync, diary activity, quick line timer, raven item skills (timed when Perf is on), and
        /// the 5 s Tick last.
        /// </summary>
        void Update()
        {
            RavenMsg.Tick();
            // The key toggles the window. An open window closes; a closed one opens only for an
            // admin, clearing the status and asking for the mute list; anyone else gets a centre
            // message.
            if (_adminKey.Value.IsDown() && Player.m_localPlayer != null && ZNet.instance != null)
            {
                if (_windowOpen) _windowOpen = false;
                else if (ZNet.instance.LocalPlayerIsAdminOrHost() || Mute.AdminByServer)
                {
                    _windowOpen = true;
                    _status = "";
                    Mute.RequestList();
                }
                else if (MessageHud.instance != null)
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "Панель воронів — лише для адміна сервера", 0, null, false, true);
            }
            if (_windowOpen && Input.GetKeyDown(KeyCode.Escape)) _windowOpen = false;
            if (Shared.Enabled) Shared.Update();
            // Any key held or a game menu open counts as activity for the diary.
            if (Input.anyKey || InventoryGui.IsVisible() || Minimap.IsOpen() || StoreGui.IsVisible() || Menu.IsVisible()) Diary.MarkActive();
            // A quick line ends when its time is up or its raven is gone. Otherwise KeepQuipText
            // puts the bubble back, at most every 0.3 s.
            if (_quipEndsAt > 0f && (Time.time >= _quipEndsAt || _quipRaven == null)) QuipDone();
            else if (_quipEndsAt > 0f && Time.time >= _nextQuipCheck)
            {
                _nextQuipCheck = Time.time + 0.3f;
                KeepQuipText();
            }
            if (RavenItem.Enabled)
            {
                long pt = Perf.On ? Perf.Now : 0L;
                RavenSkills.Update(this);
                if (Perf.On) Perf.Add(pt);
                Perf.Tick();
            }
            if (Time.time < _nextTick) return;
            // The next run time is set before Tick is called, so a Tick that throws still waits 5
            // s.
            _nextTick = Time.time + 5f;
            try { Tick(); }
            catch (Exception e)
            {
                // A failing Tick is logged with the full exception at most once per 300 s.
                if (Time.time - _lastTickError > 300f)
                {
                    _lastTickError = Time.time;
                    Logger.LogWarning("Raven tick failed: " + e);
                }
            }
        }

        /// <summary>
        /// Every 5 s it samples the diary, greets the server once through Mute and keeps shared
        /// copies alive. It then times out an unanswered raven and lets the Guide take the turn.
        /// Last, it either follows a group decision or asks the group about a new event.
        /// </summary>
        void Tick()
        {
            Player p = Player.m_localPlayer;
            if (p == null || ZNet.instance == null || EnvMan.instance == null) return;
            Diary.Sample(p);
            if (!Mute.HelloSent && ZRoutedRpc.instance != null) Mute.SendHello();
            if (_pendingKey != null && Shared.Enabled) TellRavenAlive();
            // Timeout is 180 s for a quick raven that has not landed yet (no quip timer running);
            // otherwise it is the unanswered limit, default 5 min, i.e. 300 s.
            if (_pendingKey != null && Time.time - _pendingSince > (IsQuip(_pendingKey) && _quipEndsAt <= 0f ? QuipLandSeconds : _unansweredMinutes.Value * 60f))
            {
                // Only a planned visit whose raven never appeared moves the next planned visit
                // closer: to now plus a quarter to half a game day. With a 1200 s day that is
                // 300..600 game seconds ahead.
                bool wasScheduled = _pendingScheduled && !_pendingSpawned;
                RemoveOurTexts();
                if (wasScheduled && EnvMan.instance != null && EnvMan.instance.m_dayLengthSec > 0)
                {
                    double now = ZNet.instance.GetTimeSeconds();
                    double again = now + UnityEngine.Random.Range(0.25f, 0.5f) * EnvMan.instance.m_dayLengthSec;
                    // Written as round-trip text in invariant culture, so it parses back to the
                    // same number on any locale.
                    p.m_customData[NextVisitKey] = again.ToString("R", CultureInfo.InvariantCulture);
                }
            }
            // While the Guide returns true it has the turn, and no visit or reaction is
            // considered.
            if (Guide.Tick(this, p)) return;
            if (!_visitsEnabled.Value || p.IsDead() || Mute.SelfMuted) return;
            // Reactive look-back in seconds, at least 60.
            float window = Mathf.Max(1f, _reactiveLookBack.Value) * 60f;
            bool decided;
            if (Group.Decided(out decided))
            // Someone nearby has decided about this event first: follow that outcome.
            {
                // Any group decision resets the reactive clock and clears the calm pause so a new
                // one is drawn, whether or not this player gets the raven.
                _lastReactive = Time.time; _quietCooldown = -1f;
                if (decided && _pendingKey == null)
                {
                    // The raven is chosen by the reactive Munin chance. If that raven is worn but
                    // away, the other is used. If both are away, the events are dropped and the
                    // visit clock is reset as if a raven had come.
                    bool reactMunin = UnityEngine.Random.Range(0, 100) < _reactiveMuninChance.Value;
                    if (WornButOut(p, reactMunin))
                    {
                        if (WornButOut(p, !reactMunin))
                        {
                            Logger.LogInfo("Both ravens are out: no reaction to " + _askedTag);
                            Diary.ClearEvents(); _lastVisit = Time.time;
                            return;
                        }
                        reactMunin = !reactMunin;
                    }
                    Logger.LogInfo((reactMunin ? "Munin" : "Hugin") + " reacts to: " + _askedTag);
                    // A raven on the shoulder speaks from there; otherwise a quick raven flies in,
                    // preferring the asked tag.
                    if (OnShoulder(p, reactMunin)) FromShoulder(p, reactMunin, window, _askedTag);
                    else Quip(reactMunin, window);
                    Director.Spoke(Director.Voice.Event, QuipSeconds);
                    _lastVisit = Time.time;
                    return;
                }
                else { Logger.LogInfo("Hugin skips (group already visited): " + _askedTag); Diary.ClearEvents(); }
            }
            string tag;
            // A new question goes out only when no group answer is awaited, nothing is pending,
            // the cooldowns allow it, the Director lets an event voice speak, and the composer
            // finds an event with enough score and age (defaults 60 and 45 s).
            if (!Group.Waiting && _reactiveEnabled.Value && _pendingKey == null && ReactiveReady(window)
                && DirectorAllows() && Composer.ReactiveCandidate(window, _reactiveMinScore.Value, Mathf.Max(0f, _reactiveDelay.Value), out tag))
            {
                _askedTag = tag;
                Group.Ask(p.transform.position);
            }
        }

        // A line about a mood that needed no decision (a fall, a portal, a heavy load, a long chop, a full ESC). The ravens keep
        // their voice limits; nothing is said over a pending visit or while the other players decide about theirs.
        internal static bool MomentLine(string tag)
        {
            // Says one line about a passing moment at once, with no group question. It returns
            // false when the player is dead or muted, a raven is pending, a group answer is
            // awaited, visits or reactive ravens are off, or both worn ravens are away. Otherwise
            // it picks the raven as Tick does, speaks, and resets the visit clock.
            Plugin inst = Instance; Player p = Player.m_localPlayer;
            if (inst == null || p == null || p.IsDead() || Mute.SelfMuted || inst._pendingKey != null || Group.Waiting) return false;
            if (!inst._visitsEnabled.Value || !inst._reactiveEnabled.Value) return false;
            bool munin = UnityEngine.Random.Range(0, 100) < inst._reactiveMuninChance.Value;
            if (WornButOut(p, munin))
            {
                if (WornButOut(p, !munin)) return false;
                munin = !munin;
            }
            float window = Mathf.Max(1f, inst._reactiveLookBack.Value) * 60f;
            inst.Logger.LogInfo((munin ? "Мунін" : "Хугін") + " says a line about the moment: " + tag);
            if (inst.OnShoulder(p, munin)) inst.FromShoulder(p, munin, window, tag);
            else inst.Quip(munin, window, null, tag);
            Director.Spoke(Director.Voice.Event, inst.QuipSeconds);
            inst._lastVisit = Time.time;
            return true;
        }

        /// <summary>
        /// Event lines obey the Director's per-voice limits, like the other own lines.
        /// </summary>
        static bool DirectorAllows()
        {
            return Director.May(Director.Voice.Event);
        }

        /// <summary>
        /// No raven may follow the last visit or reaction sooner than the busy cooldown (default 10
        /// min, 600 s). Recent event intensity then slides the required gap from the calm pause
        /// towards the busy one. With lot 4: intensity 0 or 1 gives mix 0 and the calm pause; 2
        /// gives 1/3, so a calm pause of 2100 s becomes 1600 s; 4 or more gives 600 s.
        /// </summary>
        bool ReactiveReady(float window)
        {
            float busy = Mathf.Max(1f, _busyCooldown.Value) * 60f;
            float now = Time.time;
            if (now - _lastVisit < busy || now - _lastReactive < busy) return false;
            if (_quietCooldown < 0f)
            {
                // lo is the smaller calm setting but never below the busy one, and hi is never
                // below lo. Defaults 30 and 40 min draw 1800..2400 s; if the max is set below the
                // min, both ends meet at the max.
                float lo = Mathf.Max(_busyCooldown.Value, Mathf.Min(_reactiveCooldown.Value, _reactiveCooldownMax.Value));
                float hi = Mathf.Max(lo, _reactiveCooldownMax.Value);
                _quietCooldown = UnityEngine.Random.Range(lo, hi) * 60f;
            }
            int intensity = Composer.Intensity(window);
            int lot = Mathf.Max(2, _busyEvents.Value);
            float mix = intensity <= 1 ? 0f : Mathf.Clamp01((intensity - 1f) / (lot - 1f));
            return now - _lastReactive >= Mathf.Lerp(_quietCooldown, busy, mix);
        }

        /// <summary>
        /// True only when the raven is worn but unavailable right now: away by Trust, striking, for
        /// Hugin under his own dome or on a scouting flight, or when its shoulder model exists but
        /// is not present. An unworn raven, or the item feature off, returns false, so a flying
        /// quick raven may still come.
        /// </summary>
        static bool WornButOut(Player p, bool munin)
        {
            if (!RavenItem.Enabled || p == null) return false;
            ItemDrop.ItemData huginD, muninD;
            RavenItem.Worn(p, out huginD, out muninD);
            ItemDrop.ItemData worn = munin ? muninD : huginD;
            if (worn == null) return false;
            if (Trust.Away(worn) || Strike.Busy(p, munin)) return true; // off for a moment (away, or a strike)
            if (!munin && (Dome.Mine() || RavenSkills.Scouting())) return true; // the dome, a scouting flight: not for a comment
            return Shoulder.ModelOf(p, munin) != null && !Shoulder.Present(p, munin);
        }

        /// <summary>
        /// True when the raven is worn and not out for the moment, so it can speak where it sits.
        /// </summary>
        bool OnShoulder(Player p, bool munin)
        {
            if (!RavenItem.Enabled || p == null) return false;
            ItemDrop.ItemData huginD, muninD;
            RavenItem.Worn(p, out huginD, out muninD);
            ItemDrop.ItemData worn = munin ? muninD : huginD;
            return worn != null && !WornButOut(p, munin);
        }

        // The worn raven speaks where it sits: the speech bubble over its small model, no flight over.
        void FromShoulder(Player p, bool munin, float window, string preferTag)
        {
            // Composes a shoulder line preferring the tag and stores its tag under LastTagKey.
            // Diary events are cleared even when composing failed, and an empty result falls back
            // to the player's name plus a random phrase.
            string say = null;
            try
            {
                Composer.Remark r = Composer.ComposeShoulderQuip(_phraseDir, p, munin, preferTag, window);
                if (r != null) { say = r.Title; p.m_customData[LastTagKey] = r.Tag; }
            }
            catch (Exception e)
            {
                Logger.LogWarning(RavenName(munin) + " could not speak from the shoulder: " + e.Message);

            }
            Diary.ClearEvents();
            if (string.IsNullOrEmpty(say)) say = p.GetPlayerName() + ", " + Phrases.Pick(_phraseDir, munin, true);
            Logger.LogInfo(RavenName(munin) + " speaks from the shoulder instead of flying in.");
            RavenSkills.SayFromShoulder(p, munin, say);
        }

        /// <summary>
        /// The next planned visit is now plus a random number of game days between the two
        /// settings, in either order, at least 0.1 day. Defaults 3 and 5 with a 1200 s day give
        /// 3600..6000 s ahead.
        /// </summary>
        void ScheduleNext(Player p, double now, double day)
        {
            float lo = Mathf.Max(0.1f, Mathf.Min(_minDays.Value, _maxDays.Value));
            float hi = Mathf.Max(_minDays.Value, _maxDays.Value);
            double when = now + UnityEngine.Random.Range(lo, hi) * day;
            p.m_customData[NextVisitKey] = when.ToString("R", CultureInfo.InvariantCulture);
        }

        // The chattering of the ravens: the reply to an event, or a random remark, as a short line above their heads
        // that leaves on its own.
        void Quip(bool munin, float window) { Quip(munin, window, (string)null, _askedTag); }

        /// <summary>
        /// Shows a quick line over a flying raven. An empty line is composed (tag preferred, last
        /// tag avoided) and clears diary events; if that fails, name plus phrase is used. Any
        /// earlier quick line's state is cleared, the text is added under the quip key, and the
        /// raven becomes pending. QuipLanded starts the reading timer once it lands.
        /// </summary>
        void Quip(bool munin, float window, string line, string preferTag)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            if (string.IsNullOrEmpty(line))
            {
                string recent;
                p.m_customData.TryGetValue(LastTagKey, out recent);
                try
                {
                    Composer.Remark r = Composer.ComposeQuip(_phraseDir, p, munin, preferTag, recent, window);
                    if (r != null) { line = r.Title; p.m_customData[LastTagKey] = r.Tag; }
                }
                catch (Exception e)
                {
                    Logger.LogWarning("Raven could not compose a quick remark: " + e.Message);

                }
                Diary.ClearEvents();
            }
            // A new one may come while an old one is still shown.
            _quipEndsAt = 0f;
            _quipRaven = null;
            if (string.IsNullOrEmpty(line)) line = p.GetPlayerName() + ", " + Phrases.Pick(_phraseDir, munin, true);
            RemoveOurTexts();
            // QuipPrefix begins with KeyPrefix, so the RemoveOurTexts just above also removed an
            // earlier quick line of either raven.
            string key = QuipPrefix + (munin ? "munin" : "hugin");
            var shown = ShownTutorialsField.GetValue(p) as HashSet<string>;
            if (shown != null) shown.Remove(key); // make sure the temp text is actually shown
            Raven.AddTempText(key, Grammar.Fix(line), "", "", munin);
            // Set after the text is added, so FindTemp can find the new object. The scheduled and
            // spawned flags stay false from RemoveOurTexts.
            _pendingKey = key;
            _pendingText = FindTemp(key);
            _pendingSince = Time.time;
        }

        /// <summary>
        /// Player custom data key for the last remark tag. Visit, Quip and FromShoulder share it so
        /// the next remark can avoid the same topic whatever path it comes through.
        /// </summary>
        internal const string LastTagKey = "WeldaVex.lastTag";

        internal static bool IsQuip(string key)
        {
            // Quick and visit keys share KeyPrefix, so the longer QuipPrefix is what tells them
            // apart.
            return key != null && key.StartsWith(QuipPrefix);
        }

        internal static bool IsPrivate(string key)
        {
            // Only the guide key counts. It equals KeyPrefix plus guide, so Visit with who set to
            // guide produces it and RemoveOurTexts removes it too.
            return key == "WeldaVex_guide";
        }

        // Quick ravens are read over the raven; the vanilla bubble gets a timer too (close by, it carries the same words).
        internal void QuipLanded(Raven raven, Raven.RavenText text)
        {
            // A second landing while the timer runs is ignored. The line stays for the longer of
            // QuipSeconds and the text's reading time, e.g. 15 s against 9 s gives 15 s. The game
            // bubble gets that time with 60 m reach, the talk animation is triggered, and the line
            // is broadcast to players nearby.
            if (_quipEndsAt > 0f) return; // the bubble is still up, the raven stays until what it said has been read
            float secs = Mathf.Max(QuipSeconds, RavenSpeech.ReadSeconds(text.m_topic));
            _quipEndsAt = Time.time + secs;
            _quipRaven = raven;
            _quipLine = text.m_topic;
            if (Chat.instance != null)
                Chat.instance.SetNpcText(raven.gameObject, Vector3.up * raven.m_textOffset, 60f, secs, RavenName(raven.m_isMunin), text.m_topic, true);
            Animator an = RavenAnimator(raven);
            if (an != null) an.SetTrigger("talk");
            Shared.BroadcastSay(text);
        }

        internal static string RavenName(bool munin)
        {
            // Display names for log lines and the speaker label of the bubble.
            return munin ? "Мунін" : "Хугін";
        }
        
        /// <summary>
        /// Puts the bubble back only when the raven has none, the text point is in front of the
        /// camera and on screen, and the camera is within 60 m. The new bubble lasts the remaining
        /// time, at least 1 s.
        /// </summary>
        void KeepQuipText()
        {
            Raven r = _quipRaven;
            Camera cam = Utils.GetMainCamera();
            if (r == null || cam == null || Chat.instance == null || string.IsNullOrEmpty(_quipLine)) return;
            if (Style.HasNpcText(r.gameObject)) return; // it already has a text shown: leave it be
            Vector3 tp = r.transform.position + Vector3.up * r.m_textOffset;
            Vector3 sp = cam.WorldToScreenPoint(tp);
            if (sp.z <= 0f || sp.x < 0f || sp.y < 0f || sp.x > Screen.width || sp.y > Screen.height) return;
            if (Vector3.Distance(cam.transform.position, tp) > 60f) return;
            Chat.instance.SetNpcText(r.gameObject, Vector3.up * r.m_textOffset, 60f, Mathf.Max(1f, _quipEndsAt - Time.time), RavenName(r.m_isMunin), _quipLine, true);
        }

        /// <summary>
        /// How long a quick raven may take to land before Tick drops it as unanswered.
        /// </summary>
        const float QuipLandSeconds = 180f;

        /// <summary>
        /// Looks through every loaded raven for one showing our pending text. The first one that is
        /// spawned makes Shared broadcast once, then the search stops.
        /// </summary>
        static void TellRavenAlive()
        {
            foreach (Raven r in UnityEngine.Object.FindObjectsByType<Raven>(FindObjectsSortMode.None))
            {
                if (r == null || !IsPending(CurrentText(r))) continue;
                if (IsSpawned(r)) { Shared.BroadcastAlive(); break; }
            }
        }

        internal static bool HoldsQuip(Raven raven)
        {
            // True only for the quick line's raven while its timer is still running.
            return Instance != null && raven != null && raven == Instance._quipRaven && Instance._quipEndsAt > Time.time;
        }

        // Keeps our pending raven that nobody has talked to yet while the player is within its despawn distance.
        internal static bool HoldsVisit(Raven raven)
        {
            // False when nothing is pending, the raven's text is not ours, the raven has been
            // talked to, or the player is at or past its despawn distance.
            if (Instance == null || raven == null || Instance._pendingKey == null) return false;
            if (!IsPending(CurrentText(raven))) return false;
            if (RavenHasTalked != null && (bool)RavenHasTalked.GetValue(raven)) return false;
            Player p = Player.m_localPlayer;
            return p != null && Vector3.Distance(p.transform.position, raven.transform.position) < raven.m_despawnDistance;
        }

        void QuipDone()
        {
            // Ends the quick line: the timer and raven are cleared and the raven is marked as
            // talked to, so HoldsVisit no longer keeps it. Then our texts and the pending state
            // are removed.
            Raven raven = _quipRaven;
            _quipEndsAt = 0f;
            _quipRaven = null;
            _quipLine = null;
            if (raven != null) RavenHasTalked.SetValue(raven, true);
            RemoveOurTexts();
        }

        static Animator RavenAnimator(Raven r)
        {
            // Null when the field was not found, so callers check before setting a trigger.
            return RavenAnimatorField == null ? null : RavenAnimatorField.GetValue(r) as Animator;
        }

        /// <summary>
        /// A normal visit that waits for the player to talk. Only Hugin with no text composes a
        /// remark over the diary window; an idle remark is dropped half the time in favour of
        /// random phrases. A composed title fills an empty title, and whatever is still empty gets
        /// a random phrase. Earlier texts are removed first, so only one of ours is pending.
        /// </summary>
        internal void Visit(bool munin, string title, string text, string who = null)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            if (!munin && string.IsNullOrEmpty(text))
            {
                string recent;
                p.m_customData.TryGetValue(LastTagKey, out recent);
                Composer.Remark r = null;
                try { r = Composer.Compose(_phraseDir, p, recent, Diary.WindowSeconds); }
                catch (Exception e)
                {
                    Logger.LogWarning("Hugin could not compose a remark: " + e.Message);

                }
                // Rng.Next(100) < 50 is a 50% chance, applied only to the idle tag.
                if (r != null && !(r.Tag == "idle" && Rng.Next(100) < 50))
                {
                    text = r.Text;
                    if (string.IsNullOrEmpty(title) && !string.IsNullOrEmpty(r.Title)) title = r.Title;
                    p.m_customData[LastTagKey] = r.Tag;
                }
                Diary.ClearEvents();
            }
            if (string.IsNullOrEmpty(title)) title = Phrases.Pick(_phraseDir, munin, true);
            if (string.IsNullOrEmpty(text)) text = Phrases.Pick(_phraseDir, munin, false);
            RemoveOurTexts();
            // who, when given, replaces the raven name in the key.
            string key = KeyPrefix + (who ?? (munin ? "munin" : "hugin"));
            // The game shows every tutorial only once per player; a remembered key would hide ours for good, so forget it.
            var shown = ShownTutorialsField.GetValue(p) as HashSet<string>;
            // Cleared after RemoveOurTexts and before AddTempText, so the new text is not hidden
            // as already shown.
            if (shown != null) shown.Remove(key);
            Raven.AddTempText(key, Grammar.Fix(title), Grammar.Fix(text), "", munin);
            _pendingKey = key;
            _pendingText = FindTemp(key);
            _pendingSince = Time.time;
            // A visit made here is never treated as scheduled, so its timeout does not move the
            // next planned visit.
            _pendingScheduled = false;
            _pendingSpawned = false;
        }

        static Raven.RavenText FindTemp(string key)
        {
            // Returns the last entry with that key, or null when the list or the entry is missing.
            var list = TempTextsField.GetValue(null) as List<Raven.RavenText>;
            return list == null ? null : list.FindLast(t => t.m_key == key);
        }

        /// <summary>
        /// Removes every temp text whose key begins with KeyPrefix (visits, quips and the guide
        /// alike). It also drops those keys from the player's shown set so the game will show them
        /// again, and clears all pending state. Texts of the game or other mods stay.
        /// </summary>
        internal void RemoveOurTexts()
        {
            var list = TempTextsField.GetValue(null) as List<Raven.RavenText>;
            if (list != null) list.RemoveAll(t => t.m_key != null && t.m_key.StartsWith(KeyPrefix));
            Player p = Player.m_localPlayer;
            var shown = p != null ? ShownTutorialsField.GetValue(p) as HashSet<string> : null;
            if (shown != null) shown.RemoveWhere(k => k.StartsWith(KeyPrefix));
            _pendingKey = null;
            _pendingText = null;
            _pendingScheduled = false;
            _pendingSpawned = false;
        }

        /// <summary>
        /// Admin window position and size; OnGUI clamps it to the screen every frame.
        /// </summary>
        Rect _windowRect = new Rect(80f, 80f, 540f, 700f);
        string _targetName = "";
        string _adminTitle = "";
        string _adminText = "";
        /// <summary>
        /// Last status line from the server or the send button; cleared when the window opens and
        /// in ResetSession.
        /// </summary>
        string _status = "";
        string _preview = "";

        internal bool WindowOpen { get { return _windowOpen; } }

        /// <summary>
        /// True while any of our ravens is pending.
        /// </summary>
        internal static bool Waiting { get { return Instance != null && Instance._pendingKey != null; } }

        internal static bool IsPending(Raven.RavenText text)
        {
            if (Instance == null || text == null || Instance._pendingKey == null) return false;
            // When the pending text object is known, only that exact object matches; otherwise any
            // text with the pending key does.
            return Instance._pendingText == null ? text.m_key == Instance._pendingKey : text == Instance._pendingText;
        }

        /// <summary>
        /// A 1×1 texture of one colour, marked HideAndDontSave so Unity neither lists it in the
        /// hierarchy nor unloads it with a scene. The caller keeps it.
        /// </summary>
        internal static Texture2D Solid(Color c)
        {
            var tex = new Texture2D(1, 1);
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.SetPixel(0, 0, c);
            tex.Apply();
            return tex;
        }

        Texture2D _windowBg;

        GUIStyle _windowStyle;

        /// <summary>
        /// Draws only while the window is open and a local player exists. The style and background
        /// are built once on the first draw, since GUI.skin can be used only inside OnGUI. The
        /// height is capped at the screen minus 40 px, and the left and top edges are kept on
        /// screen.
        /// </summary>
        void OnGUI()
        {
            if (!_windowOpen) return;
            if (Player.m_localPlayer == null) { _windowOpen = false; return; }
            if (_windowStyle == null || _windowBg == null)
            {
                _windowStyle = new GUIStyle(GUI.skin.window);
                _windowBg = Solid(new Color(0.08f, 0.07f, 0.06f, 1f));
                var box = _windowBg;
                _windowStyle.normal.background = box;
                _windowStyle.onNormal.background = box;
                _windowStyle.focused.background = box;
                _windowStyle.onFocused.background = box;
                _windowStyle.normal.textColor = new Color(0.95f, 0.82f, 0.55f);
                _windowStyle.onNormal.textColor = _windowStyle.normal.textColor;
                _windowStyle.fontSize = 15;
                _windowStyle.padding = new RectOffset(12, 12, 28, 12);
            }
            _windowRect.height = Mathf.Min(700f, Screen.height - 40f);
            _windowRect.x = Mathf.Clamp(_windowRect.x, 0f, Mathf.Max(0f, Screen.width - _windowRect.width));
            _windowRect.y = Mathf.Clamp(_windowRect.y, 0f, Mathf.Max(0f, Screen.height - 60f));
            GUI.color = Color.white;
            GUI.backgroundColor = Color.white;
            // A fixed id keeps IMGUI's window state from frame to frame; the returned rectangle
            // carries any drag.
            _windowRect = GUILayout.Window(1213548361, _windowRect, DrawWindow, "Надіслати ворона", _windowStyle);
        }

        bool _sendMunin;
        bool _sendQuick;
        Vector2 _playerScroll;
        Vector2 _previewScroll;
        long _targetUid;

        /// <summary>
        /// Lays out the target list, raven and mode choice, text fields, preview and send button.
        /// The package matches the order OnRequest reads: target, Munin flag, title, text (empty
        /// for quick), quick flag. It goes to the server peer, and the answer arrives later in
        /// _status through OnReply.
        /// </summary>
        void DrawWindow(int id)
        {
            GUI.DrawTexture(new Rect(0f, 0f, _windowRect.width, _windowRect.height), _windowBg, ScaleMode.StretchToFill);
            GUILayout.Label("Кому:");
            _playerScroll = GUILayout.BeginScrollView(_playerScroll, GUILayout.Height(150f));
            var players = ZNet.instance != null ? ZNet.instance.GetPlayerList() : new List<ZNet.PlayerInfo>();
            foreach (ZNet.PlayerInfo pl in players)
            {
                ZDOID charId = pl.m_characterID;
                long uid = charId.UserID;
                // Players without a character yet (uid 0) are skipped.
                if (uid == 0) continue;
                bool pressedAlready = uid == _targetUid;
                bool muted = Mute.MutedOnline.Contains(uid);
                GUILayout.BeginHorizontal();
                bool nowMuted = GUILayout.Toggle(muted, " без воронів", GUILayout.Width(130f));
                // Changing a row's toggle mutes or unmutes that player through Mute at once.
                if (nowMuted != muted) Mute.Set(uid, nowMuted);
                // Toggle used as a button: clicking an unselected name selects it, and clicking
                // the selected one leaves it selected.
                if (GUILayout.Toggle(pressedAlready, " " + pl.m_name, "Button") && !pressedAlready)
                { _targetUid = uid; _targetName = pl.m_name; }
                GUILayout.EndHorizontal();
            }
            GUILayout.EndScrollView();
            GUILayout.BeginHorizontal();
            if (GUILayout.Toggle(!_sendMunin, " Хугін", "Button")) _sendMunin = false;
            if (GUILayout.Toggle(_sendMunin, " Мунін", "Button")) _sendMunin = true;
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label("Режим:", GUILayout.Width(55f));
            // Switching mode clears the preview, since quick and normal previews come from
            // different composers.
            if (GUILayout.Toggle(!_sendQuick, " Звичайний (чекає на E)", "Button") && _sendQuick) { _sendQuick = false; _preview = ""; }
            if (GUILayout.Toggle(_sendQuick, " Швидкий (одразу каже фразу)", "Button") && !_sendQuick) { _sendQuick = true; _preview = ""; }
            GUILayout.EndHorizontal();
            if (_sendQuick)
            {
                GUILayout.Label("Фраза (порожньо — сам підбере з ніком гравця, про його останні хвилини):");
                // A quick send carries only this line, up to 200 characters; the normal title is
                // capped at 120.
                _adminTitle = GUILayout.TextField(_adminTitle, 200);
            }
            else
            {
                GUILayout.Label(_sendMunin ? "Над головою (порожньо — випадкова фраза Муніна):" : "Над головою (порожньо — під подію або випадкова):");
                _adminTitle = GUILayout.TextField(_adminTitle, 120);
                GUILayout.Label(_sendMunin ? "Після розмови (порожньо — випадкова фраза Муніна):" : "Після розмови (порожньо — коментар про останні хвилини гравця):");
                _adminText = GUILayout.TextArea(_adminText, 1000, GUILayout.Height(120f));
            }
            GUILayout.BeginHorizontal();
            if (!_sendQuick && GUILayout.Button("Випадкові фрази")) { _adminTitle = Phrases.Pick(_phraseDir, _sendMunin, true); _adminText = Phrases.Pick(_phraseDir, _sendMunin, false); }
            if (GUILayout.Button("Очистити")) { _adminTitle = ""; _adminText = ""; _preview = ""; }
            GUILayout.EndHorizontal();
            if (_sendQuick && GUILayout.Button("Перевірити, що скаже " + (_sendMunin ? "Мунін" : "Хугін") + " (про тебе, нічого не надсилає)"))
            {
                Composer.Remark qr = null;
                // Preview of a quick line about the admin's own diary over the reactive window;
                // nothing is sent.
                try { qr = Composer.ComposeQuip(_phraseDir, Player.m_localPlayer, _sendMunin, null, null, Mathf.Max(1f, _reactiveLookBack.Value) * 60f); }
                catch (Exception e) { _preview = "Помилка: " + e.Message; }
                if (qr != null) _preview = "[" + qr.Tag + "]  " + qr.Title;
            }
            if (!_sendQuick && !_sendMunin && GUILayout.Button("Перевірити, що скаже Хугін (про тебе, нічого не надсилає)"))
            {
                Composer.Remark preview = null;
                // Preview of a normal Hugin remark about the admin, with no recent tag to avoid.
                try { preview = Composer.Compose(_phraseDir, Player.m_localPlayer, (string)null); }
                catch (Exception e) { _preview = "Помилка: " + e.Message; }
                if (preview != null) _preview = "[" + preview.Tag + "]  " + (preview.Title ?? "(загальний заголовок)") + "\n" + preview.Text;
            }
            // The preview shows only in the modes that have a preview button, quick or normal
            // Hugin.
            if ((_sendQuick || !_sendMunin) && !string.IsNullOrEmpty(_preview))
            {
                _previewScroll = GUILayout.BeginScrollView(_previewScroll, GUILayout.Height(80f));
                GUILayout.Label(_preview);
                GUILayout.EndScrollView();
            }
            bool mutedHere = _targetUid != 0 && Mute.MutedOnline.Contains(_targetUid);
            // Send works only with a target that is not muted; GUI.enabled is set back to true
            // right after the button.
            GUI.enabled = _targetUid != 0 && !mutedHere;
            if (GUILayout.Button(_targetUid == 0 ? "Вибери гравця" : (mutedHere ? _targetName + ": ворони вимкнені" : "Надіслати: " + _targetName), GUILayout.Height(32f)))
            {
                var pkg = new ZPackage();
                pkg.Write(_targetUid);
                pkg.Write(_sendMunin);
                pkg.Write(_adminTitle ?? "");
                pkg.Write(_sendQuick ? "" : _adminText ?? "");
                pkg.Write(_sendQuick);
                ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeerId(), RpcRequest, pkg);
                _status = "Надсилаю…";
            }
            GUI.enabled = true;
            if (!string.IsNullOrEmpty(_status)) GUILayout.Label(_status);
            if (GUILayout.Button("Закрити")) _windowOpen = false;
            // The window can be dragged by any part no control takes.
            GUI.DragWindow();
        }
    }
}
