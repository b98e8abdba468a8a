/*
 * Wires the raven mod into the game and holds its shared state. Awake binds every setting, puts
 * rarely changed ones into a separate tuning.cfg, and pushes each value into static classes
 * through Use, which applies it again on each local change or when ServerConfig calls it. A raven
 * visit or quick remark is a temporary text added to the game's Raven text list under a key
 * starting with KeyPrefix. _pendingKey and _pendingText mark that text until it expires or is
 * removed, and IsPending, HoldsVisit and HoldsQuip let other code tell our raven from the game's
 * own. Update runs every frame, and every five seconds Tick samples the diary, expires texts that
 * were never answered, and asks Group whether a reactive raven may come. The admin window sends a
 * request RPC to the server, which checks the sender and forwards a visit RPC to the chosen
 * player.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Both dependencies are soft: the plugin loads without them, and BepInEx loads them first when
    /// they are present.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("talmeVik.valheim.ui", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Guid is also the Harmony id in Awake. Name names the config subfolder for phrases,
        /// tuning.cfg and the migrated settings.
        /// </summary>
        public const string Guid = "valsarel.ravenwatch";
        public const string Name = "RavenWatch";
        public const string Version = "2.2.1";

        /// <summary>
        /// Set first thing in Awake. Static RPC handlers and static helpers reach instance state
        /// through it and return early while it is still null.
        /// </summary>
        internal static Plugin Instance;

        /// <summary>
        /// Every temporary text this class adds starts with this prefix, and RemoveOurTexts deletes
        /// by it. QuipPrefix begins with the same characters, so quick remarks are removed by the
        /// same sweep.
        /// </summary>
        internal const string KeyPrefix = "WeldaVex_";
        internal const string QuipPrefix = "WeldaVex_quip_";
        /// <summary>
        /// Key in the player's m_customData for the next planned visit, stored as a network-time
        /// double written with the round-trip "R" format and the invariant culture.
        /// </summary>
        const string NextVisitKey = "WeldaVex.nextVisit";
        /// <summary>
        /// Names of the four routed RPCs registered in RegisterRpcs. Request goes from admin to
        /// server, Visit from server to target, Reply carries a status string back, and Kill
        /// reports a kill to the killer's client.
        /// </summary>
        const string RpcRequest = "WeldaVex_Request";
        const string RpcVisit = "WeldaVex_Visit";
        const string RpcReply = "WeldaVex_Reply";
        const string RpcKill = "WeldaVex_Kill";
        /// <summary>
        /// The tag of the last composed remark, kept per character in m_customData and passed back
        /// to Composer as the previous tag on the next compose.
        /// </summary>
        const string LastTagKey = "WeldaVex.lastTag";
        /// <summary>
        /// Shared System.Random, used only in Visit (the idle roll and Munin's letter roll). Every
        /// other roll goes through UnityEngine.Random.
        /// </summary>
        static readonly System.Random Rng = new System.Random();
        /// <summary>
        /// The player's set of shown tutorial keys. Our key is removed from it before each new text
        /// so the raven can bring a key that was already shown.
        /// </summary>
        static readonly FieldInfo ShownTutorialsField = AccessTools.Field(typeof(Player), "m_shownTutorials");
        /// <summary>
        /// Read with GetValue(null), so the game's list of temporary raven texts is a static field
        /// shared by all ravens.
        /// </summary>
        static readonly FieldInfo TempTextsField = AccessTools.Field(typeof(Raven), "m_tempTexts");
        /// <summary>
        /// A compiled getter for the raven's private current text. It is built once when the type
        /// initializes and called often from TellRavenAlive and HoldsVisit.
        /// </summary>
        internal static readonly Func<Raven, Raven.RavenText> CurrentText = BuildCurrentTextGetter();
        /// <summary>
        /// HoldsVisit reads this flag, and QuipDone sets it so the game treats the quip raven as
        /// having talked.
        /// </summary>
        static readonly FieldInfo RavenHasTalked = AccessTools.Field(typeof(Raven), "m_hasTalked");
        static readonly FieldInfo RavenAnimatorField = AccessTools.Field(typeof(Raven), "m_animator");
        /// <summary>
        /// Mirrors the exclamation-mark setting. Awake sets it and its SettingChanged handler keeps
        /// it current.
        /// </summary>
        internal static bool Exclamation = true;
        /// <summary>
        /// Delegates bound to the raven's private IsSpawned and IsFlying methods, so each call
        /// avoids reflection.
        /// </summary>
        internal static readonly Func<Raven, bool> IsSpawned = AccessTools.MethodDelegate<Func<Raven, bool>>(AccessTools.Method(typeof(Raven), "IsSpawned"));
        internal static readonly Func<Raven, bool> IsFlying = AccessTools.MethodDelegate<Func<Raven, bool>>(AccessTools.Method(typeof(Raven), "IsFlying"));

        /// <summary>
        /// Builds the lambda r =&gt; r.m_currentText as an expression tree and compiles it.
        /// </summary>
        static Func<Raven, Raven.RavenText> BuildCurrentTextGetter()
        {
            var r = System.Linq.Expressions.Expression.Parameter(typeof(Raven), "r");
            var field = AccessTools.Field(typeof(Raven), "m_currentText");
            return System.Linq.Expressions.Expression.Lambda<Func<Raven, Raven.RavenText>>(
                System.Linq.Expressions.Expression.Field(r, field), r).Compile();
        }
        /// <summary>
        /// How long a quick remark may wait for a raven to land before Tick drops it. A planned
        /// visit waits the configured unanswered minutes instead.
        /// </summary>
        const float QuipLandSeconds = 180f;

        /// <summary>
        /// Config entries kept as fields are those read again after Awake, for example in Tick,
        /// ReactiveReady or the admin window. Entries read only at bind time stay as locals.
        /// </summary>
        ConfigEntry<bool> _visitsEnabled;
        ConfigEntry<float> _minDays, _maxDays;
        ConfigEntry<int> _muninChance;
        ConfigEntry<float> _unansweredMinutes;
        ConfigEntry<KeyboardShortcut> _adminKey;
        ConfigEntry<float> _lookBackMinutes;
        ConfigEntry<bool> _reactiveEnabled;
        ConfigEntry<float> _reactiveLookBack, _reactiveCooldown, _reactiveCooldownMax, _busyCooldown;
        ConfigEntry<int> _busyEvents, _reactiveMinScore;
        ConfigEntry<float> _reactiveDelay;
        ConfigEntry<int> _reactiveMuninChance;
        /// <summary>
        /// _quipLine is the text of the landed quip, which KeepQuipText redraws.
        /// </summary>
        string _quipLine;
        /// <summary>
        /// Earliest Time.time for the next KeepQuipText call. Update throttles it to every 0.3 s.
        /// </summary>
        float _nextQuipCheck;
        /// <summary>
        /// The exact RavenText object added for the pending visit or quip. IsPending compares by
        /// reference when it is set.
        /// </summary>
        Raven.RavenText _pendingText;
        /// <summary>
        /// Time.time when the talking quick raven is done. Above zero only between QuipLanded and
        /// QuipDone, and RavenBusy reads it.
        /// </summary>
        float _quipEndsAt;
        /// <summary>
        /// The raven that landed with our quip. Update ends the quip if this raven is destroyed.
        /// </summary>
        Raven _quipRaven;
        /// <summary>
        /// A negative value means the calm pause is rolled again on the next ReactiveReady call.
        /// Awake never rolls it; Tick resets it to -1 after each group decision.
        /// </summary>
        float _quietCooldown = -1f;
        /// <summary>
        /// Seconds a quick raven keeps talking, at least 3. Awake sets it from the "Talk seconds"
        /// entry and keeps it current.
        /// </summary>
        float QuipSeconds = 15f;
        /// <summary>
        /// Both start far in the past so the busy and calm cooldowns in ReactiveReady are already
        /// met when the session begins.
        /// </summary>
        float _lastReactive = -99999f, _lastVisit = -99999f;

        ConfigEntry<bool> _sharedRavens;
        ConfigEntry<float> _minGapMinutes;
        /// <summary>
        /// The Composer tag that started the last Group.Ask. Tick reuses it when the group decides,
        /// and the two-argument Quip passes it as the preferred tag.
        /// </summary>
        string _askedTag;

        /// <summary>
        /// Raw config subfolder path. The PhraseDir property maps it through Lang. It stays null
        /// until Awake reaches the phrase file step.
        /// </summary>
        string _phraseDir;
        /// <summary>
        /// Time.time of the next Tick. Update holds ticks to one every five seconds.
        /// </summary>
        float _nextTick;
        /// <summary>
        /// Time.time of the last logged Tick exception, so a failing tick logs at most once in 300
        /// s.
        /// </summary>
        float _lastTickError = -99999f;
        /// <summary>
        /// Key of the temporary text now waiting for the player, or null. RavenBusy, Waiting and
        /// MomentLine treat non-null as "a raven is already on its way".
        /// </summary>
        string _pendingKey;
        /// <summary>
        /// Time.time when the pending text was added. Tick measures its timeout from here.
        /// </summary>
        float _pendingSince;
        /// <summary>
        /// Together with _pendingSpawned, decides in Tick whether an expired visit schedules a
        /// retry. MarkSpawned sets _pendingSpawned once a raven appears for the pending text.
        /// </summary>
        bool _pendingScheduled;
        bool _pendingSpawned;

        bool _windowOpen;
        /// <summary>
        /// Admin window position and size. OnGUI clamps it to the screen every frame, and the
        /// height never goes above 700 px.
        /// </summary>
        Rect _windowRect = new Rect(80f, 80f, 540f, 700f);
        Vector2 _playerScroll;
        /// <summary>
        /// Player chosen in the admin window. 0 means none is chosen, and the send button stays
        /// disabled.
        /// </summary>
        long _targetUid;
        string _targetName = "";
        bool _sendMunin;
        /// <summary>
        /// Admin window mode: false sends a normal visit that waits for E, true sends a quick raven
        /// that speaks its line at once.
        /// </summary>
        bool _sendQuick;
        string _adminTitle = "", _adminText = "";
        string _status = "";
        Vector2 _previewScroll;
        /// <summary>
        /// Preview text from the two test buttons. It is cleared when the mode changes or on the
        /// clear button.
        /// </summary>
        string _preview = "";
        ConfigEntry<float> _shoulderScale;
        /// <summary>
        /// Index 0, 1, 2 hold x, y, z. SaveShoulder writes them back in the same order.
        /// </summary>
        ConfigEntry<float>[] _shoulderOff, _shoulderRot;
        ConfigEntry<float> _huginTilt, _muninTilt;
        /// <summary>
        /// The second config file, tuning.cfg. Hide creates it on its first call.
        /// </summary>
        ConfigFile _tuning;
        /// <summary>
        /// Entries in the main config that no bound setting claims. Hide moves matching values from
        /// here into tuning.cfg.
        /// </summary>
        Dictionary<ConfigDefinition, string> _mainOrphans;
        /// <summary>
        /// Set when Hide moved at least one value. SaveMovedSettings then writes both files once.
        /// </summary>
        bool _orphansMoved;
        /// <summary>
        /// Built lazily inside OnGUI, because GUI.skin can only be read while OnGUI runs.
        /// </summary>
        GUIStyle _windowStyle;
        Texture2D _windowBg;

        internal string PhraseDir
        {
            // Null before Awake has set _phraseDir. After that, Lang.PhraseDir maps the base
            // folder, presumably to the folder of the current phrase language.
            get { return _phraseDir == null ? null : Lang.PhraseDir(_phraseDir); }
        }

        /// <summary>
        /// The order of steps matters here. Instance and Lang.Logger come first for everything
        /// below. Migrate copies an older config before any Bind, so bound values come from it.
        /// SaveMovedSettings runs only after BindRavenItem and BindTrust have created the Hide
        /// entries. Harmony patching runs last, once every static setting holds its value.
        /// </summary>
        void Awake()
        {
            Instance = this;
            Lang.Logger = Log;
            Migrate();
            var langEntry = Config.Bind("0. Language", "Language", "Auto",
                "Language of the mod: Auto (the game's language), or a language name as the game calls it "
                + "(English, Ukrainian, Polish...). A language the mod has no words for speaks English. "
                + "Translations: config/RavenWatch/lang/<Language>/.");
            // Lang.Forced takes the stored language now. The handler below sets it again and
            // reloads Lang whenever the entry changes at runtime.
            Lang.Forced = langEntry.Value;
            langEntry.SettingChanged += (o, e) => { Lang.Forced = langEntry.Value; Lang.Reload(); };
            _visitsEnabled = Config.Bind("1. Visits", "Enabled", true, "Hugin and Munin visit you now and then with a phrase.");
            _minDays = Config.Bind("1. Visits", "Min days between visits", 3f, "Fewest in-game days between two visits.");
            _maxDays = Config.Bind("1. Visits", "Max days between visits", 5f, "Most in-game days between two visits.");
            _muninChance = Config.Bind("1. Visits", "Munin chance percent", 30, new ConfigDescription(
                "Chance that Munin comes instead of Hugin.", new AcceptableValueRange<int>(0, 100)));
            _unansweredMinutes = Config.Bind("1. Visits", "Leaves after minutes", 5f,
                "If nobody talks to the raven, it gives up after this many real minutes.");
            // A stored value of exactly 10 is rewritten to the current default of 5. Any other
            // value the player set is kept.
            if (Mathf.Approximately(_unansweredMinutes.Value, 10f)) _unansweredMinutes.Value = 5f;

            _adminKey = Config.Bind("2. Admin", "Window key", new KeyboardShortcut(KeyCode.Insert), "Opens the admin window for sending a raven (admins only).");
            // Hide binds into tuning.cfg rather than the main config. A value left in the main
            // file under the same section and key is carried over.
            _lookBackMinutes = Hide("1. Visits", "Hugin looks back minutes", 10f, "Hugin comments on what you did in this many real minutes before he lands.");
            // Minutes to seconds with a floor of one minute: 10 gives 600 s, while 0 or a negative
            // value gives 60 s.
            Diary.WindowSeconds = Mathf.Max(1f, _lookBackMinutes.Value) * 60f;

            _reactiveEnabled = Config.Bind("3. Reactive Hugin", "Enabled", true,
                "Besides the planned visits, Hugin comes on his own soon after something notable happens (a boss, a death, a narrow escape...).");
            _reactiveLookBack = Hide("3. Reactive Hugin", "Looks back minutes", 20f,
                "How many real minutes the reactive Hugin considers.");
            _reactiveCooldown = Config.Bind("3. Reactive Hugin", "Cooldown minutes", 30f,
                "Quick ravens on a calm day: the pause after one is random between this and the max below (real minutes).");
            _reactiveCooldownMax = Config.Bind("3. Reactive Hugin", "Cooldown minutes max", 40f,
                "Upper end of the calm pause between quick ravens.");
            _busyCooldown = Hide("3. Reactive Hugin", "Busy cooldown minutes", 10f,
                "When a lot happens, quick ravens may come this soon after the previous raven, but never sooner.");
            _busyEvents = Hide("3. Reactive Hugin", "Busy events", 4, new ConfigDescription(
                "How many notable events (deaths, narrow escapes, a boss, a level, a new biome...) since the last quick raven "
                + "count as a lot. Fewer events give a pause between the busy and the calm one.",
                new AcceptableValueRange<int>(2, 20)));
            _reactiveMinScore = Hide("3. Reactive Hugin", "Min importance", 60, new ConfigDescription(
                "How notable an event must be: boss 100, several deaths 92, death 88, narrow escape 80, level 75, "
                + "friendly fire 68, slaughter 65, prey escaped 62, fled 60, new biome 60. Fresher events count more.",
                new AcceptableValueRange<int>(1, 100)));
            _reactiveDelay = Hide("3. Reactive Hugin", "Delay seconds", 45f,
                "He comes only after the event is this old, so not in the middle of a fight.");
            // Read once here with no change handler, so a change takes effect only after a
            // restart.
            RavenSpeech.Enabled = Config.Bind("3. Reactive Hugin", "Speech cards", true,
                "The ravens speak in cards of their own (blue frame Hugin, red Munin) over the raven, or under the hotbar with "
                + "an arrow when your raven is out of view. Off: the game's small speech bubble.").Value;
            var quipSecs = Hide("3. Reactive Hugin", "Talk seconds", 15f,
                "How long a quick raven's words stay over it before it flies off.");
            // Floored at 3 s: a stored 2 gives 3. The handler on the next line applies the same
            // floor on change.
            QuipSeconds = Mathf.Max(3f, quipSecs.Value);
            quipSecs.SettingChanged += (o, e) => QuipSeconds = Mathf.Max(3f, quipSecs.Value);
            _reactiveMuninChance = Config.Bind("3. Reactive Hugin", "Munin chance percent", 40, new ConfigDescription(
                "Chance that Munin comes instead of Hugin to comment on an event. Either way the raven says one line "
                + "straight away and flies off.", new AcceptableValueRange<int>(0, 100)));
            // A stored 30 is rewritten to the current default of 40. Other values are kept.
            if (_reactiveMuninChance.Value == 30) _reactiveMuninChance.Value = 40;
            // UpdateKeep needs _reactiveLookBack bound, so it runs only after that entry exists.
            // The handlers further down call it again on changes to either look-back.
            UpdateKeep();

            _minGapMinutes = Config.Bind("1. Visits", "Min minutes between any visits", 15f,
                "No raven (planned or reactive) comes sooner than this many real minutes after the previous one.");

            // These three group limits are read here and kept current by handlers. Their
            // descriptions mark them as server settings; Group applies them.
            var groupMax = Hide("3. Reactive Hugin", "Max per group", 2, new ConfigDescription(
                "Server setting: at most this many players standing close together get a reactive Hugin "
                + "within the group window (a party after the same fight).", new AcceptableValueRange<int>(1, 10)));
            var groupRadius = Hide("3. Reactive Hugin", "Group radius meters", 50f,
                "Server setting: players within this distance count as one group.");
            var groupWindow = Hide("3. Reactive Hugin", "Group window minutes", 10f,
                "Server setting: how long a reactive visit counts toward the group limit.");
            Group.MaxPerGroup = groupMax.Value;
            Group.Radius = groupRadius.Value;
            // Minutes to seconds, floored at one minute: 10 gives 600 s.
            Group.WindowSeconds = Mathf.Max(1f, groupWindow.Value) * 60f;
            groupMax.SettingChanged += (o, e) => Group.MaxPerGroup = groupMax.Value;
            groupRadius.SettingChanged += (o, e) => Group.Radius = groupRadius.Value;
            groupWindow.SettingChanged += (o, e) => Group.WindowSeconds = Mathf.Max(1f, groupWindow.Value) * 60f;

            _sharedRavens = Config.Bind("4. Shared ravens", "Enabled", true,
                "Players nearby see a copy of the raven that landed next to someone, with its words above it.");
            var excl = Config.Bind("1. Visits", "Exclamation mark", true,
                "Your own raven shows a ! above its head until you talk to it.");
            // Exclamation starts from the stored value and follows later changes through the
            // handler.
            Exclamation = excl.Value;
            excl.SettingChanged += (o, e) => Exclamation = excl.Value;
            Shared.Enabled = _sharedRavens.Value;
            var sharedPin = Config.Bind("4. Shared ravens", "Map pin", true,
                "A temporary map mark shows where a raven landed by another player, until it flies off.");
            // Drops two orphaned keys from an older section name before the shared-raven map pin
            // is read.
            DropOldSharedKeys();
            Shared.MapPin = sharedPin.Value;
            sharedPin.SettingChanged += (o, e) => Shared.MapPin = sharedPin.Value;
            // Turning shared ravens off at runtime also calls Shared.Reset.
            _sharedRavens.SettingChanged += (o, e) => { Shared.Enabled = _sharedRavens.Value; if (!Shared.Enabled) Shared.Reset(); };

            // A change to Hugin's look-back moves both the diary window and the keep time, because
            // KeepSeconds is derived from WindowSeconds.
            _lookBackMinutes.SettingChanged += (o, e) =>
            {
                Diary.WindowSeconds = Mathf.Max(1f, _lookBackMinutes.Value) * 60f;
                UpdateKeep();
            };
            _reactiveLookBack.SettingChanged += (o, e) => UpdateKeep();

            // BindRavenItem also calls BindTrust, so every Hide entry of both sections exists
            // before SaveMovedSettings writes the moved values.
            BindRavenItem();
            SaveMovedSettings();
            // Set only now, so PhraseDir returns null to anything that asked for it earlier in
            // Awake.
            _phraseDir = Path.Combine(Paths.ConfigPath, Name);
            // MigrateFiles and MuninVoice run on the base folder, before the defaults are written.
            // A failure anywhere here is logged, and Awake goes on to the language handler and
            // patching.
            try
            {
                Grammar.MigrateFiles(_phraseDir);
                Grammar.MuninVoice(_phraseDir);
                // The defaults are written inside a Lang.Phrase() scope, so the language active in
                // that scope decides which PhraseDir they go to.
                using (Lang.Phrase())
                {
                    Phrases.EnsureDefaults(PhraseDir);
                    Composer.EnsureDefaults(PhraseDir);
                }
            }
            catch (Exception e) { Logger.LogError("Phrase files: " + e.Message); }
            // Each language change writes the defaults again for the new phrase language. Failures
            // are logged with that language's name.
            Lang.Changed += () =>
            {
                try
                {
                    using (Lang.Phrase())
                    {
                        Phrases.EnsureDefaults(PhraseDir);
                        Composer.EnsureDefaults(PhraseDir);
                    }
                }
                catch (Exception e) { Logger.LogError("Phrase files (" + Lang.PhraseLanguage + "): " + e.Message); }
            };

            // Each type is patched on its own. A class whose patch throws is logged with its inner
            // exception message, and the remaining types are still patched.
            var harmony = new Harmony(Guid);
            foreach (var type in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly))
            {
                try { harmony.CreateClassProcessor(type).Patch(); }
                catch (Exception e) { Logger.LogError("Patch " + type.FullName + " failed, the rest goes on: " + (e.InnerException ?? e).Message); }
            }
        }

        /// <summary>
        /// Binds every raven-item, gift and passive setting. Each HFloat or Use call sets its
        /// static target now, again on every change, and whenever ServerConfig re-applies it.
        /// Config.Bind and Float entries go to the main file, and Hide and HFloat entries go to
        /// tuning.cfg.
        /// </summary>
        void BindRavenItem()
        {
            // Read once: no change handler is attached, in line with the description asking for a
            // restart.
            RavenItem.Enabled = Config.Bind("5. Raven items", "Enabled", true,
                "Haldor sells Hugin and Munin as items; right click puts one on its own shoulder (Hugin right, Munin left, "
                + "the belt stays free), where it sits and have their own keys. Needs a restart. The server and every "
                + "player need the same setting.").Value;
            // Use with an int entry: the lambda receives the value ServerConfig.Get gives for the
            // entry and stores it on the static class.
            Use(Config.Bind("5. Raven items", "Hugin price", 1500, "Coins Haldor asks for Hugin."), v => RavenItem.HuginPrice = v);
            Use(Config.Bind("5. Raven items", "Munin price", 1500, "Coins Haldor asks for Munin."), v => RavenItem.MuninPrice = v);
            Use(Config.Bind("5. Raven items", "Fate stone price", 1000, "Coins for the stone that rolls the worn raven's bonus and drawback again."), v => RavenItem.RerollPrice = v);
            Use(Config.Bind("5. Raven items", "Parchment price", 50, "Coins Haldor asks for one parchment: every letter a raven carries to another player takes one."), v => RavenItem.LetterPrice = v);
            // The setter floors negatives to 0, so the post can never cost negative strength.
            HFloat("5. Raven items", "Post letter cost", 20f, "Strength a raven spends to carry a letter to another player.", v => Post.LetterCost = Mathf.Max(0f, v));
            HFloat("5. Raven items", "Post parcel cost", 30f, "Strength a raven spends to carry a parcel (one small thing) to another player.", v => Post.ParcelCost = Mathf.Max(0f, v));
            HFloat("5. Raven items", "Post parcel max weight", 2f, "Kilograms a parcel may weigh at most (coins: as many as fit in this weight).", v => Post.MaxWeight = Mathf.Max(0.1f, v));
            // Rounded, then clamped to the seven trust levels: 2.6 gives 3, 0 gives 1, 9 gives 7.
            HFloat("5. Raven items", "Post letter trust level", 2f, "The trust level a raven carries a letter from (each raven its own).", v => Post.LetterLevel = Mathf.Clamp(Mathf.RoundToInt(v), 1, 7));
            HFloat("5. Raven items", "Post parcel trust level", 3f, "The trust level a raven carries a parcel from (each raven its own).", v => Post.ParcelLevel = Mathf.Clamp(Mathf.RoundToInt(v), 1, 7));
            HFloat("5. Raven items", "Post wait seconds", 20f, "How long a raven with the post waits by its receiver for a fight or an open window to end before it hands it over anyway.", v => Post.WaitMax = Mathf.Clamp(v, 0f, 120f));
            // RavenKeys binds its own key entries into the main config.
            RavenKeys.Bind(Config);
            BindTrust();
            RavenSkills.Animations = Config.Bind("5. Raven items", "Ability gestures", true,
                "The hero makes a gesture on some abilities (fury: the boss power gesture, light: a toast, scream: a roar, "
                + "scouting: pointing, wings: a challenge, healing: drinking). Everyone sees it.").Value;
            RavenRadial.Enabled = Config.Bind("5. Raven items", "Radial menu group", true,
                "A Ravens group in the game's radial menu (G) with the worn ravens' abilities.").Value;
            // The default is whatever Power.KillSpecial holds before binding, so the built-in
            // table becomes the config default. The setter then overwrites it with the stored or
            // server value.
            Use(Hide("5. Raven items", "Munin kill strength: strong creatures", Power.KillSpecial,
                "Strength Munin gets for killing these creatures (PrefabName:strength, comma-separated; ×1.5 for each star). Any other creature gives 1 (+1 a star)."), v => Power.KillSpecial = v);
            Use(Hide("5. Raven items", "Munin kill strength: bosses", Power.KillBosses,
                "Strength Munin gets for each boss (PrefabName:strength). A boss not on the list (another mod's) gives the next setting."), v => Power.KillBosses = v);
            HFloat("5. Raven items", "Munin kill strength: other bosses", 30f, "Strength for a boss not on the list above.", v => Power.OtherBoss = Mathf.Max(0f, v));
            // 0 is passed through unchanged. The description calls 0 off; what that means is up to
            // Power.
            HFloat("5. Raven items", "Hugin per Path of Valheiman level", 15f, "With Path of Valheiman installed: strength Hugin gets for each new character level (above the highest ever reached). 0 = off.", v => Power.PovLevelGain = v);
            HFloat("5. Raven items", "Hugin thought cost", 1f, "Strength (of 100) a thought takes.", v => Power.ThoughtCost = v);
            HFloat("5. Raven items", "Munin thought cost", 1f, "Strength Munin's thought takes.", v => Power.MuninThoughtCost = v);
            HFloat("5. Raven items", "New runes: Hugin strength", 20f, "Strength Hugin gets from a runestone text (or a Vegvisir boss) this character never read.", v => Power.NewStoneHugin = v);
            HFloat("5. Raven items", "New runes: Munin strength", 10f, "Strength Munin gets from the same: he remembers.", v => Power.NewStoneMunin = v);
            HFloat("5. Raven items", "Reread runes: Hugin strength", 5f, "Strength Hugin gets for reading a known runestone or Vegvisir again (the first few different stones of a game day).", v => Power.RereadHugin = v);
            // Rounded to a whole count of stones: 4.6 gives 5.
            HFloat("5. Raven items", "Reread runes: stones per day", 5f, "How many different known stones a game day pay for reading again.", v => Power.RereadPerDay = Mathf.RoundToInt(v));
            GainNote.On = Config.Bind("5. Raven items", "Show gains in corner", true,
                "A short line in the top-left corner when a raven gets strength or trust (gathered for a few seconds, one line per raven).").Value;
            HFloat("5. Raven items", "Hugin scout cost", 40f, "Strength a scouting flight takes.", v => Power.ScoutCost = v);
            // The overload with an old default: a stored 70 becomes 60 before Use. Any other value
            // stays as set.
            HFloat("5. Raven items", "Munin scream cost", 60f, 70f, "Strength a scream takes.", v => Power.ScreamCost = v);
            HFloat("5. Raven items", "Hugin thought cooldown seconds", 5f, "Pause between two thoughts.", v => RavenSkills.ThoughtCooldown = v);
            // Percent to a 0–1 share: 75 gives 0.75, and 150 is clamped to 1. A stored 60 is first
            // rewritten to 100.
            HFloat("5. Raven items", "Thought assembled percent", 100f, 60f, "How often a raven's thought is a sentence put together from parts (hugin_patterns.txt, munin_patterns.txt) rather than a whole line, when the theme has both.",
                v => Patterns.Share = Mathf.Clamp01(v / 100f));
            HFloat("5. Raven items", "Munin thought cooldown seconds", 5f, "Pause between two of Munin's thoughts.", v => RavenSkills.MuninThoughtCooldown = v);
            HFloat("5. Raven items", "Hugin scout cooldown seconds", 300f, "Pause between two scouting flights.", v => RavenSkills.ScoutCooldown = v);
            HFloat("5. Raven items", "Hugin scout seconds", 30f, "How long the enemies stay marked on the map, from Hugin's return.", v => RavenSkills.ScoutSeconds = v);
            HFloat("5. Raven items", "Hugin scout away seconds", 12f, "How soon Hugin is back on your shoulder with his report (the marks stay on the map longer).", v => RavenSkills.ScoutAwaySeconds = v);
            HFloat("5. Raven items", "Hugin scout map radius", 300f, "Meters of map cleared around you, at trust level 1.", v => RavenSkills.ScoutRevealRadius = v);
            HFloat("5. Raven items", "Hugin scout map radius at top level", 450f, "And at the top level; the levels between in equal steps.", v => RavenSkills.ScoutRevealRadiusTop = v);
            HFloat("5. Raven items", "Hugin scout enemy radius", 100f, "Enemies this close get marked (with their trophy as the icon).", v => RavenSkills.ScoutEnemyRadius = v);
            HFloat("5. Raven items", "Hugin scout ore radius", 100f, "Ore deposits this close get marked on the map (copper, tin, silver veins, scrap piles, flametal...). 0 = off.", v => RavenSkills.ScoutOreRadius = v);
            HFloat("5. Raven items", "Hugin scout ore minutes", 5f, "How long the ore marks stay on the map, from Hugin's return.", v => RavenSkills.ScoutOreMinutes = v);
            HFloat("5. Raven items", "Hugin scout dungeon radius", 300f,
                "Ways under the ground (crypts, burial chambers, caves, infested mines...) this close get marked on the map, "
                + "as long as the ore marks stay. Only what the game has loaded around you can be seen. 0 = off.",
                v => RavenSkills.ScoutDungeonRadius = v);
            HFloat("5. Raven items", "Hugin scout dungeon radius at top level", 450f,
                "Dungeons marked this far at the top level of trust; the levels between in equal steps.",
                v => RavenSkills.ScoutDungeonRadiusTop = v);
            // Minutes to seconds: 40 gives 2400. A stored 45 is first rewritten to 40.
            HFloat("5. Raven items", "Munin scream cooldown minutes at level 1", 40f, 45f, "Pause between two screams at trust level 1.", v => RavenSkills.ScreamCooldown = v * 60f);
            HFloat("5. Raven items", "Munin scream cooldown minutes at top level", 25f, 30f, "And at the top level; the levels between in equal steps.", v => RavenSkills.ScreamCooldownTop = v * 60f);
            HFloat("5. Raven items", "Munin scream radius", 6f, "Enemies this close lose their balance.", v => RavenSkills.ScreamRadius = v);
            HFloat("5. Raven items", "Munin scream fear seconds", 3f, "How long the enemies it reaches run from you (not bosses). 0 = they only lose their balance.", v => Fear.Seconds = Mathf.Clamp(v, 0f, 10f));
            HFloat("5. Raven items", "Munin fury cost", 60f, 40f, "Strength Munin's fury takes.", v => Power.FuryCost = v);
            HFloat("5. Raven items", "Munin fury cooldown minutes at level 1", 45f, 40f, "Pause between two furies at trust level 1.", v => RavenSkills.FuryCooldown = v * 60f);
            HFloat("5. Raven items", "Munin fury cooldown minutes at top level", 25f, 20f, "And at the top level; the levels between in equal steps.", v => RavenSkills.FuryCooldownTop = v * 60f);
            HFloat("5. Raven items", "Munin fury seconds at level 1", 10f, "How long the fury lasts at trust level 1.", v => Fury.Seconds = v);
            HFloat("5. Raven items", "Munin fury seconds at top level", 20f, "And at the top level.", v => Fury.SecondsTop = v);
            {
                var fc = Hide("5. Raven items", "Munin fury effect color", "#BDC2CC",
                    "Color of the effect around you on Munin's fury, as #RRGGBB (raven grey; the boss power's own is red).");
                Color fcColor;
                if (ColorUtility.TryParseHtmlString(fc.Value, out fcColor)) Fury.FxColor = fcColor;
            }
            // A percent becomes a multiplier: 35 gives 1.35, and a negative value gives 1, so
            // attacks never slow down.
            HFloat("5. Raven items", "Munin fury attack speed percent", 35f, "How much faster you attack in fury.", v => Fury.Multiplier = 1f + Mathf.Max(0f, v) / 100f);
            Use(Config.Bind("5. Raven items", "Shoulder change wait", true,
                "A raven taken off the shoulder takes offence: no raven of that kind sits there again for a while, and one cannot be swapped for another. "
                + "Each raven on its own; dying and loading do not count. raven ready ends it."), v => RavenSeat.Enabled = v);
            HFloat("5. Raven items", "Shoulder change wait minutes", 30f, "How long that lasts.", v => RavenSeat.Minutes = v);
            HFloat("5. Raven items", "Shoulder on/off seconds", 1f,
                "How long the hero takes to put a raven on the shoulder or take it off (the game's equipping move, as with gear). 0: at once.",
                v => RavenSeat.EquipSeconds = v);
            // Float binds into the main config rather than tuning.cfg, but otherwise works like
            // HFloat.
            Float("5. Raven items", "Quiet seconds between own lines", 90f,
                "The ravens' own lines (reactions to events, talks with each other, fireside stories, asking for food) "
                + "leave this much quiet after one has been read; an event may come after 20 s.",
                v => Director.Gap = Mathf.Max(0f, v));
            HFloat("5. Raven items", "Moment word chance", 50f,
                "A fall, a heavy load, a dungeon, a portal, a fish, a long go at trees or ore: the chance (%) the ravens say "
                + "anything at all when it happens (each kind at most every 5–15 minutes).",
                v => RavenTalk.MomentChance = Mathf.Clamp01(v / 100f));
            // One value drives two fields: 35 gives a 0.35 chance with talk on, and 0 switches
            // emote talk off entirely.
            Float("5. Raven items", "Emote words chance", 35f,
                "You start an emote (a dance, a wave, a bow, a cry...): the chance (%) a raven has a word about it a moment "
                + "later. 0: never.",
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
            CrossTalk.Enabled = Config.Bind("5. Raven items", "Talks with other players ravens", true,
                "Your ravens talk with the ravens of other players near you: when you meet after a while (the first time "
                + "they get acquainted), after a boss beaten together, by the same fire. Everyone near sees the talk "
                + "between the players, and it goes to the chat.").Value;
            Float("5. Raven items", "Ravens touch the world", 100f,
                "How often your ravens fly by themselves to something near and sit on it a while: a sign to read out, "
                + "a berry bush to peck at (in percent; 100: about once every 10-20 minutes when all is calm). 0: never.",
                v => WorldVisit.Mul = Mathf.Max(0f, v / 100f));
            // SitOn keeps the entry itself rather than its value, so it can read the current
            // setting whenever it needs it.
            SitOn.LetOthers = Config.Bind("5. Raven items", "Other players ravens may sit on me", true,
                "Other players may send their raven to sit on your head or a free shoulder (the orders circle, There). "
                + "A roll shakes it off. Off: no raven of theirs sits on you.");
            HFloat("5. Raven items", "Seat on a head up", 0.19f,
                "Metres from the head bone of a player to where a raven sits on their head, along the head (it tilts and turns with it).", v => SitOn.HeadUp = v);
            HFloat("5. Raven items", "Seat on a head forward", 0.03f,
                "Metres forward (minus: back) along the head from that point.", v => SitOn.HeadFwd = v);
            HFloat("5. Raven items", "Words in passing chance", 30f,
                "You run past another player with ravens (within a few metres): the chance (%) one raven throws theirs a word "
                + "(sometimes answered), over the heads and in the chat. Works with the talks with other players' ravens on. "
                + "0: never.",
                v => { PassTalk.Chance = Mathf.Clamp01(v / 100f); PassTalk.Enabled = v > 0f; });
            HFloat("5. Raven items", "Words in passing pause minutes", 10f,
                "The same two players: a word in passing at most this often, and not this soon after a talk of their ravens.",
                v => PassTalk.PairMinutes = Mathf.Max(0f, v));
            HFloat("5. Raven items", "Talks with other players ravens pause minutes", 6f,
                "At least this long between two such talks your ravens are in (after a boss: half).",
                v => CrossTalk.GapMinutes = Mathf.Max(1f, v));
            // Rounded and floored at 1: 4.6 gives 5, and 0.4 rounds to 0 and is raised to 1.
            Float("5. Raven items", "Own lines per 10 minutes", 4f,
                "How many own lines both ravens may say in 10 minutes (a talk counts as one; events may go 2 over). "
                + "What answers your own doing (gifts, thought, feeding) is never held back.",
                v => Director.PerTenMinutes = Mathf.Max(1, Mathf.RoundToInt(v)));
            TalmeVikShoulders.Wanted = Config.Bind("5. Raven items", "TalmeVik UI shoulder cells", true,
                "With TalmeVik UI: two round shoulder cells on the head cell of its doll (Munin left, Hugin right), and "
                + "a raven on the shoulder leaves the bag. Off, or without TalmeVik UI: the ravens on the shoulders stay in the bag with the worn frame.").Value;
            // Clamped to 16–40 px. A stored 28 is first rewritten to 30.
            HFloat("5. Raven items", "TalmeVik UI shoulder cell size", 30f, 28f, "Size of those cells in pixels (TalmeVik UI's cell is 64).", v => TalmeVikShoulders.Size = Mathf.Clamp(v, 16f, 40f));
            HFloat("5. Raven items", "TalmeVik UI shoulder cell out", -10f, 2f, "How far the centre of each cell lies past the head cell's side, pixels (negative: inside it).", v => TalmeVikShoulders.OutX = Mathf.Clamp(v, -30f, 30f));
            HFloat("5. Raven items", "TalmeVik UI shoulder cell down", 2f, 4f, "How far the centre lies below the head cell's bottom edge, pixels (negative: above it).", v => TalmeVikShoulders.DownY = Mathf.Clamp(v, -30f, 30f));
            Use(Hide("5. Raven items", "Small passives", true, "Munin's anger and Hugin's light step: small passives every awake raven has from the first level of trust."), v => WeakPassive.Enabled = v);
            HFloat("5. Raven items", "Small passives cost", 10f, "Strength a small passive takes when it starts.", v => WeakPassive.Cost = v);
            HFloat("5. Raven items", "Small passives cooldown minutes", 30f, "How often a small passive can start at most.", v => WeakPassive.CooldownMinutes = v);
            HFloat("5. Raven items", "Small passives minutes", 5f, "How long a small passive lasts.", v => WeakPassive.Seconds = v * 60f);
            HFloat("5. Raven items", "Munin anger damage percent", 10f, "How much more damage you deal while Munin is angry.", v => WeakPassive.AngerPercent = v);
            HFloat("5. Raven items", "Hugin light step stamina percent", 10f, "How much faster stamina comes back during Hugin's light step.", v => WeakPassive.StepPercent = v);
            Use(Hide("5. Raven items", "Small passives from trust level", 2, "Hugin's light step and Munin's anger work from this level of trust on."), v => RavenAbilities.WeakUnlock = v);
            // A stored 3 is rewritten to 4 before Use passes the value to
            // RavenAbilities.StrongUnlock.
            var weakFix = Hide("5. Raven items", "Strong passives from trust level", 4, "Hugin's last chance and Munin's blood fury work from this level of trust on.");
            if (weakFix.Value == 3) weakFix.Value = 4;
            Use(weakFix, v => RavenAbilities.StrongUnlock = v);
            Use(Hide("5. Raven items", "Munin blood fury", true, "Munin's passive: when your health falls low, for a while you hit harder and faster."), v => BloodFury.Enabled = v);
            HFloat("5. Raven items", "Munin blood fury cost", 50f, 40f, "Strength the blood fury takes; with less it does not start.", v => BloodFury.Cost = v);
            HFloat("5. Raven items", "Munin blood fury cooldown minutes at first level", 30f, "How long before it can start again, at the trust level it opens.", v => BloodFury.CooldownMinutes = v);
            HFloat("5. Raven items", "Munin blood fury cooldown minutes at top level", 10f, "And at the top level; the levels between in equal steps.", v => BloodFury.CooldownMinutesTop = v);
            HFloat("5. Raven items", "Munin blood fury seconds", 15f, "How long it lasts.", v => BloodFury.Seconds = v);
            // Clamped to 1–99 % and turned into a share: 30 gives 0.3, and 0 gives 0.01, so the
            // threshold is never zero.
            HFloat("5. Raven items", "Munin blood fury health percent", 30f, "It starts when your health falls below this share.", v => BloodFury.Threshold = Mathf.Clamp(v, 1f, 99f) / 100f);
            HFloat("5. Raven items", "Munin blood fury damage percent", 30f, "How much more damage you deal.", v => BloodFury.DamagePercent = v);
            HFloat("5. Raven items", "Munin blood fury attack speed percent", 20f, "How much faster you attack (multiplies with Fury).", v => BloodFury.SpeedPercent = v);
            Use(Hide("5. Raven items", "Ravens stay after death", true,
                "Hugin's «Loyalty» and Munin's «Stubbornness»: when you die, each raven on your shoulder may stay there instead of going into the grave."),
                v => Loyal.Enabled = v);
            HFloat("5. Raven items", "Munin death strength minutes", 10f, "Your death gives Munin strength at most once in this many minutes (0: every death).", v => Power.DeathGainMinutes = Mathf.Max(0f, v));
            HFloat("5. Raven items", "Ravens stay after death chance", 30f, "The chance (%) for each raven, rolled on its own.", v => Loyal.Chance = Mathf.Clamp01(v / 100f));
            Use(Hide("5. Raven items", "Ravens stay after death from trust level", 3, "That passive works from this level of trust on."),
                v => Loyal.UnlockLevel = Mathf.Clamp(v, 1, 7));
            Use(Hide("5. Raven items", "Hugin last chance", true,
                "Hugin's passive: a blow that would kill you leaves you 1 health and a moment when nothing hurts you."), v => LastChance.Enabled = v);
            HFloat("5. Raven items", "Hugin last chance cost", 50f, "Strength the last chance takes; with less it does not save you.", v => LastChance.Cost = v);
            HFloat("5. Raven items", "Hugin last chance cooldown minutes", 10f, "How long before Hugin can save you again.", v => LastChance.CooldownMinutes = v);
            HFloat("5. Raven items", "Hugin last chance safe seconds", 2f, "How long nothing hurts you after the save.", v => LastChance.SafeSeconds = v);
            HFloat("5. Raven items", "Hugin light cost", 20f, "Strength Hugin's light takes.", v => Power.LightCost = v);
            HFloat("5. Raven items", "Hugin light cooldown seconds", 300f, "Pause between two lights, counted from the start.", v => RavenSkills.LightCooldown = v);
            HFloat("5. Raven items", "Hugin light seconds", 300f, "How long the wisp shines over your head.", v => RavenLight.Seconds = v);
            // Floored at 10 %, then turned into a multiplier: 125 gives 1.25, and 5 gives 0.1.
            HFloat("5. Raven items", "Hugin light radius percent", 125f, "How far the light reaches, against a torch (100 = as a torch). Takes effect on the next light.",
                v => RavenLight.RangeMultiplier = Mathf.Max(10f, v) / 100f);
            HFloat("5. Raven items", "Hugin light talk chance", 50f, "The chance (%) Hugin says something when you light the wisp.", v => RavenSkills.LightTalkChance = Mathf.Clamp01(v / 100f));
            RavenLight.GameSounds = Hide("5. Raven items", "Hugin light game sounds", true,
                "The sounds the wisp brings from the game (the torch's and the Wisplight ball's own). Off: the wisp is silent. Takes effect on the next light.").Value;
            HFloat("5. Raven items", "Hugin light sound volume", 70f,
                "How loud the wisp's sounds are (switch-on, hum, and the switch-on backwards when it goes out), against the Wisplight's own (100). Takes effect on the next light.",
                v => RavenLight.SoundVolume = Mathf.Clamp(v, 0f, 200f) / 100f);
            HFloat("5. Raven items", "Hugin light follow lag seconds", 0.6f,
                "How slowly the wisp catches up with its spot over your head when you move off (0: fixed to it, as before).",
                v => WispLife.FollowLag = Mathf.Clamp(v, 0f, 3f));
            HFloat("5. Raven items", "Hugin light runes per second", 1.2f,
                "How many runes drift off the wisp each second (0: none). Takes effect on the next light.",
                v => RavenLight.RunesPerSecond = Mathf.Clamp(v, 0f, 10f));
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
            HFloat("5. Raven items", "Hugin dome cost", 60f, "Strength Hugin's dome («Under the Wing») takes.", v => Power.DomeCost = v);
            HFloat("5. Raven items", "Hugin dome cooldown minutes at level 1", 10f, "Pause between two domes at the trust level it opens on, counted from the start.", v => RavenSkills.DomeCooldown = v * 60f);
            HFloat("5. Raven items", "Hugin dome cooldown minutes at top level", 7f, "And at the top level; the levels between in equal steps.", v => RavenSkills.DomeCooldownTop = v * 60f);
            HFloat("5. Raven items", "Hugin dome seconds at level 1", 60f, "How long the dome stands at the lowest trust level.", v => Dome.Seconds = v);
            HFloat("5. Raven items", "Hugin dome seconds at top level", 90f, "And at the top level.", v => Dome.SecondsTop = v);
            HFloat("5. Raven items", "Hugin dome radius", 6f, "Meters from the centre to the edge of the dome.", v => Dome.Radius = Mathf.Clamp(v, 2f, 20f));
            Use(Hide("5. Raven items", "Hugin dome boss blows", 3, "How many boss blows (any boss, any damage) the dome takes; it breaks on the last one."), v => Dome.BossBlows = Mathf.Clamp(v, 1, 10));
            Use(Hide("5. Raven items", "Hugin dome trust level", 3, "The trust level Hugin's dome opens on."), v => Dome.UnlockLevel = Mathf.Clamp(v, 1, 7));
            // An empty string is passed to RavenAbilities.SetLevels as well. The description says
            // empty keeps the built-in levels.
            Use(Hide("5. Raven items", "Gift unlock levels", "", "Trust levels the gifts open on, to change the built-in ones: id:level, comma-separated "
                + "(thought, scout, hstrike, light, hdecoy, leap, shadow, hflight; mthought, mstrike, scream, wings, heal, fury, mberserk). "
                + "Empty: as built in (Hugin 1 thought, scout, beak; 2 light; 3 dome, decoy; 4 leap; 5 shadow; 6 flight. "
                + "Munin 1 thought, claws; 2 scream; 3 wings; 4 heal; 5 fury; 6 the beast)."),
                v => RavenAbilities.SetLevels(v));
            HFloat("5. Raven items", "Flight wing beat speed", 1f, "How fast the game's flying clip plays when a raven flies (the dome, a strike): 1 = as the game has it.",
                v => ShoulderLife.FlyClipSpeed = Mathf.Clamp(v, 0.2f, 3f));
            // A null read from the entry becomes an empty clip name.
            ShoulderLife.FlyClipName = Hide("5. Raven items", "Flight clip", "HuginFlyAway",
                "The raven's animation clip used in flight, by name (the log lists them: \"Raven animation clips\"). The game's "
                + "raven has no looping flight, so the middle of its fly-away clip is played round and round.").Value ?? "";
            ShoulderLife.HoverVanilla = Hide("5. Raven items", "Hover uses game flight", true,
                "While you dance or lie down the ravens hang in the air above the shoulder: with the game's own wing beats "
                + "(and no preening up there). Off: the mod's own beats.").Value;
            HFloat("5. Raven items", "Flight level percent", 85f,
                "The game's fly-away clip holds the raven nose-up; this much of that is taken out in flight "
                + "(100 = flat, 0 = as the clip has it).",
                v => ShoulderLife.FlyLevel = Mathf.Clamp(v, 0f, 150f) / 100f);
            ShoulderLife.FlyAuto = Hide("5. Raven items", "Flight loop auto", true,
                "Find whole wing beats in the flight clip by itself and loop them (the percents below are used only when this is off or nothing is found).").Value;
            // Both ends of the loop are clamped to 0–100 % and stored as shares: 25 gives 0.25 and
            // 80 gives 0.8.
            HFloat("5. Raven items", "Flight clip from percent", 25f, "Where in that clip the loop starts (percent of its length).", v => ShoulderLife.FlyFrom = Mathf.Clamp(v, 0f, 100f) / 100f);
            HFloat("5. Raven items", "Flight clip to percent", 80f, "And where it ends; the part between plays round and round.", v => ShoulderLife.FlyTo = Mathf.Clamp(v, 0f, 100f) / 100f);
            HFloat("5. Raven items", "Hugin strike cost", 25f, "Strength «Eye Peck» takes.", v => Strike.HuginCost = v);
            HFloat("5. Raven items", "Strike flight speed", 12f, "Meters a second a raven flies to its target (a real raven: 12-14).", v => Strike.Speed = Mathf.Clamp(v, 3f, 60f));
            HFloat("5. Raven items", "Strike return speed", 10f, "Meters a second on the way back to the shoulder.", v => Strike.ReturnSpeed = Mathf.Clamp(v, 3f, 60f));
            HFloat("5. Raven items", "Strike series pause seconds", 0.45f, "Between two blows of a series on the same target: up, and dive again.", v => Strike.SeriesGap = Mathf.Clamp(v, 0.1f, 3f));
            HFloat("5. Raven items", "Munin strike reach meters", 8f, "How far from the first target Munin goes on to two more.", v => Strike.MuninReach = Mathf.Clamp(v, 1f, 30f));
            HFloat("5. Raven items", "Munin strike cost", 35f, "Strength «Talons» takes.", v => Strike.MuninCost = v);
            HFloat("5. Raven items", "Hugin strike cooldown seconds", 45f, "Pause between two strikes of Hugin (trust shortens it, as for other gifts).", v => Strike.HuginCooldown = v);
            HFloat("5. Raven items", "Munin strike cooldown seconds", 60f, "Pause between two strikes of Munin.", v => Strike.MuninCooldown = v);
            HFloat("5. Raven items", "Strike range at training level 1", 30f, "Meters the raven flies to a target at the first training level.", v => Strike.Range = Mathf.Clamp(v, 5f, 200f));
            HFloat("5. Raven items", "Strike range at training level 20", 100f, "And at the top training level; the levels between in equal steps.", v => Strike.RangeTop = Mathf.Clamp(v, 5f, 200f));
            // Share of a boss's health per flight: 3 gives 0.03.
            HFloat("5. Raven items", "Strike boss cap percent Hugin", 3f, "One flight of Hugin takes at most this share of a boss's health.", v => Strike.BossCapHugin = Mathf.Clamp(v, 0f, 100f) / 100f);
            HFloat("5. Raven items", "Strike boss cap percent Munin", 5f, "One flight of Munin takes at most this share of a boss's health.", v => Strike.BossCapMunin = Mathf.Clamp(v, 0f, 100f) / 100f);
            HFloat("5. Raven items", "Strike training bonus percent per level", 3f, "Each training level above the first adds this to the blow.", v => Strike.TrainPct = v);
            HFloat("5. Raven items", "Strike trust bonus percent per level", 5f, "Each trust level above the first adds this to the blow.", v => Strike.TrustPct = v);
            HFloat("5. Raven items", "Strike fed bonus percent", 20f, "A raven fed lately strikes this much harder.", v => Strike.FedPct = v);
            HFloat("5. Raven items", "Strike fed minutes", 10f, "How long after feeding the bonus lasts.", v => Strike.FedMinutes = v);
            // A stored 10 is first rewritten to 20 points.
            HFloat("5. Raven items", "Strike crit bonus percent", 20f, 10f, "Points of crit chance added to the training's own (with the training and trust at the top: Hugin 70%, Munin 90%).", v => Strike.CritBonus = v);
            // One share drives both the strength refund and the pause relief: 50 gives 0.5.
            HFloat("5. Raven items", "Strike miss refund percent", 50f, "A strike that reached nobody gives back this share of its strength and lets off this share of its pause.", v => Strike.MissRefund = Mathf.Clamp(v, 0f, 100f) / 100f);
            HFloat("5. Raven items", "Strike crit percent per trust level", 5f, "Points of crit chance for each trust level above the first.", v => Strike.CritPerTrust = v);
            HFloat("5. Raven items", "Hugin shadow strike multiplier", 3f, "The first hit from the shadow deals this many times the damage (Path of Valheiman's sneak attack passives add on top).", v => Shadow.StrikeMultiplier = Mathf.Max(1f, v));
            Use(Hide("5. Raven items", "Hugin shadow strike staggers", true, "The first hit from the shadow also staggers the enemy."), v => Shadow.Stun = v);
            HFloat("5. Raven items", "Hugin shadow self opacity percent", 80f, 60f, "How solid you see your own dark shape in the shadow (others do not see you at all). 100 = not see-through.",
                v => Shadow.SelfOpacity = Mathf.Clamp(v, 5f, 100f) / 100f);
            Use(Hide("5. Raven items", "Hugin shadow fools bosses", false, "Bosses do not see you in the shadow either (and take the strike)."), v => Shadow.FoolsBosses = v);
            HFloat("5. Raven items", "Hugin leap height", 12.5f, 25f, "Meters a jump throws you up.", v => Leap.Height = v);
            HFloat("5. Raven items", "Hugin leap forward meters", 30f,
                "Jumping on the run: about how far ahead you land (an arc up and forward). "
                + "Standing still you go straight up. 0 = always straight up.", v => Leap.Forward = v);
            {
                var colorEntry = Hide("5. Raven items", "Hugin light wisp color", "#FFEDB3",
                    "Color of the wisp over your head, as #RRGGBB (the Wisplight's own is blue, about #6EC8FF). Takes effect on the next light.");
                Color parsed;
                if (ColorUtility.TryParseHtmlString(colorEntry.Value, out parsed)) RavenLight.WispColor = parsed;
            }
            // Read once and clamped to 0–1, with no change handler.
            RavenLight.WispOpacity = Mathf.Clamp01(Hide("5. Raven items", "Hugin light wisp opacity", 0.7f,
                "How solid the wisp looks: 1 = as the Wisplight, 0.7 = 30% see-through, 0 = invisible (the light stays). Takes effect on the next light.").Value);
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
            HFloat("5. Raven items", "Hugin decoy cost", 35f, "Strength Hugin's decoy («Обманка») takes.", v => Power.DecoyCost = v);
            HFloat("5. Raven items", "Hugin decoy seconds at level 1", 8f, "How long the enemy fights nobody but Hugin, at the lowest trust level the gift has.", v => Decoy.Seconds = Mathf.Clamp(v, 1f, 30f));
            HFloat("5. Raven items", "Hugin decoy seconds at top level", 20f, "And at the top level.", v => Decoy.SecondsTop = Mathf.Clamp(v, 1f, 30f));
            HFloat("5. Raven items", "Hugin decoy cooldown minutes at level 1", 10f, "Pause between two decoys at the lowest trust level the gift has.", v => Decoy.Cooldown = Mathf.Max(0.1f, v) * 60f);
            HFloat("5. Raven items", "Hugin decoy cooldown minutes at top level", 5f, "And at the top level.", v => Decoy.CooldownTop = Mathf.Max(0.1f, v) * 60f);
            HFloat("5. Raven items", "Hugin decoy range", 30f, "Meters to the enemy Hugin flies to.", v => Decoy.Range = Mathf.Clamp(v, 5f, 100f));
            Use(Hide("5. Raven items", "Hugin decoy hits to break", 3, "Blows from players on a lured enemy before it sees through it."), v => Decoy.HitsToBreak = Mathf.Clamp(v, 1, 20));
            HFloat("5. Raven items", "Hugin wings cost", 80f, "Strength Odin's wings (Hugin's flight) take.", v => Power.FlightCost = v);
            HFloat("5. Raven items", "Hugin wings cooldown minutes", 20f, "Pause between two flights.", v => RavenSkills.FlightCooldown = v * 60f);
            HFloat("5. Raven items", "Hugin wings seconds at level 1", 60f, "How long you fly at the lowest trust level the gift has.", v => OdinWings.Seconds = Mathf.Max(5f, v));
            HFloat("5. Raven items", "Hugin wings seconds at top level", 75f, "And at the top level.", v => OdinWings.SecondsTop = Mathf.Max(5f, v));
            HFloat("5. Raven items", "Hugin wings speed", 13f, "Metres a second ahead.", v => OdinWings.Speed = Mathf.Clamp(v, 2f, 40f));
            HFloat("5. Raven items", "Hugin wings climb speed", 7f, "Metres a second up or down.", v => OdinWings.ClimbSpeed = Mathf.Clamp(v, 1f, 20f));
            HFloat("5. Raven items", "Hugin wings max height", 40f, "Metres over the ground (or the sea) you may fly at most.", v => OdinWings.MaxHeight = Mathf.Clamp(v, 5f, 200f));
            HFloat("5. Raven items", "Hugin wings acceleration", 9f, "How fast the pace builds up (m/s each second).", v => OdinWings.Accel = Mathf.Clamp(v, 1f, 100f));
            HFloat("5. Raven items", "Hugin wings deceleration", 6f, "How fast it fades when you let go (m/s each second).", v => OdinWings.Decel = Mathf.Clamp(v, 1f, 100f));
            HFloat("5. Raven items", "Munin beast cost", 100f, "Strength Munin's beast takes.", v => Power.BeastCost = v);
            HFloat("5. Raven items", "Munin beast cooldown minutes", 30f, "Pause between two beasts.", v => RavenSkills.BeastCooldown = v * 60f);
            HFloat("5. Raven items", "Munin beast seconds at level 1", 30f, "How long the beast lasts at the lowest trust level the gift has.", v => Beast.Seconds = Mathf.Max(5f, v));
            HFloat("5. Raven items", "Munin beast seconds at top level", 40f, "And at the top level.", v => Beast.SecondsTop = Mathf.Max(5f, v));
            HFloat("5. Raven items", "Munin beast size", 2f, "How many times bigger you grow (a real body).", v => Beast.Size = Mathf.Clamp(v, 1.1f, 3f));
            HFloat("5. Raven items", "Munin beast damage percent", 50f, "How much more damage you do.", v => Beast.DamagePercent = Mathf.Max(0f, v));
            HFloat("5. Raven items", "Munin beast speed percent", 50f, "How much faster you move as the beast (the big body steps slower).", v => Beast.SpeedPercent = Mathf.Max(0f, v));
            HFloat("5. Raven items", "Munin beast armor percent", 50f, "How much more armour you have.", v => Beast.ArmorPercent = Mathf.Max(0f, v));
            HFloat("5. Raven items", "Munin beast tired seconds", 30f, "After the beast: how long stamina comes back slower.", v => Beast.TiredSeconds = Mathf.Max(0f, v));
            HFloat("5. Raven items", "Munin beast eyes up", 0.115f, "The burning eyes: metres up from the head bone (at normal size).", v => BeastEyes.Up = Mathf.Clamp(v, -0.3f, 0.3f));
            HFloat("5. Raven items", "Munin beast eyes ahead", 0.12f, "The burning eyes: metres ahead of the head bone (only when the face cannot be measured).", v => BeastEyes.Ahead = Mathf.Clamp(v, -0.3f, 0.4f));
            HFloat("5. Raven items", "Munin beast eyes depth", 0f, "The burning eyes: metres behind the front of the face (0: on it; more hides them inside the head).", v => BeastEyes.Depth = Mathf.Clamp(v, -0.05f, 0.15f));
            HFloat("5. Raven items", "Munin beast eyes apart", 0.04f, "The burning eyes: metres from the middle to each eye.", v => BeastEyes.Apart = Mathf.Clamp(v, 0f, 0.15f));
            HFloat("5. Raven items", "Munin beast eyes brightness", 1f, "The burning eyes: brightness (1 as made, 0 off).", v => BeastEyes.Power = Mathf.Clamp(v, 0f, 5f));
            HFloat("5. Raven items", "Munin ward cost", 40f, "Strength Munin's ward takes.", v => Power.WardCost = v);
            HFloat("5. Raven items", "Munin ward cooldown minutes at level 1", 10f, "Pause between two wards at trust level 1.", v => RavenSkills.WardCooldown = v * 60f);
            HFloat("5. Raven items", "Munin ward cooldown minutes at top level", 10f, "And at the top level.", v => RavenSkills.WardCooldownTop = v * 60f);
            HFloat("5. Raven items", "Munin ward seconds", 120f, "How long the ward stands if no blow breaks it.", v => Ward.Seconds = Mathf.Max(5f, v));
            Use(Hide("5. Raven items", "Munin ward trust level", 4, "The trust level Munin's ward opens on."), v => Ward.UnlockLevel = Mathf.Clamp(v, 1, 7));
            Use(Hide("5. Raven items", "Munin ward two blows at trust level", 6, "From this trust level the ward takes two blows instead of one."), v => Ward.TwoBlowsAt = Mathf.Clamp(v, 1, 8));
            Use(Hide("5. Raven items", "Munin ward three blows at trust level", 7, "From this trust level the ward takes three blows."), v => Ward.ThreeBlowsAt = Mathf.Clamp(v, 1, 8));
            HFloat("5. Raven items", "Munin ward front degrees", 180f, "How wide the guarded front is, in degrees (180: the whole front half).", v => Ward.FrontDegrees = Mathf.Clamp(v, 30f, 360f));
            HFloat("5. Raven items", "Munin ward push", 40f, "How hard a monster close by is pushed back when the ward takes its blow (0: not at all).", v => Ward.PushForce = Mathf.Max(0f, v));
            Use(Hide("5. Raven items", "Munin ward shows damage", true, "Show over you in red the damage the blow taken by the ward would have done."), v => Ward.ShowNumber = v);
            // The bone names are read once, so a change needs a restart.
            Shoulder.HuginBone = Hide("5. Raven items", "Hugin bone", "RightShoulder", "The character bone Hugin sits on.").Value;
            Shoulder.MuninBone = Hide("5. Raven items", "Munin bone", "LeftShoulder", "The character bone Munin sits on.").Value;
            _shoulderScale = Hide("5. Raven items", "Shoulder scale", 0.3f, "Size of the ravens on the shoulders, against the real Hugin (1 = full size). Easiest to pick in game: raven shoulder <size> [x y z [rx ry rz]].");
            // Index order x, y, z matters: SaveShoulder writes back into the same positions.
            _shoulderOff = new ConfigEntry<float>[]
            {
                Hide("5. Raven items", "Shoulder offset X", 0.14f, "Meters sideways from the shoulder bone, outwards (Hugin to the right, Munin to the left)."),
                Hide("5. Raven items", "Shoulder offset Y", 0.05f, "Meters up from the shoulder bone."),
                Hide("5. Raven items", "Shoulder offset Z", 0f, "Meters forward from the shoulder bone."),
            };
            _shoulderRot = new ConfigEntry<float>[]
            {
                Hide("5. Raven items", "Shoulder rotation X", 0f, "Degrees, if the ravens sit crooked."),
                Hide("5. Raven items", "Shoulder rotation Y", 180f, "Degrees (180: the raven model faces forward)."),
                Hide("5. Raven items", "Shoulder rotation Z", 0f, "Degrees."),
            };
            _huginTilt = Hide("5. Raven items", "Hugin tilt", 0f, "Degrees Hugin leans sideways, away from the head (negative: towards it). Easiest to pick in game: raven tilt <munin> [hugin].");
            _muninTilt = Hide("5. Raven items", "Munin tilt", 0f, "Degrees Munin leans sideways, away from the head (negative: towards it).");
            // The tilts start from the stored values. SaveTilt later changes both the live values
            // and these entries.
            Shoulder.HuginTilt = _huginTilt.Value;
            Shoulder.MuninTilt = _muninTilt.Value;
            // LandPanel keeps the entry so it can save to it later. Unpack applies the stored text
            // now.
            LandPanel.Saved = Hide("5. Raven items", "Landing tuning v2", "", "Written by the test window's «Landing» tab (console: raven test, button «Save»). Empty: as built in.");
            LandPanel.Unpack(LandPanel.Saved.Value);
            WingKeys.Load();
            TakeoffKeys.Load();
            RavenMotor.Load();
            PerchTurn.Load();
            FlightTemplates.Load();
            SitTemplates.Load();
            PlayerAnims.Load();
            SitSystem.Load();
            // Read once with no change handler.
            BlackBox.Key = Hide("5. Raven items", "Flight black box key", KeyCode.None,
                "For testing (admins): saves the last 15 s of your ravens' flight (a file in config/RavenWatch/rec and a replay in the test window, tab «Flight»). "
                + "It only listens: the key still works for the game and other mods. None: off.").Value;
            Outing.On = Config.Bind("5. Raven items", "Raven outings", true,
                "«Adaptive ravens»: now and then a raven leaves the shoulder to stretch its wings (flies along behind you or circles above), then comes back. Never underground, under a roof or in a fight.").Value;
            // The minimum and maximum are clamped separately, each to 1–240 minutes.
            HFloat("5. Raven items", "Raven outings check from minutes", 20f,
                "The animation director looks whether the ravens may stretch their wings once in a random while between this...",
                v => AnimDirector.OutingMinMinutes = Mathf.Clamp(v, 1f, 240f));
            HFloat("5. Raven items", "Raven outings check to minutes", 30f,
                "...and this many minutes; then a coin toss (see the chance) decides.",
                v => AnimDirector.OutingMaxMinutes = Mathf.Clamp(v, 1f, 240f));
            HFloat("5. Raven items", "Raven outings chance percent", 50f,
                "The chance an outing begins at each such look. With both ravens on the shoulders, half the time both go, circling opposite ways.",
                v => AnimDirector.OutingChance = Mathf.Clamp01(v / 100f));
            // Clamped to 0–60 s. A stored 8 is first rewritten to 10.
            HFloat("5. Raven items", "Shoulder arrival delay seconds", 10f, 8f,
                "After you enter the world (or come back from death) the ravens fly to your shoulders only this many seconds "
                + "after the world around you has loaded (a loading screen or teleport holds the count), so the game and "
                + "other mods are done first. Their gifts open once each has landed.",
                v => Shoulder.ArriveDelay = Mathf.Clamp(v, 0f, 60f));
            Shoulder.SetHoverEmotes(Hide("5. Raven items", "Hover during emotes", "dance,relax,rest",
                "Emotes during which the ravens leave the shoulder and hover above it, beating their wings, then sit back down. "
                + "Sleeping in a bed also makes them fly clear; sitting (on the ground or a chair) only with 'sit' in the list. Comma-separated: "
                + "wave, sit, challenge, cheer, nonono, thumbsup, point, blowkiss, bow, cower, cry, despair, flex, comehere, headbang, kneel, laugh, roar, shrug, dance, relax, toast, rest, vibe, loveyou, count.").Value);
            EyeGlow.SetList(Hide("5. Raven items", "Eye glow by trust level", "5, 30, 30, 47.5, 65, 82.5, 100, 130",
                "How brightly the shoulder ravens' eyes glow, in percent of the game's own: for a raven not yet woken, then for "
                + "trust level 1, 2 ... 7. Comma-separated; a level past the list takes the last value. Try live: raven eyes <percent>.").Value);
            Outfits.VanillaOnly = Config.Bind("5. Raven items", "Outfits only from the game", true,
                "The book's outfit page offers only the game's own head pieces; off: those added by other mods too.").Value;
            Float("5. Raven items", "Book of ravens size percent", 90f,
                "How big the Book of ravens window is, against the game's own interface scale. It shrinks by itself when it would not fit the screen.",
                v => RavenBook.SizePct = Mathf.Clamp(v, 40f, 200f));
            HFloat("5. Raven items", "Perch strength per day", 30f,
                "A raven sitting on a perch (built with the hammer; E sends Hugin, Shift+E Munin) gathers strength up to the perch's own day norm; this is the norm "
                + "of a perch that names none. Under a bare roof the norm comes in over a game day, comfort speeds it up, out in the open and not cosy it is 80% slower.",
                v => Perches.DailyCap = Mathf.Clamp(v, 0f, 1000f));
            Use(Hide("5. Raven items", "Perches from workshop files", false,
                "For testing only: perches made in the Workshop (config/RavenWatch/models, marked for the mod) join the hammer too when the world loads. "
                + "Other players do not have them, so leave it off on a server."),
                v => Perches.FromFiles = v);
            Outfits.TuningWanted = Hide("5. Raven items", "Outfits all for tuning", false,
                "For server admins only: on, the outfit page opens every piece that can sit on a raven, also those not yet tuned, and every thing for a raven saved in the Workshop (back, neck, legs), with the fitting buttons; off: only the finished pieces, opened by trust.").Value;
            // Shoulder gets its geometry from the stored entries once here. SaveShoulder replaces
            // it later.
            Shoulder.Scale = _shoulderScale.Value;
            Shoulder.Offset = new Vector3(_shoulderOff[0].Value, _shoulderOff[1].Value, _shoulderOff[2].Value);
            Shoulder.Rotation = new Vector3(_shoulderRot[0].Value, _shoulderRot[1].Value, _shoulderRot[2].Value);
        }

        /// <summary>
        /// Binds the trust, satiety and order settings, all but the Guide switch into tuning.cfg,
        /// with the same apply-now and apply-on-change path through Use.
        /// </summary>
        void BindTrust()
        {
            var heads = Hide("7. Trust", "Ritual heads", Trust.Heads,
                "What each ritual at the Sacrificial stones asks for: the first wakes a raven just bought, each next one raises its level. "
                + "TrophyName:count, comma-separated; the number of entries is the top level.");
            // Only these two exact lists are replaced by the built-in Trust.Heads. Any other text
            // the player wrote is kept.
            if (heads.Value == "TrophyTheElder:4,TrophyBonemass:3,TrophyDragonQueen:3,TrophyGoblinKing:3,TrophySeekerQueen:3,TrophyFader:3" || heads.Value == "TrophyEikthyr:3,TrophyTheElder:4,TrophyBonemass:3,TrophyDragonQueen:3,TrophyGoblinKing:3,TrophySeekerQueen:3,TrophyFader:3")
            {
                heads.Value = Trust.Heads;
            }
            // The entry is handed to Use only after that rewrite, so the setter never sees a
            // replaced list.
            Use(heads, v => Trust.Heads = v);
            Use(Hide("7. Trust", "Hugin foods", Trust.HuginFoods,
                "What Hugin eats and the trust it gives a hungry raven: ItemName:points or ItemName:points:class (1 Meadows .. 5 Ashlands; satiety = 10 + 5 × class; "
                + "without a class it is taken from a built-in table), comma-separated. Trust 1–2 accepts classes 1–3, trust 3–5 classes 2–4, trust 6–7 classes 2–5. "
                + "Other classes are refused without consuming the item."), v => Trust.HuginFoods = v);
            Use(Hide("7. Trust", "Munin foods", Trust.MuninFoods,
                "What Munin eats and the trust it gives. The same trust-level class limits apply: levels 1–2 accept classes 1–3, levels 3–5 classes 2–4, "
                + "and levels 6–7 classes 2–5. Other classes are refused without consuming the item."), v => Trust.MuninFoods = v);
            HFloat("7. Trust", "Strength at level 1", 100f, "A raven's most strength at the first level of trust.", v => Trust.MinStrength = v);
            HFloat("7. Trust", "Strength at the top level", 300f, "And at the last; the levels between share the difference equally.", v => Trust.MaxStrength = v);
            // Floored at 1 point.
            HFloat("7. Trust", "Points per level", 100f, "Trust from level 1 to 2; every next level takes this much more.", v => Trust.PerLevelPoints = Mathf.Max(1f, v));
            HFloat("7. Trust", "Deeds: own side share", 0.5f, "Of what a deed gives in strength, this share comes as trust to the raven of that side (Hugin: peace, Munin: fight).", v => Trust.DeedOwnShare = v);
            HFloat("7. Trust", "Deeds: other side share", 0.35f, "And this share to the other worn raven: both learn from both lives.", v => Trust.DeedOtherShare = v);
            HFloat("7. Trust", "Deeds: daily limit", 40f, "Most trust a raven gets from deeds in one game day.", v => Trust.DeedDailyCap = v);
            HFloat("7. Trust", "Trust per thought", 1f, "Trust the raven gets each time you ask its thought (a talk together). Counts toward the daily limit of deeds.", v => Trust.TalkTrust = v);
            HFloat("7. Trust", "Trust from thoughts: daily limit", 10f, "Most trust a raven gets from thoughts in one game day.", v => Trust.TalkDailyCap = v);
            HFloat("7. Trust", "Trust per order", 1f, "Trust the raven gets for each order it flies (play together). Counts toward the daily limit of deeds.", v => Trust.OrderTrust = v);
            HFloat("7. Trust", "Trust from orders: daily limit", 8f, "Most trust a raven gets from orders in one game day.", v => Trust.OrderDailyCap = v);
            HFloat("7. Trust", "Lost on death", 20f, "Points both worn ravens lose when you die.", v => Trust.DeathLoss = v);
            // Percent to share: 30 gives 0.3. A stored 5 is first rewritten to 30.
            HFloat("7. Trust", "Lost when taken off percent", 30f, 5f, "Share of the current level's bar lost when you take the raven off the shoulder.", v => Trust.TakeOffLoss = v / 100f);
            HFloat("7. Trust", "Lost per hungry day", 10f, 5f, "Trust a worn raven loses per game day spent starving (satiety 0).", v => Trust.HungryLossPerDay = v);
            HFloat("7. Trust", "Starving strike damage cut percent", 50f, "At satiety 0 the raven droops on the shoulder and its strike (Eye Peck / Talons) does this much less damage.", v => Trust.StarveStrikePct = Mathf.Clamp(v, 0f, 100f));
            HFloat("7. Trust", "Trust from food: daily limit", 24f, "Most trust a raven gets from food in one game day.", v => Trust.FoodDailyCap = Mathf.Max(0f, v));
            // A stored 60 is first rewritten to 30.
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
            // One value sets both fields, so the fed strike bonus always stretches by the same
            // factor as the trust.
            HFloat("7. Trust", "Favourite food trust multiplier", 2f, "And gives this many times more trust (and the fed strike bonus lasts as many times longer).",
                v => { Satiety.FavTrustMul = Mathf.Max(1f, v); Satiety.FavFedMul = Satiety.FavTrustMul; });
            HFloat("7. Trust", "Hungry steal minutes", 5f, "A hungry raven (satiety 15 or less) helps itself from your bag this often.", v => Satiety.StealMinutes = Mathf.Max(1f, v));
            HFloat("7. Trust", "Hungry coin steal chance percent", 25f, "Chance that, when it steals, it also takes coins.", v => Satiety.CoinChance = Mathf.Clamp(v, 0f, 100f));
            // Rounded to whole coins and floored at 0: 100.4 gives 100.
            HFloat("7. Trust", "Hungry coin steal amount", 100f, "Coins taken at once (all of them, if you have fewer).", v => Satiety.CoinTake = Mathf.Max(0, Mathf.RoundToInt(v)));
            HFloat("7. Trust", "Munin corpse peck chance percent", 50f, "A hungry Munin (satiety 40 or less) may peck at what you kill (at most once a minute).", v => Satiety.CorpseChance = Mathf.Clamp(v, 0f, 100f));
            HFloat("7. Trust", "Munin corpse peck satiety", 8f, "Satiety a peck at a kill gives Munin.", v => Satiety.CorpseFill = Mathf.Max(0f, v));
            HFloat("7. Trust", "Starving peck minutes", 30f, "A starving raven pecks you this often (never when your health is this low or lower).", v => Trust.StarvePeckMinutes = Mathf.Max(1f, v));
            HFloat("7. Trust", "Starving peck damage", 10f, "Health a starving raven's peck takes.", v => Trust.StarvePeckDamage = Mathf.Max(0f, v));
            HFloat("7. Trust", "Shy raven check minutes", 10f, "At trust levels 1 and 2 the raven may fly off: this often it decides.", v => Trust.WanderCheckMinutes = Mathf.Max(1f, v));
            // Index 0 holds level 1 and index 1 holds level 2 in the wander arrays, here and in
            // the four lines below.
            HFloat("7. Trust", "Shy raven chance percent at level 1", 45f, "Chance a level 1 raven flies off at each check.", v => Trust.WanderChance[0] = Mathf.Clamp01(v / 100f));
            HFloat("7. Trust", "Shy raven chance percent at level 2", 15f, "Chance a level 2 raven flies off at each check (0: it stays).", v => Trust.WanderChance[1] = Mathf.Clamp01(v / 100f));
            HFloat("7. Trust", "Shy raven away minutes min", 3f, "Shortest time a level 1 raven stays away.", v => Trust.WanderMinMinutes[0] = v);
            HFloat("7. Trust", "Shy raven away minutes max", 6f, "Longest time a level 1 raven stays away.", v => Trust.WanderMaxMinutes[0] = v);
            HFloat("7. Trust", "Shy raven away minutes min at level 2", 2f, "Shortest time a level 2 raven stays away.", v => Trust.WanderMinMinutes[1] = v);
            HFloat("7. Trust", "Shy raven away minutes max at level 2", 4f, "Longest time a level 2 raven stays away.", v => Trust.WanderMaxMinutes[1] = v);
            HFloat("7. Trust", "Waking away seconds", 60f, "After the waking ritual the raven flies to Odin for this long.", v => Trust.WakeAwaySeconds = v);
            HFloat("7. Trust", "Ritual away minutes", 30f, "After every later ritual the raven flies to Odin for this long and comes back grown.", v => Trust.RitualAwaySeconds = v * 60f);
            // Clamped to 10–100 % and stored as a share: 56 gives 0.56. A stored 70 is first
            // rewritten to 56. Each change redraws the shoulder ravens at once.
            HFloat("7. Trust", "Raven size at level 1 percent", 56f, 70f, "How big a raven of trust level 1 (or asleep) sits on the shoulder, against the top level; it grows by the same step at every level.", v =>
            {
                Shoulder.SmallestShare = Mathf.Clamp(v, 10f, 100f) / 100f;
                Shoulder.Redraw();
            });
            HFloat("7. Trust", "Stranger peck minutes", 1f, 5f, "A raven worn by someone other than whoever woke it pecks them this often.", v => Trust.PeckMinutes = v);
            HFloat("7. Trust", "Stranger peck damage", 10f, "How much health a peck takes (never when the wearer has this much or less).", v => Trust.PeckDamage = v);
            Guide.Enabled = Config.Bind("7. Trust", "Guide raven", true,
                "A red raven, the Guide, comes to explain each part of the ravens when it becomes yours (the nest and Odin's trial, waking, gifts, food, orders, gear, runes...). "
                + "Each topic once per character, once talked to (E).").Value;
            // Read once. Minutes to seconds with a one-minute floor: 12 gives 720 s, and 0 gives
            // 60 s.
            Guide.RetrySeconds = Mathf.Max(1f, Hide("7. Trust", "Guide repeat minutes", 12f,
                "If you do not talk to the Guide, he comes again after this many minutes.").Value) * 60f;
            HFloat("7. Trust", "Ritual range", 25f, "Meters from the Sacrificial stones (where the boss trophies are left) the ritual works.", v => Trust.RitualRange = v);
        }

        /// <summary>
        /// The live values change first, so a call before BindRavenItem has bound the entries still
        /// takes effect, and only the save is skipped.
        /// </summary>
        internal void SaveTilt(float hugin, float munin)
        {
            Shoulder.HuginTilt = hugin;
            Shoulder.MuninTilt = munin;
            if (_huginTilt == null) return;
            // Writing the entries raises their SettingChanged, and tuning.cfg stores the new tilt.
            _huginTilt.Value = hugin;
            _muninTilt.Value = munin;
        }

        /// <summary>
        /// Same pattern as SaveTilt: Shoulder gets the values first, and the entries are written
        /// only once they are bound.
        /// </summary>
        internal void SaveShoulder(float scale, Vector3 off, Vector3 rot)
        {
            Shoulder.Scale = scale;
            Shoulder.Offset = off;
            Shoulder.Rotation = rot;
            if (_shoulderScale == null) return;
            _shoulderScale.Value = scale;
            _shoulderOff[0].Value = off.x; _shoulderOff[1].Value = off.y; _shoulderOff[2].Value = off.z;
            _shoulderRot[0].Value = rot.x; _shoulderRot[1].Value = rot.y; _shoulderRot[2].Value = rot.z;
        }

        internal ConfigEntry<T> Hide<T>(string sec, string key, T def, string desc)
        {
            // Wraps the text in a ConfigDescription with no range attached.
            return Hide(sec, key, def, new ConfigDescription(desc));
        }

        /// <summary>
        /// The first call creates the config subfolder (a failure is ignored, and the ConfigFile
        /// then tries to create it itself) and opens tuning.cfg with save on init. The same call
        /// takes the main config's orphaned entries through Harmony's Traverse.
        /// </summary>
        internal ConfigEntry<T> Hide<T>(string sec, string key, T def, ConfigDescription desc)
        {
            if (_tuning == null)
            {
                var dir = Path.Combine(Paths.ConfigPath, Name);
                try { Directory.CreateDirectory(dir); } catch (Exception) { }
                _tuning = new ConfigFile(Path.Combine(dir, "tuning.cfg"), true);
                try
                {
                    _mainOrphans = Traverse.Create(Config).Property("OrphanedEntries").GetValue<Dictionary<ConfigDefinition, string>>();
                }
                catch (Exception e) { Logger.LogWarning("Could not read the old settings for tuning.cfg: " + e.Message); }
            }
            // Binding first writes the default. A carried-over string then overrides it below.
            var e2 = _tuning.Bind(sec, key, def, desc);
            var def2 = new ConfigDefinition(sec, key);
            string saved;
            // The dictionary is the main config's own, so removing the key means the next
            // Config.Save no longer writes it to the main file. A value that does not parse is
            // dropped silently, and the entry keeps its default.
            if (_mainOrphans != null && _mainOrphans.TryGetValue(def2, out saved))
            {
                try { e2.SetSerializedValue(saved); } catch (Exception) { }
                _mainOrphans.Remove(def2);
                _orphansMoved = true;
            }
            return e2;
        }

        /// <summary>
        /// Runs once after binding. It writes the main file without the moved keys and tuning.cfg
        /// with them. Nothing is written when no key moved.
        /// </summary>
        void SaveMovedSettings()
        {
            if (!_orphansMoved) return;
            _orphansMoved = false;
            try
            {
                Config.Save();
                if (_tuning != null) _tuning.Save();
            }
            catch (Exception e) { Logger.LogWarning("Could not save the moved settings: " + e.Message); }
        }

        /// <summary>
        /// apply reads the entry through ServerConfig.Get, not e.Value, so ServerConfig decides
        /// which value is used. It runs at once, again after each local change, and is handed to
        /// ServerConfig.Add so ServerConfig can call it again.
        /// </summary>
        void Use<T>(ConfigEntry<T> e, Action<T> set)
        {
            Action apply = () => set(ServerConfig.Get(e));
            apply();
            e.SettingChanged += (o, ev) => apply();
            ServerConfig.Add(e, apply);
        }

        /// <summary>
        /// The overload with an old default: a stored value close to oldDef is replaced by def
        /// before Use attaches its handler, so the setter runs only once, with def.
        /// </summary>
        void HFloat(string sec, string key, float def, float oldDef, string desc, Action<float> set)
        {
            var e = Hide(sec, key, def, desc);
            if (Mathf.Approximately(e.Value, oldDef)) e.Value = def;
            Use(e, set);
        }

        /// <summary>
        /// The plain overload: tuning.cfg, no replacement of old values.
        /// </summary>
        void HFloat(string sec, string key, float def, string desc, Action<float> set)
        {
            Use(Hide(sec, key, def, desc), set);
        }

        /// <summary>
        /// Same as the HFloat overload with an old default, but bound in the main config.
        /// </summary>
        void Float(string sec, string key, float def, float oldDef, string desc, Action<float> set)
        {
            var e = Config.Bind(sec, key, def, desc);
            if (Mathf.Approximately(e.Value, oldDef)) e.Value = def;
            Use(e, set);
        }

        /// <summary>
        /// The main-config counterpart of the plain HFloat.
        /// </summary>
        void Float(string sec, string key, float def, string desc, Action<float> set)
        {
            Use(Config.Bind(sec, key, def, desc), set);
        }

        /// <summary>
        /// Each raven keeps its last three thought tags (index 0 Hugin, 1 Munin), and Composer gets
        /// them as history. When composing fails or returns null, the line is the player's name, a
        /// comma and a random title phrase.
        /// </summary>
        internal string ComposeThought(Player p, bool munin)
        {
            var hist = _thoughtTopics[munin ? 1 : 0];
            try
            {
                // The look-back window is Reactive Hugin's, in seconds with a one-minute floor: 20
                // gives 1200.
                var r = Composer.ComposeThought(PhraseDir, p, munin, hist, Mathf.Max(1f, _reactiveLookBack.Value) * 60f);
                if (r != null)
                {
                    // The oldest tags are dropped first: after thoughts tagged A, B, C, D the
                    // history holds B, C, D.
                    hist.Add(r.Tag);
                    while (hist.Count > 3) hist.RemoveAt(0);
                    return r.Title;
                }
            }
            catch (Exception e) { Logger.LogWarning(RavenName(munin) + "'s thought failed: " + e.Message); }
            return p.GetPlayerName() + ", " + Phrases.Pick(PhraseDir, munin, true);
        }

        /// <summary>
        /// Returns null when Composer throws, so callers must handle a missing memory.
        /// </summary>
        internal string ComposeMemory(Player p, bool munin)
        {
            try { return Composer.ComposeMemory(PhraseDir, p, munin); }
            catch (Exception e) { Logger.LogWarning(RavenName(munin) + "'s memory failed: " + e.Message); return null; }
        }

        /// <summary>
        /// Session-long history: ResetSession does not clear it.
        /// </summary>
        readonly List<string>[] _thoughtTopics = { new List<string>(), new List<string>() };

        internal int MuninChance
        {
            get { return _muninChance.Value; }
        }

        /// <summary>
        /// Composes a line for one given tag. Null on failure.
        /// </summary>
        internal string ComposeTagged(Player p, bool munin, string tag)
        {
            try { return Composer.ComposeTag(PhraseDir, p, munin, tag); }
            catch (Exception e) { Logger.LogWarning("Raven line [" + tag + "] failed: " + e.Message); return null; }
        }

        /// <summary>
        /// Removes two orphaned keys of an older section from the main config's OrphanedEntries,
        /// and saves only if at least one was there.
        /// </summary>
        void DropOldSharedKeys()
        {
            try
            {
                var orphans = Traverse.Create(Config).Property("OrphanedEntries").GetValue<Dictionary<ConfigDefinition, string>>();
                if (orphans == null) return;
                var changed = orphans.Remove(new ConfigDefinition("4. Experimental", "Shared ravens"));
                changed |= orphans.Remove(new ConfigDefinition("4. Experimental", "Shared ravens map pin"));
                if (changed) Config.Save();
            }
            catch (Exception e) { Logger.LogWarning("Could not drop the old shared ravens setting: " + e.Message); }
        }

        /// <summary>
        /// The old config file is copied only when no new one exists, and Config.Reload makes the
        /// copied values visible to the Bind calls that follow. The old folder is moved only if the
        /// new one is absent, so existing new files are never overwritten.
        /// </summary>
        void Migrate()
        {
            try
            {
                var oldCfg = Path.Combine(Paths.ConfigPath, "valsarel.weldavex.cfg");
                if (File.Exists(oldCfg) && !File.Exists(Config.ConfigFilePath))
                {
                    File.Copy(oldCfg, Config.ConfigFilePath);
                    Config.Reload();
                }
                var oldDir = Path.Combine(Paths.ConfigPath, "WeldaVex");
                var newDir = Path.Combine(Paths.ConfigPath, Name);
                if (Directory.Exists(oldDir) && !Directory.Exists(newDir)) Directory.Move(oldDir, newDir);
            }
            catch (Exception e) { Logger.LogWarning("Could not move the old WeldaVex settings: " + e.Message); }
        }

        /// <summary>
        /// The diary keeps the longer of the two look-back windows plus one minute. Look-back 10
        /// min (600 s) and reactive 20 min (1200 s) give 1260 s.
        /// </summary>
        void UpdateKeep()
        {
            Diary.KeepSeconds = Mathf.Max(Diary.WindowSeconds, Mathf.Max(1f, _reactiveLookBack.Value) * 60f) + 60f;
        }

        /// <summary>
        /// Clears everything tied to one world session: our texts and the quip, the skills, the
        /// diary, the client state of mute, server config and group, shared ravens, and the admin
        /// window's target and status.
        /// </summary>
        internal void ResetSession()
        {
            // RemoveOurTexts clears the pending visit state, and the two lines after it clear the
            // quip timer it leaves alone.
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
            _targetUid = 0L;
            _targetName = "";
        }

        internal void Log(string message) { Logger.LogInfo(message); }
        internal void LogError(string message) { Logger.LogError(message); }
        /// <summary>
        /// True on a host or a listed admin, or when Mute.AdminByServer is set. Always false
        /// without a network instance.
        /// </summary>
        internal static bool IsLocalAdmin()
        {
            return ZNet.instance != null && (ZNet.instance.LocalPlayerIsAdminOrHost() || Mute.AdminByServer);
        }

        /// <summary>
        /// Sends a quick raven to the local player with no fixed line and no preferred tag, so
        /// Composer picks both. Returns a localized confirmation.
        /// </summary>
        internal string AdminQuick(bool munin)
        {
            Quip(munin, Mathf.Max(1f, _reactiveLookBack.Value) * 60f, null, null);
            return Lang.F("{0} (швидкий) летить до тебе.", munin ? Lang.T("Мунін") : Lang.T("Хугін"));
        }

        /// <summary>
        /// True while a visit or quip text waits or a quip raven is still talking.
        /// </summary>
        internal bool RavenBusy
        {
            get { return _pendingKey != null || _quipEndsAt > 0f; }
        }

        /// <summary>
        /// Empty title and text make Visit compose a remark or pick random phrases.
        /// </summary>
        internal string AdminVisit(bool munin)
        {
            Visit(munin, "", "");
            return Lang.F("{0} (звичайний) летить до тебе.", munin ? Lang.T("Мунін") : Lang.T("Хугін"));
        }

        /// <summary>
        /// A test readout: composes what Hugin would say over the reactive window and summarizes
        /// the diary, without adding any text. Composer gets the local player even if it is null.
        /// </summary>
        internal string AdminDiary()
        {
            var me = Player.m_localPlayer;
            var r = Composer.ComposeQuip(PhraseDir, me, false, null, null, Mathf.Max(1f, _reactiveLookBack.Value) * 60f);
            var s = Diary.Summarize(Mathf.Max(1f, _reactiveLookBack.Value) * 60f);
            return Lang.F("Щоденник: {0} замірів, смертей {1}, вбивств {2}, будівництва {3}, афк {4}.\nХугін сказав би: {5}",
                s.Ticks, s.N(Ev.Death), s.N(Ev.Kill), s.N(Ev.Build), s.N(Ev.Afk),
                r != null ? "[" + r.Tag + "] " + r.Title : Lang.T("нічого"));
        }

        internal static void MarkSpawned()
        {
            // Only marks a spawn while a text is pending, so a stray call between visits changes
            // nothing.
            if (Instance != null && Instance._pendingKey != null) Instance._pendingSpawned = true;
        }

        /// <summary>
        /// Needs the routed RPC instance. Without it, nothing is registered and the calls to the
        /// other classes' Register methods are skipped as well.
        /// </summary>
        internal static void RegisterRpcs()
        {
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.Register<ZPackage>(RpcRequest, OnRequest);
            ZRoutedRpc.instance.Register<ZPackage>(RpcVisit, OnVisit);
            ZRoutedRpc.instance.Register<ZPackage>(RpcReply, OnReply);
            ZRoutedRpc.instance.Register<ZPackage>(RpcKill, OnKill);
            Mute.Register();
            ServerConfig.Register();
            Shared.Register();
            Group.Register();
            Commands.Register();
            RavenSkills.Register();
            Perches.RegisterRpcs();
        }

        /// <summary>
        /// Runs on the server only. It reads target, raven, title, text and an optional quick flag,
        /// refuses senders who are not admins and targets who muted ravens, then forwards the visit
        /// to the target and replies to the sender.
        /// </summary>
        static void OnRequest(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            var to = pkg.ReadLong();
            var munin = pkg.ReadBool();
            var title = pkg.ReadString();
            var text = pkg.ReadString();
            // The && only reads the quick flag when bytes remain, so a package without it counts
            // as a normal visit.
            var quick = pkg.GetPos() < pkg.Size() && pkg.ReadBool();
            Instance.Logger.LogInfo("Raven request from " + sender + " to " + to + (quick ? " (quick)" : ""));
            if (!IsAdminSender(sender))
            {
                Reply(sender, Lang.T("Сервер відмовив: тебе немає в adminlist.txt."));
                return;
            }
            if (Mute.IsMutedUid(to))
            {
                Reply(sender, Lang.T("Цьому гравцю ворони вимкнені (галочка «без воронів»)."));
                return;
            }
            // The forwarded package leaves out the target id. OnVisit reads raven, title, text and
            // quick in this order.
            var fwd = new ZPackage();
            fwd.Write(munin);
            fwd.Write(title ?? "");
            fwd.Write(text ?? "");
            fwd.Write(quick);
            ZRoutedRpc.instance.InvokeRoutedRPC(to, RpcVisit, fwd);
            Reply(sender, Lang.F("{0} вирушив.", (munin ? Lang.T("Мунін") : Lang.T("Хугін")) + (quick ? Lang.T(" (швидкий)") : "")));
        }

        /// <summary>
        /// The server's own session counts as admin, which covers a host sending from its own
        /// window. Any other sender must be a connected peer whose host name is on the server's
        /// admin list.
        /// </summary>
        internal static bool IsAdminSender(long sender)
        {
            if (sender == ZDOMan.GetSessionID()) return true;
            var peer = ZNet.instance.GetPeer(sender);
            return peer != null && peer.m_socket != null && ZNet.instance.IsAdmin(peer.m_socket.GetHostName());
        }

        internal static void ReplyTo(long to, string message)
        {
            Reply(to, message);
        }

        /// <summary>
        /// The id to route a request to the server: the own session id on a server, the server
        /// peer's uid on a client, and 0 while there is no connection.
        /// </summary>
        internal static long ServerPeerId()
        {
            if (ZNet.instance == null) return 0L;
            if (ZNet.instance.IsServer()) return ZDOMan.GetSessionID();
            var peer = ZNet.instance.GetServerPeer();
            return peer == null ? 0L : peer.m_uid;
        }

        /// <summary>
        /// Sends the message back over the Reply RPC. On the receiving side OnReply shows it as the
        /// admin window status.
        /// </summary>
        static void Reply(long to, string message)
        {
            var pkg = new ZPackage();
            pkg.Write(message);
            ZRoutedRpc.instance.InvokeRoutedRPC(to, RpcReply, pkg);
        }

        /// <summary>
        /// Accepts visits only from the server or the local session, and drops them when the player
        /// muted ravens. A quick visit uses the title as the fixed line; a normal one goes to Visit
        /// with title and text.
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
            var munin = pkg.ReadBool();
            var title = pkg.ReadString();
            var text = pkg.ReadString();
            var quick = pkg.GetPos() < pkg.Size() && pkg.ReadBool();
            Instance.Logger.LogInfo("Raven visit from server: " + (munin ? "Munin" : "Hugin") + (quick ? " (quick)" : ""));
            if (quick)
            {
                Instance.Quip(munin, Mathf.Max(1f, Instance._reactiveLookBack.Value) * 60f, title, null);
                return;
            }
            Instance.Visit(munin, title, text);
        }

        /// <summary>
        /// The fields written here must match the read order in OnKill. A killer uid of 0 sends
        /// nothing.
        /// </summary>
        internal static void SendKill(long killerUid, string token, int boss, int stars, string prefab, bool tamed, bool raven)
        {
            if (ZRoutedRpc.instance == null || killerUid == 0L) return;
            var pkg = new ZPackage();
            pkg.Write(token ?? "");
            pkg.Write(boss);
            pkg.Write(stars);
            pkg.Write(prefab ?? "");
            pkg.Write(tamed);
            pkg.Write(raven);
            ZRoutedRpc.instance.InvokeRoutedRPC(killerUid, RpcKill, pkg);
        }

        /// <summary>
        /// Every field after the boss number is optional and falls back to 0, an empty prefab or
        /// false. The kill goes to the diary, to Power, and to Errands unless the creature was
        /// tamed, with boss == 1 counting as a boss.
        /// </summary>
        static void OnKill(long sender, ZPackage pkg)
        {
            if (Player.m_localPlayer == null) return;
            var token = pkg.ReadString();
            var boss = pkg.ReadInt();
            var stars = pkg.GetPos() < pkg.Size() ? pkg.ReadInt() : 0;
            var prefab = pkg.GetPos() < pkg.Size() ? pkg.ReadString() : "";
            var tamed = pkg.GetPos() < pkg.Size() && pkg.ReadBool();
            var raven = pkg.GetPos() < pkg.Size() && pkg.ReadBool();
            Diary.Killed(null, token);
            Diary.Add(Ev.Kill, token, boss);
            Power.OnKill(boss, stars, prefab, tamed, token);
            if (!tamed) Errands.OnKill(prefab, token, stars, boss == 1, raven);
        }

        /// <summary>
        /// Replaces the admin window's status line with the server's message.
        /// </summary>
        static void OnReply(long sender, ZPackage pkg)
        {
            if (Instance == null) return;
            Instance._status = pkg.ReadString();
        }

        /// <summary>
        /// Runs every frame, in order: server config, tree and message ticks, the admin key, shared
        /// ravens, activity marking, the quip timer, raven skills, and every five seconds Tick.
        /// </summary>
        void Update()
        {
            ServerConfig.Update();
            RavenTree.ServerTick();
            RavenMsg.Tick();
            // The key closes an open window for anyone. It opens only for an admin or host; anyone
            // else gets a centre message. Opening also asks Mute for the player list.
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
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, Lang.T("Панель воронів — лише для адміна сервера"));
            }
            if (_windowOpen && Input.GetKeyDown(KeyCode.Escape)) _windowOpen = false;
            if (Shared.Enabled) Shared.Update();
            // Any key, or an open inventory, map, store or menu, counts as the player being active
            // in the diary.
            if (Input.anyKey || InventoryGui.IsVisible() || Minimap.IsOpen() || StoreGui.IsVisible() || Menu.IsVisible())
                Diary.MarkActive();

            // A quip ends when its time is up or its raven is gone; a destroyed Unity object also
            // compares equal to null here. While it lasts, its text is redrawn at most every 0.3
            // s.
            if (_quipEndsAt > 0f && (Time.time >= _quipEndsAt || _quipRaven == null))
            {
                QuipDone();
            }
            else if (_quipEndsAt > 0f && Time.time >= _nextQuipCheck)
            {
                _nextQuipCheck = Time.time + 0.3f;
                KeepQuipText();
            }
            if (RavenItem.Enabled)
            {
                // Perf timing is taken only when Perf is on. Perf.Tick runs whenever raven items
                // are enabled.
                var t0 = Perf.On ? Perf.Now : 0L;
                RavenSkills.Update(this);
                if (Perf.On) Perf.Add(t0);
                Perf.Tick();
            }
            // The scheduling below makes Tick run at most once every five seconds.
            if (Time.time < _nextTick) return;
            _nextTick = Time.time + 5f;
            try { Tick(); }
            catch (Exception e)
            {
                // A tick that keeps failing logs at most once per 300 s: failures every five
                // seconds produce one warning every five minutes.
                if (Time.time - _lastTickError > 300f)
                {
                    _lastTickError = Time.time;
                    Logger.LogWarning("Raven tick failed: " + e);
                }
            }
        }

        /// <summary>
        /// The five-second tick. It samples the diary, says hello to the server, expires a pending
        /// text, lets the Guide take the turn, then handles a group decision or asks the group for
        /// a reactive raven.
        /// </summary>
        void Tick()
        {
            var p = Player.m_localPlayer;
            if (p == null || ZNet.instance == null || EnvMan.instance == null) return;
            Diary.Sample(p);
            if (!Mute.HelloSent && ZRoutedRpc.instance != null) Mute.SendHello();
            ServerConfig.Hello();
            // Only while a text is pending does a spawned raven showing it announce itself to
            // nearby players.
            if (_pendingKey != null && Shared.Enabled) TellRavenAlive();
            // Timeout: a quip whose raven has not landed yet waits 180 s. Any other pending text
            // waits the unanswered minutes, 5 giving 300 s.
            if (_pendingKey != null
                && Time.time - _pendingSince > (IsQuip(_pendingKey) && _quipEndsAt <= 0f
                    ? QuipLandSeconds : _unansweredMinutes.Value * 60f))
            {
                // A scheduled visit that timed out without its raven ever spawning writes a new
                // visit time 0.25–0.5 game days ahead: with a 1800 s day, 450–900 s after now in
                // network time.
                bool wasScheduled = _pendingScheduled && !_pendingSpawned;
                RemoveOurTexts();
                if (wasScheduled && EnvMan.instance != null && EnvMan.instance.m_dayLengthSec > 0)
                {
                    double retry = ZNet.instance.GetTimeSeconds()
                        + UnityEngine.Random.Range(0.25f, 0.5f) * EnvMan.instance.m_dayLengthSec;
                    p.m_customData[NextVisitKey] = retry.ToString("R", CultureInfo.InvariantCulture);
                }
            }
            // When the Guide handles this tick, no visit logic runs.
            if (Guide.Tick(this, p)) return;
            if (!_visitsEnabled.Value || p.IsDead() || Mute.SelfMuted) return;
            var window = Mathf.Max(1f, _reactiveLookBack.Value) * 60f;
            bool self;
            // A group answer counts as a reactive raven for every member, so the cooldown starts
            // and the calm pause is rolled again. Only the chosen player with nothing pending gets
            // the raven.
            if (Group.Decided(out self))
            {
                _lastReactive = Time.time;
                _quietCooldown = -1f;
                if (self && _pendingKey == null)
                {
                    // With a chance of 40, rolls 0–39 (40 of 100 values) pick Munin.
                    var m = UnityEngine.Random.Range(0, 100) < _reactiveMuninChance.Value;
                    // If the chosen raven is worn but cannot speak, the other one speaks instead.
                    // If both are out, the events are cleared and the visit time is still set, so
                    // no other reaction follows right away.
                    if (WornButOut(p, m))
                    {
                        if (WornButOut(p, !m))
                        {
                            Logger.LogInfo("Both ravens are out: no reaction to " + _askedTag);
                            Diary.ClearEvents();
                            _lastVisit = Time.time;
                            return;
                        }
                        m = !m;
                    }
                    Logger.LogInfo((m ? "Munin" : "Hugin") + " reacts to: " + _askedTag);
                    // A raven sitting on the shoulder speaks from there. Otherwise a raven flies
                    // in with a quick remark about _askedTag.
                    if (OnShoulder(p, m)) FromShoulder(p, m, window, _askedTag);
                    else Quip(m, window);
                    Director.Spoke(Director.Voice.Event, QuipSeconds);
                    _lastVisit = Time.time;
                    return;
                }
                // Reached when the decision named another player, or this player already has a
                // pending text.
                Logger.LogInfo("Hugin skips (group already visited): " + _askedTag);
                Diary.ClearEvents();
            }
            string tag;
            // A new request goes out only when no group answer is awaited, reactive Hugin is on,
            // nothing is pending, both cooldowns and the Director allow it, and Composer finds an
            // event old and important enough.
            if (!Group.Waiting && _reactiveEnabled.Value && _pendingKey == null && ReactiveReady(window)
                && DirectorAllows() && Composer.ReactiveCandidate(window, _reactiveMinScore.Value, Mathf.Max(0f, _reactiveDelay.Value), out tag))
            {
                _askedTag = tag;
                Group.Ask(p.transform.position);
            }
        }

        /// <summary>
        /// Speaks one line about a moment (tag) right away, without asking the group. It uses the
        /// same raven choice as Tick and returns false when anything blocks it, including both
        /// ravens being out.
        /// </summary>
        internal static bool MomentLine(string tag)
        {
            var pl = Instance;
            var p = Player.m_localPlayer;
            // Any pending text or open group question blocks the line, so it never overlaps a
            // visit.
            if (pl == null || p == null || p.IsDead() || Mute.SelfMuted || pl._pendingKey != null || Group.Waiting) return false;
            if (!pl._visitsEnabled.Value || !pl._reactiveEnabled.Value) return false;
            var m = UnityEngine.Random.Range(0, 100) < pl._reactiveMuninChance.Value;
            if (WornButOut(p, m))
            {
                if (WornButOut(p, !m)) return false;
                m = !m;
            }
            var window = Mathf.Max(1f, pl._reactiveLookBack.Value) * 60f;
            pl.Logger.LogInfo(RavenName(m) + " says a line about the moment: " + tag);
            if (pl.OnShoulder(p, m)) pl.FromShoulder(p, m, window, tag);
            else pl.Quip(m, window, null, tag);
            Director.Spoke(Director.Voice.Event, pl.QuipSeconds);
            pl._lastVisit = Time.time;
            return true;
        }

        static bool DirectorAllows()
        {
            return Director.May(Director.Voice.Event);
        }

        /// <summary>
        /// True when enough time has passed since the last raven. Worked example with the defaults
        /// (busy 10, calm 30–40 minutes, busy events 4): busy is 600 s, and the calm pause is
        /// rolled in 1800–2400 s, say 2100. With intensity 1 or less the pause is 2100 s; intensity
        /// 3 gives share 2/3 and about 1100 s; intensity 4 or more gives 600 s.
        /// </summary>
        bool ReactiveReady(float window)
        {
            float busy = Mathf.Max(1f, _busyCooldown.Value) * 60f;
            float sinceQuip = Time.time - _lastVisit;
            float sinceReactive = Time.time - _lastReactive;
            // Within the busy cooldown after any raven, no quick raven comes.
            if (sinceQuip < busy || sinceReactive < busy) return false;
            // The calm range never starts below the busy cooldown, and its high end never falls
            // below its low end.
            if (_quietCooldown < 0f)
            {
                var low = Mathf.Max(_busyCooldown.Value, Mathf.Min(_reactiveCooldown.Value, _reactiveCooldownMax.Value));
                var high = Mathf.Max(low, _reactiveCooldownMax.Value);
                _quietCooldown = UnityEngine.Random.Range(low, high) * 60f;
            }
            // Few events in the look back window: the quiet pause between ravens.
            // The more events, the closer the pause comes to the busy cooldown.
            int intensity = Composer.Intensity(window);
            float cap = Mathf.Max(2, _busyEvents.Value);
            float busyShare = intensity <= 1 ? 0f : Mathf.Clamp01((intensity - 1f) / (cap - 1f));
            return sinceReactive >= Mathf.Lerp(_quietCooldown, busy, busyShare);
        }

        /// <summary>
        /// True when a worn raven cannot speak now: it is away, striking, not yet landed on the
        /// shoulder, or (Hugin only) busy with the player's own dome or a scouting flight. False
        /// when raven items are off or that raven is not worn, so the game's visiting raven can
        /// still come.
        /// </summary>
        static bool WornButOut(Player p, bool munin)
        {
            if (!RavenItem.Enabled || p == null) return false;
            ItemDrop.ItemData h, m;
            RavenItem.Worn(p, out h, out m);
            var item = munin ? m : h;
            if (item == null) return false;
            if (Trust.Away(item) || Strike.Busy(p, munin)) return true;
            if (!munin && (Dome.Mine() || RavenSkills.Scouting())) return true;
            // The raven is worn but has not arrived on the shoulder yet: the mod does not speak for it
            // until it is there.
            return Shoulder.ModelOf(p, munin) != null && !Shoulder.Present(p, munin);
        }

        // A worn raven that is on the shoulder speaks from there instead of flying in.
        bool OnShoulder(Player p, bool munin)
        {
            if (!RavenItem.Enabled || p == null) return false;
            ItemDrop.ItemData h, m;
            RavenItem.Worn(p, out h, out m);
            var item = munin ? m : h;
            // Worn and not out: the raven is there to speak. An unworn raven gives false, and the
            // caller lets a raven fly in instead.
            return item != null && !WornButOut(p, munin);
        }

        /// <summary>
        /// Composes a shoulder line and stores its tag. The diary's events are cleared even when
        /// composing failed, and the fallback is the player's name with a random title phrase.
        /// </summary>
        void FromShoulder(Player p, bool munin, float window, string preferTag)
        {
            string line = null;
            try
            {
                var r = Composer.ComposeShoulderQuip(PhraseDir, p, munin, preferTag, window);
                if (r != null)
                {
                    line = r.Title;
                    p.m_customData[LastTagKey] = r.Tag;
                }
            }
            catch (Exception e) { Logger.LogWarning(RavenName(munin) + " could not speak from the shoulder: " + e.Message); }
            Diary.ClearEvents();
            if (string.IsNullOrEmpty(line)) line = p.GetPlayerName() + ", " + Phrases.Pick(PhraseDir, munin, true);
            Logger.LogInfo(RavenName(munin) + " speaks from the shoulder instead of flying in.");
            RavenSkills.SayFromShoulder(p, munin, line);
        }

        /// <summary>
        /// The lower bound is at least 0.1 day, and swapped bounds are put in order. With 3 and 5
        /// days and an 1800 s day, the visit lands 5400–9000 s ahead in network time.
        /// </summary>
        void ScheduleNext(Player p, double now, double day)
        {
            float min = Mathf.Max(0.1f, Mathf.Min(_minDays.Value, _maxDays.Value));
            float max = Mathf.Max(_minDays.Value, _maxDays.Value);
            double at = now + UnityEngine.Random.Range(min, max) * day;
            p.m_customData[NextVisitKey] = at.ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Quick remark that prefers the tag of the last group request.
        /// </summary>
        void Quip(bool munin, float window)
        {
            Quip(munin, window, null, _askedTag);
        }

        /// <summary>
        /// Shows a quick remark. A given line is used as it is, with no composing and no diary
        /// clearing. Any older text is removed first, the key is taken out of the shown tutorials
        /// so the game brings it again, and the added text object is kept for identity checks in
        /// IsPending.
        /// </summary>
        void Quip(bool munin, float window, string line, string preferTag)
        {
            var p = Player.m_localPlayer;
            if (p == null) return;
            string last;
            if (string.IsNullOrEmpty(line))
            {
                p.m_customData.TryGetValue(LastTagKey, out last);
                try
                {
                    var r = Composer.ComposeQuip(PhraseDir, p, munin, preferTag, last, window);
                    if (r != null)
                    {
                        line = r.Title;
                        p.m_customData[LastTagKey] = r.Tag;
                    }
                }
                catch (Exception e) { Logger.LogWarning("Raven could not compose a quick remark: " + e.Message); }
                Diary.ClearEvents();
            }
            // The quip timer is cleared before the new text, so QuipLanded starts fresh for this
            // raven.
            _quipEndsAt = 0f;
            _quipRaven = null;
            if (string.IsNullOrEmpty(line)) line = p.GetPlayerName() + ", " + Phrases.Pick(PhraseDir, munin, true);
            RemoveOurTexts();
            var key = QuipPrefix + (munin ? "munin" : "hugin");
            var shown = ShownTutorialsField.GetValue(p) as HashSet<string>;
            if (shown != null) shown.Remove(key);
            Raven.AddTempText(key, Grammar.Fix(line), "", "", munin);
            _pendingKey = key;
            // FindTemp takes the last text with this key, which is the one just added.
            _pendingText = FindTemp(key);
            NotTutorial(_pendingText);
            _pendingSince = Time.time;
        }

        /// <summary>
        /// Tells a quick remark from a normal visit by its key. Null is never a quip.
        /// </summary>
        internal static bool IsQuip(string key)
        {
            return key != null && key.StartsWith(QuipPrefix);
        }

        /// <summary>
        /// Only the Guide's key counts as private.
        /// </summary>
        internal static bool IsPrivate(string key)
        {
            return key == "WeldaVex_guide";
        }

        /// <summary>
        /// Called when the quip raven lands. A second landing while one is already talking is
        /// ignored. The talk lasts the longer of QuipSeconds and the text's reading time: 15 and 22
        /// give 22 s.
        /// </summary>
        internal void QuipLanded(Raven raven, Raven.RavenText text)
        {
            if (_quipEndsAt > 0f) return;
            var seconds = Mathf.Max(QuipSeconds, RavenSpeech.ReadSeconds(text.m_topic));
            _quipEndsAt = Time.time + seconds;
            _quipRaven = raven;
            _quipLine = text.m_topic;
            // Shows the line as an NPC text over the raven, visible within 60 m, for the whole
            // talk.
            if (Chat.instance != null)
                Chat.instance.SetNpcText(raven.gameObject, Vector3.up * raven.m_textOffset, 60f, seconds,
                    RavenName(raven.m_isMunin), text.m_topic, true);
            // The talk animation runs only when the animator field was found. The line is then
            // broadcast so nearby players see it.
            var animator = RavenAnimator(raven);
            if (animator != null) animator.SetTrigger("talk");
            Shared.BroadcastSay(text);
        }

        /// <summary>
        /// Both name helpers pass fixed strings through Lang.T, so the names follow the mod
        /// language.
        /// </summary>
        internal static string RavenName(bool munin)
        {
            return munin ? Lang.T("Мунін") : Lang.T("Хугін");
        }

        internal static string RavenNameGen(bool munin)
        {
            return munin ? Lang.T("Муніна") : Lang.T("Хугіна");
        }

        /// <summary>
        /// Puts the quip text back over the raven when the game no longer shows one for it, but
        /// only while the raven's text point is on screen and within 60 m. The text stays for at
        /// least 1 s more.
        /// </summary>
        void KeepQuipText()
        {
            var raven = _quipRaven;
            var cam = Utils.GetMainCamera();
            if (raven == null || cam == null || Chat.instance == null || string.IsNullOrEmpty(_quipLine)) return;
            if (Style.HasNpcText(raven.gameObject)) return;
            var pos = raven.transform.position + Vector3.up * raven.m_textOffset;
            var sp = cam.WorldToScreenPoint(pos);
            // z at or below zero means the point is behind the camera, and the other tests catch
            // points outside the screen.
            if (sp.z <= 0f || sp.x < 0f || sp.y < 0f || sp.x > Screen.width || sp.y > Screen.height) return;
            if (Vector3.Distance(cam.transform.position, pos) > 60f) return;
            Chat.instance.SetNpcText(raven.gameObject, Vector3.up * raven.m_textOffset, 60f,
                Mathf.Max(1f, _quipEndsAt - Time.time), RavenName(raven.m_isMunin), _quipLine, true);
        }

        /// <summary>
        /// Broadcasts once when any spawned raven is showing our pending text. The loop stops at
        /// the first match.
        /// </summary>
        static void TellRavenAlive()
        {
            foreach (var r in UnityEngine.Object.FindObjectsByType<Raven>(FindObjectsSortMode.None))
            {
                if (r == null || !IsPending(CurrentText(r)) || !IsSpawned(r)) continue;
                Shared.BroadcastAlive();
                break;
            }
        }

        /// <summary>
        /// True for the quip raven only while its talk time lasts.
        /// </summary>
        internal static bool HoldsQuip(Raven raven)
        {
            return Instance != null && raven != null && raven == Instance._quipRaven
                && Instance._quipEndsAt > Time.time;
        }

        internal static bool HoldsVisit(Raven raven)
        {
            if (Instance == null || raven == null || Instance._pendingKey == null) return false;
            if (!IsPending(CurrentText(raven))) return false;
            // The stock raven hides a text once its hero has walked away; it must hide ours the same way.
            if (RavenHasTalked != null && (bool)RavenHasTalked.GetValue(raven)) return false;
            var p = Player.m_localPlayer;
            // Also false once the player is at or beyond the raven's despawn distance, so the
            // raven is free to leave.
            return p != null && Vector3.Distance(p.transform.position, raven.transform.position) < raven.m_despawnDistance;
        }

        /// <summary>
        /// Clears the quip state first, marks the raven as having talked, then removes our texts
        /// together with any pending state.
        /// </summary>
        void QuipDone()
        {
            var raven = _quipRaven;
            _quipEndsAt = 0f;
            _quipRaven = null;
            _quipLine = null;
            if (raven != null) RavenHasTalked.SetValue(raven, true);
            RemoveOurTexts();
        }

        /// <summary>
        /// Null when the animator field was not found or holds no Animator.
        /// </summary>
        static Animator RavenAnimator(Raven r)
        {
            return RavenAnimatorField == null ? null : RavenAnimatorField.GetValue(r) as Animator;
        }

        /// <summary>
        /// Starts a normal visit. Hugin without text composes a remark from the diary window; Munin
        /// without text may compose a letter. Missing parts come from random phrases, and who, when
        /// given, replaces the raven name in the key.
        /// </summary>
        internal void Visit(bool munin, string title, string text, string who = null)
        {
            var p = Player.m_localPlayer;
            if (p == null) return;
            string last;
            if (!munin && string.IsNullOrEmpty(text))
            {
                p.m_customData.TryGetValue(LastTagKey, out last);
                Composer.Remark r = null;
                try { r = Composer.Compose(PhraseDir, p, last, Diary.WindowSeconds); }
                catch (Exception e) { Logger.LogWarning("Hugin could not compose a remark: " + e.Message); }
                // An "idle" remark is kept only when Rng.Next(100) is 30 or more, 70 of 100 rolls.
                // Otherwise the visit falls back to random phrases. Any other tag is always used.
                if (r != null && (r.Tag != "idle" || Rng.Next(100) >= 30))
                {
                    text = r.Text;
                    // A composed title fills in only when the caller gave none, so an admin's own
                    // title wins.
                    if (string.IsNullOrEmpty(title) && !string.IsNullOrEmpty(r.Title)) title = r.Title;
                    p.m_customData[LastTagKey] = r.Tag;
                }
                Diary.ClearEvents();
            }
            // Munin's letter is composed with probability Composer.VisitAssembled, and only its
            // title becomes the visit text. The events are cleared only when that worked.
            if (munin && string.IsNullOrEmpty(text) && Rng.NextDouble() < Composer.VisitAssembled)
            {
                Composer.Remark r = null;
                try { r = Composer.ComposeQuip(PhraseDir, p, true, null, null, Diary.WindowSeconds); }
                catch (Exception e) { Logger.LogWarning("Munin could not compose a letter: " + e.Message); }
                if (r != null && !string.IsNullOrEmpty(r.Title))
                {
                    text = r.Title;
                    Diary.ClearEvents();
                }
            }
            if (string.IsNullOrEmpty(title)) title = Phrases.Pick(PhraseDir, munin, true);
            if (string.IsNullOrEmpty(text)) text = Phrases.Pick(PhraseDir, munin, false);
            RemoveOurTexts();
            var key = KeyPrefix + (who ?? (munin ? "munin" : "hugin"));
            var shown = ShownTutorialsField.GetValue(p) as HashSet<string>;
            if (shown != null) shown.Remove(key);
            Raven.AddTempText(key, Grammar.Fix(title), Grammar.Fix(text), "", munin);
            _pendingKey = key;
            _pendingText = FindTemp(key);
            NotTutorial(_pendingText);
            _pendingSince = Time.time;
            // A new visit starts unscheduled and unspawned. MarkSpawned sets the spawn flag once a
            // raven appears.
            _pendingScheduled = false;
            _pendingSpawned = false;
        }

        static void NotTutorial(Raven.RavenText t)
        {
            // The flag is cleared only when the game's tutorials are off.
            if (t != null && !Raven.m_tutorialsEnabled) t.m_isTutorial = false;
        }

        static Raven.RavenText FindTemp(string key)
        {
            var list = TempTextsField.GetValue(null) as List<Raven.RavenText>;
            // FindLast picks the newest text with this key. Null when the list cannot be read.
            return list == null ? null : list.FindLast(t => t.m_key == key);
        }

        /// <summary>
        /// Removes every prefixed text from the game list and every prefixed key from the shown
        /// tutorials, then clears the pending state. The quip timer and raven are left to the
        /// callers.
        /// </summary>
        internal void RemoveOurTexts()
        {
            var list = TempTextsField.GetValue(null) as List<Raven.RavenText>;
            if (list != null) list.RemoveAll(t => t.m_key != null && t.m_key.StartsWith(KeyPrefix));
            var p = Player.m_localPlayer;
            var shown = p != null ? ShownTutorialsField.GetValue(p) as HashSet<string> : null;
            if (shown != null) shown.RemoveWhere(k => k.StartsWith(KeyPrefix));
            _pendingKey = null;
            _pendingText = null;
            _pendingScheduled = false;
            _pendingSpawned = false;
        }

        internal bool WindowOpen
        {
            get { return _windowOpen; }
        }

        /// <summary>
        /// True while any visit or quip text waits. False before the plugin exists.
        /// </summary>
        internal static bool Waiting
        {
            get { return Instance != null && Instance._pendingKey != null; }
        }

        internal static bool IsPending(Raven.RavenText text)
        {
            if (Instance == null || text == null || Instance._pendingKey == null) return false;
            // Identity, not just the key: every raven keeps a text under this key, and while one raven lifts
            // off another may already be landing. Two pending ravens at once fooled HoldsVisit in both, and
            // the stock raven hid its own because ours looked like it was talking.
            if (Instance._pendingText == null) return text.m_key == Instance._pendingKey;
            return (object)text == Instance._pendingText;
        }

        /// <summary>
        /// A 1×1 texture of one color. HideAndDontSave keeps it out of scene unloads and saves.
        /// </summary>
        internal static Texture2D Solid(Color c)
        {
            var t = new Texture2D(1, 1);
            t.hideFlags = HideFlags.HideAndDontSave;
            t.SetPixel(0, 0, c);
            t.Apply();
            return t;
        }

        /// <summary>
        /// Draws the admin window only while it is open, and closes it when the local player is
        /// gone.
        /// </summary>
        void OnGUI()
        {
            if (!_windowOpen) return;
            if (Player.m_localPlayer == null) { _windowOpen = false; return; }
            if (_windowStyle == null || _windowBg == null)
            {
                _windowStyle = new GUIStyle(GUI.skin.window);
                _windowBg = Solid(new Color(0.08f, 0.07f, 0.06f, 1f));
                _windowStyle.normal.background = _windowBg;
                _windowStyle.onNormal.background = _windowBg;
                _windowStyle.focused.background = _windowBg;
                _windowStyle.onFocused.background = _windowBg;
                _windowStyle.normal.textColor = new Color(0.95f, 0.82f, 0.55f);
                _windowStyle.onNormal.textColor = _windowStyle.normal.textColor;
                _windowStyle.fontSize = 15;
                _windowStyle.padding = new RectOffset(12, 12, 28, 12);
            }
            // The height follows the screen: a 600 px screen gives 560. The window is kept inside
            // the screen sideways, and at least 60 px of it stays above the bottom edge.
            _windowRect.height = Mathf.Min(700f, Screen.height - 40f);
            _windowRect.x = Mathf.Clamp(_windowRect.x, 0f, Mathf.Max(0f, Screen.width - _windowRect.width));
            _windowRect.y = Mathf.Clamp(_windowRect.y, 0f, Mathf.Max(0f, Screen.height - 60f));
            GUI.color = Color.white;
            GUI.backgroundColor = Color.white;
            _windowRect = GUILayout.Window(1213548361, _windowRect, DrawWindow, Lang.T("Надіслати ворона"), _windowStyle);
        }

        /// <summary>
        /// Lays out the admin window: player list with mute toggles, raven and mode choice, text
        /// fields, test previews, and the send button whose package OnRequest reads.
        /// </summary>
        void DrawWindow(int id)
        {
            // The background texture is painted over the whole window first, so the window color
            // never depends on the skin.
            GUI.DrawTexture(new Rect(0, 0, _windowRect.width, _windowRect.height), _windowBg);
            GUILayout.Label(Lang.T("Кому:"));
            _playerScroll = GUILayout.BeginScrollView(_playerScroll, GUILayout.Height(150f));
            var list = ZNet.instance != null ? ZNet.instance.GetPlayerList() : new List<ZNet.PlayerInfo>();
            foreach (var player in list)
            {
                var uid = player.m_characterID.UserID;
                // Entries without a user id can be neither chosen nor muted.
                if (uid == 0L) continue;
                var selected = uid == _targetUid;
                var muted = Mute.MutedOnline.Contains(uid);
                GUILayout.BeginHorizontal();
                var mute = GUILayout.Toggle(muted, Lang.T(" без воронів"), GUILayout.Width(130f));
                // A change of the mute toggle goes to Mute.Set. The list shows it once MutedOnline
                // holds the new state.
                if (mute != muted) Mute.Set(uid, mute);
                // Drawn as a toggle in button style. Clicking the player already chosen does
                // nothing, so a choice can only be replaced, never cleared.
                if (GUILayout.Toggle(selected, " " + player.m_name, "Button") && !selected)
                {
                    _targetUid = uid;
                    _targetName = player.m_name;
                }
                GUILayout.EndHorizontal();
            }
            GUILayout.EndScrollView();
            GUILayout.BeginHorizontal();
            if (GUILayout.Toggle(!_sendMunin, Lang.T(" Хугін"), "Button")) _sendMunin = false;
            if (GUILayout.Toggle(_sendMunin, Lang.T(" Мунін"), "Button")) _sendMunin = true;
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label(Lang.T("Режим:"), GUILayout.Width(55f));
            // Switching the mode clears the preview, which belongs to the other mode.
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
            if (_sendQuick) GUILayout.Label(Lang.T("Фраза (порожньо — сам підбере з ніком гравця, про його останні хвилини):"));
            else GUILayout.Label(_sendMunin
                ? Lang.T("Над головою (порожньо — випадкова фраза Муніна):")
                : Lang.T("Над головою (порожньо — під подію або випадкова):"));
            // The one field is the quick line in quick mode (up to 200 characters) and the
            // overhead title otherwise (up to 120).
            _adminTitle = GUILayout.TextField(_adminTitle, _sendQuick ? 200 : 120);
            if (!_sendQuick) GUILayout.Label(_sendMunin
                ? Lang.T("Після розмови (порожньо — випадкова фраза Муніна):")
                : Lang.T("Після розмови (порожньо — коментар про останні хвилини гравця):"));
            if (!_sendQuick) _adminText = GUILayout.TextArea(_adminText, 1000, GUILayout.Height(120f));
            GUILayout.BeginHorizontal();
            // Random phrases fill both fields only in normal mode, for the chosen raven.
            if (!_sendQuick && GUILayout.Button(Lang.T("Випадкові фрази"))) { _adminTitle = Phrases.Pick(PhraseDir, _sendMunin, true); _adminText = Phrases.Pick(PhraseDir, _sendMunin, false); }
            if (GUILayout.Button(Lang.T("Очистити"))) { _adminTitle = ""; _adminText = ""; _preview = ""; }
            GUILayout.EndHorizontal();
            // Shows the quick remark the chosen raven would make about the local player, with its
            // tag. Nothing is sent, and a failure shows the error message instead.
            if (_sendQuick && GUILayout.Button(Lang.F("Перевірити, що скаже {0} (про тебе, нічого не надсилає)", _sendMunin ? Lang.T("Мунін") : Lang.T("Хугін"))))
            {
                Composer.Remark r = null;
                try { r = Composer.ComposeQuip(PhraseDir, Player.m_localPlayer, _sendMunin, null, null, Mathf.Max(1f, _reactiveLookBack.Value) * 60f); }
                catch (Exception e) { _preview = Lang.F("Помилка: {0}", e.Message); }
                if (r != null) _preview = "[" + r.Tag + "]  " + r.Title;
            }
            // Only for a normal Hugin visit: previews the composed remark, title and text, without
            // sending.
            if (!_sendQuick && !_sendMunin && GUILayout.Button(Lang.T("Перевірити, що скаже Хугін (про тебе, нічого не надсилає)")))
            {
                Composer.Remark r = null;
                try { r = Composer.Compose(PhraseDir, Player.m_localPlayer, null); }
                catch (Exception e) { _preview = Lang.F("Помилка: {0}", e.Message); }
                if (r != null) _preview = "[" + r.Tag + "]  " + (r.Title ?? Lang.T("(загальний заголовок)")) + "\n" + r.Text;
            }
            if ((_sendQuick || !_sendMunin) && !string.IsNullOrEmpty(_preview))
            {
                _previewScroll = GUILayout.BeginScrollView(_previewScroll, GUILayout.Height(80f));
                GUILayout.Label(_preview);
                GUILayout.EndScrollView();
            }
            bool mutedSelected = _targetUid != 0L && Mute.MutedOnline.Contains(_targetUid);
            // Sending is disabled until a player is chosen, and for a player who muted ravens.
            GUI.enabled = _targetUid != 0L && !mutedSelected;
            if (GUILayout.Button(_targetUid == 0L ? Lang.T("Вибери гравця") : mutedSelected ? Lang.F("{0}: ворони вимкнені", _targetName) : Lang.F("Надіслати: {0}", _targetName), GUILayout.Height(32f)))
            {
                // The order target, raven, title, text, quick must match the reads in OnRequest. A
                // quick raven always sends empty text.
                var pkg = new ZPackage();
                pkg.Write(_targetUid);
                pkg.Write(_sendMunin);
                pkg.Write(_adminTitle ?? "");
                pkg.Write(_sendQuick ? "" : (_adminText ?? ""));
                pkg.Write(_sendQuick);
                // Goes to the server peer. On a host that is the own session, which IsAdminSender
                // accepts.
                ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeerId(), RpcRequest, pkg);
                _status = Lang.T("Надсилаю…");
            }
            // Turned back on so the status label and close button stay usable.
            GUI.enabled = true;
            if (!string.IsNullOrEmpty(_status)) GUILayout.Label(_status);
            if (GUILayout.Button(Lang.T("Закрити"))) _windowOpen = false;
            // Called last, so the whole window can be dragged.
            GUI.DragWindow();
        }
    }
}
