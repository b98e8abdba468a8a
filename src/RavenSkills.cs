/*
 * Handles the local player's two ravens: it decides whether each gift can be used, runs a pressed
 * gift, keeps cooldowns, drives the scout flight and voices every raven line. Use calls Why, which
 * returns a reason or null, and then dispatches to the matching ability method. The card UI
 * (Status, Dot, UsableNow) reads Why through a once-per-frame cache. Cooldowns live in ReadyAt as
 * Time.time deadlines and are mirrored into the player's m_customData under CooldownKey, so Left
 * can rebuild them after a reload. Update runs every subsystem step in its own try/catch: some
 * steps every frame, and the rest only when a local player exists and half a second has passed.
 * Speak shows each line locally and sends it by routed RPC to OnSay on other clients within
 * HearRange.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Splatform;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Static on purpose: every field below is shared state for the one local player, so Reset and
    /// ResetCooldowns must be called when that player or world changes, or stale timers and pins
    /// carry over.
    /// </summary>
    internal static class RavenSkills
    {
        /// <summary>
        /// Register binds this name to OnSay and Speak sends under it, so both sides must use the
        /// same string; a client built with another name would neither send nor hear the echo.
        /// </summary>
        internal const string RpcSay = "RavenWatch_ShoulderSay";
        /// <summary>
        /// In world units, measured from the position written into the package by Speak; OnSay
        /// drops any line spoken farther away than this.
        /// </summary>
        private const float HearRange = 100f;

        // The cooldown an ability kept lives on the character, so logging out does not refresh it.
        private const string CooldownKey = "RavenWatch_cd_";

        // Why an ability cannot be used now: a plain reason, a raven's quirk, or a raven's habit.
        internal const int WhyPlain = 0;
        /// <summary>
        /// Set by Why when Quirks.Blocks refuses; Use then lets a sleepy Hugin refusing to scout
        /// say a line of his own.
        /// </summary>
        internal const int WhyQuirk = 1;
        /// <summary>
        /// Set by Why when Habits.Blocks refuses; Use answers by calling Habits.Whine for that
        /// raven.
        /// </summary>
        internal const int WhyHabit = 2;

        // The dot on a gift card: none, ready, still cooling down, or ready but short of power.
        internal const int DotNone = 0;
        /// <summary>
        /// Returned by Dot when nothing stands in the way and power covers the rounded cost, and
        /// also for a gift that is up, because pressing it would end it.
        /// </summary>
        internal const int DotReady = 1;
        /// <summary>
        /// Why starts from this value, so every block that does not set its own dot reads as
        /// waiting; Dot also returns it while Left is above zero.
        /// </summary>
        internal const int DotWait = 2;
        /// <summary>
        /// Cooled down but Power.Current is below the rounded cost; Dot only reaches this after
        /// every blocker and the cooldown have passed.
        /// </summary>
        internal const int DotWeak = 3;

        /// <summary>
        /// Named sound played by SoundBack.PlayNamed when the scout flies off, with ScoutSoundDelay
        /// and ScoutSoundStretch passed along.
        /// </summary>
        internal const string ScoutSound = "sfx_seeker_overlay";
        /// <summary>
        /// Every scout pin (enemies, ore, dungeons, chests) uses this type; the pins are removed
        /// one by one from Pins and OrePins, not by type, so the player's own pins of this type are
        /// untouched.
        /// </summary>
        private const Minimap.PinType ScoutPin = Minimap.PinType.Shout;

        /// <summary>
        /// Time.time at which the whole scout ends, return included; zero means no scout, and
        /// Update only calls TickScout while it is above zero.
        /// </summary>
        private static float _scoutUntil;
        /// <summary>
        /// Time.time at which Hugin comes back; Scouting and ScoutLeft read it, and TickScout holds
        /// every pin until it passes.
        /// </summary>
        private static float _scoutBackAt;
        /// <summary>
        /// End of the short window after Hugin's return in which MarkEnemies also shows marks on
        /// enemies; zero when the scout facet is off.
        /// </summary>
        private static float _scoutRunesUntil;
        /// <summary>
        /// Centre of the sweep: the player's position at cast time, moved ahead along the camera
        /// when the scout twist is on; ore, dungeons and twist enemies are measured from here.
        /// </summary>
        private static Vector3 _scoutFrom;
        /// <summary>
        /// Throttle for MarkEnemies: it sets this one second ahead, so enemy pins are rebuilt at
        /// most once a second after Hugin is back.
        /// </summary>
        private static float _nextPins;
        /// <summary>
        /// Gate for the half-second part of Update; setting it to zero, as SyncSoon and the strike
        /// methods do, makes that part run on the very next frame.
        /// </summary>
        private static float _nextSync;
        /// <summary>
        /// Time.time at which OrePins expire; zero means no expiry is pending, and ClearOre resets
        /// it to zero.
        /// </summary>
        private static float _orePinsUntil;

        /// <summary>
        /// Compared against UnityEngine.Random.value, which lies in 0..1, so 0.5 lets about half of
        /// the passive chances speak and 0 silences them.
        /// </summary>
        internal static float PassiveTalkChance = 0.5f;
        /// <summary>
        /// Fury cooldown in seconds at the lowest trust (2700 s is 45 minutes); CooldownBase blends
        /// it toward FuryCooldownTop through Trust.LerpGift.
        /// </summary>
        internal static float FuryCooldown = 2700f;
        /// <summary>
        /// Fury cooldown at full trust (1500 s is 25 minutes), the other end of the blend.
        /// </summary>
        internal static float FuryCooldownTop = 1500f;
        // How long either raven takes to find words again after a talk.
        internal static float ThoughtCooldown = 5f;
        /// <summary>
        /// Munin's counterpart to ThoughtCooldown; CooldownBase raises either value to at least one
        /// second before Trust.Sooner.
        /// </summary>
        internal static float MuninThoughtCooldown = 5f;
        /// <summary>
        /// Wait between lines from a raven that is not yet awake; AsleepThought writes it straight
        /// into ReadyAt with a one-second floor and never stores it on the character.
        /// </summary>
        internal static float AsleepThoughtCooldown = 10f;
        /// <summary>
        /// Base seconds between scouts before Trust.Sooner and the multipliers in CooldownSeconds.
        /// </summary>
        internal static float ScoutCooldown = 300f;
        /// <summary>
        /// How long the scout stays on after Hugin's return, with enemy pins tracking; Scout uses
        /// at least 5 seconds.
        /// </summary>
        internal static float ScoutSeconds = 30f;
        /// <summary>
        /// How long Hugin is away before he reports; Scout uses at least 2 seconds.
        /// </summary>
        internal static float ScoutAwaySeconds = 12f;
        /// <summary>
        /// Map reveal radius at low trust, blended toward ScoutRevealRadiusTop by RevealRadius.
        /// </summary>
        internal static float ScoutRevealRadius = 300f;
        /// <summary>
        /// Map reveal radius at full trust.
        /// </summary>
        internal static float ScoutRevealRadiusTop = 450f;
        /// <summary>
        /// Base radius for ore around the scouted spot; zero or less turns ore marking off in
        /// MarkOre.
        /// </summary>
        internal static float ScoutOreRadius = 100f;
        /// <summary>
        /// Minutes the ore, dungeon and chest pins stay; each use takes at least half a minute (0.5
        /// × 60 = 30 s).
        /// </summary>
        internal static float ScoutOreMinutes = 5f;
        /// <summary>
        /// Base radius for enemy pins, before trust, Norov and habit multipliers in MarkEnemies.
        /// </summary>
        internal static float ScoutEnemyRadius = 100f;
        // How far from the scouted spot a dungeon entrance is still reported.
        internal static float ScoutDungeonRadius = 300f;
        /// <summary>
        /// Dungeon radius at full trust; MarkDungeons skips dungeons entirely when the base
        /// ScoutDungeonRadius is zero or less, whatever this holds.
        /// </summary>
        internal static float ScoutDungeonRadiusTop = 450f;
        /// <summary>
        /// Scream cooldown in seconds at low trust, blended toward ScreamCooldownTop.
        /// </summary>
        internal static float ScreamCooldown = 2400f;
        /// <summary>
        /// Scream cooldown at full trust.
        /// </summary>
        internal static float ScreamCooldownTop = 1500f;
        /// <summary>
        /// Base scream reach in world units before the trust, gear and gift multipliers in Scream.
        /// </summary>
        internal static float ScreamRadius = 6f;

        /// <summary>
        /// Gift id to the Time.time at which it becomes ready. Entries are filled lazily by Left
        /// from the cooldown kept on the character, so clearing this dictionary re-reads kept
        /// cooldowns rather than forgetting them.
        /// </summary>
        private static readonly Dictionary<string, float> ReadyAt = new Dictionary<string, float>();
        /// <summary>
        /// Enemy pins of the current scout; ClearPins removes them from the map and empties this
        /// list on every MarkEnemies rebuild and in EndScout.
        /// </summary>
        private static readonly List<Minimap.PinData> Pins = new List<Minimap.PinData>();
        /// <summary>
        /// Minimap's Explore(Vector3, float) looked up once by reflection; AccessTools.Method
        /// yields null when no such method exists, which is why Scout checks for null before
        /// invoking it.
        /// </summary>
        private static readonly MethodInfo Explore = AccessTools.Method(typeof(Minimap), "Explore",
            new[] { typeof(Vector3), typeof(float) });
        /// <summary>
        /// Seconds before the scout sound starts, passed to SoundBack.PlayNamed.
        /// </summary>
        internal static float ScoutSoundDelay = 1f;
        /// <summary>
        /// Stretch factor for the scout sound, passed to SoundBack.PlayNamed.
        /// </summary>
        internal static float ScoutSoundStretch = 1.4f;
        /// <summary>
        /// When false, Animate does nothing and FuryAbility plays its effect directly instead of
        /// the gesture.
        /// </summary>
        internal static bool Animations = true;
        /// <summary>
        /// The Character field holding the synced animator, read by reflection in Animate to set
        /// animation triggers.
        /// </summary>
        private static readonly FieldInfo ZAnim = AccessTools.Field(typeof(Character), "m_zanim");

        // The ore, dungeon and chest pins the scout left on the map, cleared when their time is up.
        private static readonly List<Minimap.PinData> OrePins = new List<Minimap.PinData>();
        // Trophy icons already found for a creature, by its name.
        private static readonly Dictionary<string, Sprite> TrophyIcons = new Dictionary<string, Sprite>();
        // The dungeon the scout names alongside the ore, by its entrance object name.
        private static readonly KeyValuePair<string, string>[] DungeonNames = {
            new KeyValuePair<string, string>("SunkenCrypt", Lang.K("затоплений склеп")),
            new KeyValuePair<string, string>("Crypt", Lang.K("поховальна камера")),
            new KeyValuePair<string, string>("TrollCave", Lang.K("печера тролів")),
            new KeyValuePair<string, string>("MountainCave", Lang.K("морозна печера")),
            new KeyValuePair<string, string>("Mistlands_DvergrTownEntrance", Lang.K("заражена шахта")),
            new KeyValuePair<string, string>("Hildir", Lang.K("схованка, яку шукає Гільдір")),
        };
        /// <summary>
        /// Ore counted per kind, as "name ×n" joined with commas, built by MarkOre and appended by
        /// Report; null or empty leaves it out.
        /// </summary>
        private static string _oreSummary;
        /// <summary>
        /// Dungeon names around the scouted spot from PinDungeons, or null when none; read by
        /// Report.
        /// </summary>
        private static string _dungeonSummary;
        /// <summary>
        /// Ore search radius for the current MarkOre call, set before the Consider calls that test
        /// against it.
        /// </summary>
        private static float _oreReach;
        /// <summary>
        /// CryptKey icon cached by DungeonIcon once it has been found.
        /// </summary>
        private static Sprite _dungeonIcon;
        /// <summary>
        /// Ore prefab name prefixes and the global key whose boss must be down first; OreKnown
        /// takes the first prefix the name starts with, and a name matching no prefix counts as
        /// known.
        /// </summary>
        private static readonly KeyValuePair<string, string>[] OreBoss = {
            new KeyValuePair<string, string>("CopperOre", "defeated_gdking"),
            new KeyValuePair<string, string>("TinOre", "defeated_gdking"),
            new KeyValuePair<string, string>("IronScrap", "defeated_bonemass"),
            new KeyValuePair<string, string>("IronOre", "defeated_bonemass"),
            new KeyValuePair<string, string>("SilverOre", "defeated_dragon"),
            new KeyValuePair<string, string>("BlackMetalScrap", "defeated_goblinking"),
            new KeyValuePair<string, string>("CopperScrap", "defeated_queen"),
            new KeyValuePair<string, string>("Flametal", "defeated_fader"),
        };

        // The great gifts: only one of them can be up at a time.
        private static readonly string[] Great = { "hflight", "mberserk", "pwhirl", "pload", "pclear" };

        /// <summary>
        /// Firefly light cooldown in seconds; CooldownBase passes it through Trust.Sooner.
        /// </summary>
        internal static float LightCooldown = 600f;
        /// <summary>
        /// Chance, against Random.value, that lighting the firefly is followed by a spoken line.
        /// </summary>
        internal static float LightTalkChance = 0.5f;
        /// <summary>
        /// Wind gift cooldown at low trust, blended toward WingsCooldownTop.
        /// </summary>
        internal static float WingsCooldown = 1200f;
        /// <summary>
        /// Wind gift cooldown at full trust.
        /// </summary>
        internal static float WingsCooldownTop = 600f;
        /// <summary>
        /// Leap cooldown at low trust, blended toward LeapCooldownTop.
        /// </summary>
        internal static float LeapCooldown = 1800f;
        /// <summary>
        /// Leap cooldown at full trust.
        /// </summary>
        internal static float LeapCooldownTop = 1440f;
        /// <summary>
        /// Shadow cooldown at low trust, blended toward ShadowCooldownTop.
        /// </summary>
        internal static float ShadowCooldown = 2400f;
        /// <summary>
        /// Shadow cooldown at full trust.
        /// </summary>
        internal static float ShadowCooldownTop = 1200f;
        /// <summary>
        /// Dome cooldown at low trust; the blended value is further scaled by
        /// GearFx.GuardCooldownMul(false).
        /// </summary>
        internal static float DomeCooldown = 600f;
        /// <summary>
        /// Dome cooldown at full trust.
        /// </summary>
        internal static float DomeCooldownTop = 420f;
        /// <summary>
        /// Heal cooldown at low trust; the blended value is scaled by
        /// GearFx.GuardCooldownMul(true).
        /// </summary>
        internal static float HealCooldown = 1800f;
        /// <summary>
        /// Heal cooldown at full trust.
        /// </summary>
        internal static float HealCooldownTop = 600f;
        /// <summary>
        /// Ward cooldown at low trust; scaled by GearFx.GuardCooldownMul(true) like heal.
        /// </summary>
        internal static float WardCooldown = 600f;
        /// <summary>
        /// Ward cooldown at full trust.
        /// </summary>
        internal static float WardCooldownTop = 360f;
        /// <summary>
        /// Flight cooldown, not blended by trust; only Trust.RoundTime is applied.
        /// </summary>
        internal static float FlightCooldown = 2400f;
        /// <summary>
        /// Munin's beast cooldown, not blended by trust; only Trust.RoundTime is applied.
        /// </summary>
        internal static float BeastCooldown = 1800f;

        // When each failing update step was last logged. An exception must not kill the Update it
        // came from - a step that fails one tick still runs the next.
        private static readonly Dictionary<string, float> Faulted = new Dictionary<string, float>();

        // Conditions that keep the ravens quiet.
        internal static readonly List<Func<bool>> Silence = new List<Func<bool>>();

        /// <summary>
        /// True as soon as any registered condition holds; with an empty list the ravens are never
        /// silenced by this check. Hushed is its caller here.
        /// </summary>
        internal static bool Silenced()
        {
            for (int i = 0; i < Silence.Count; i++)
            {
                if (Silence[i]())
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A fresh roll on each call, so two calls in the same frame can disagree.
        /// </summary>
        internal static bool PassiveSpeaks()
        {
            return UnityEngine.Random.value < PassiveTalkChance;
        }

        // How far the scout's sweep reaches, growing with Hugin's trust.
        internal static float RevealRadius()
        {
            // Blends the reveal radius by Hugin's trust and multiplies by the scout gift's power
            // and the habit factor of the worn Hugin; with both factors at 1 and full trust it is
            // 450 units.
            return Trust.Lerp(false, ScoutRevealRadius, ScoutRevealRadiusTop)
                * GiftUp.Power("scout") * Habits.ScoutMul(Trust.Worn(false));
        }

        /// <summary>How far a dungeon entrance is looked for and named.</summary>
        internal static float DungeonRadius()
        {
            // The same trust blend as RevealRadius, but only the gift's power multiplies it;
            // habits do not widen the dungeon search.
            return Trust.Lerp(false, ScoutDungeonRadius, ScoutDungeonRadiusTop)
                * GiftUp.Power("scout");
        }

        /// <summary>
        /// How long a raven's line stays on screen - long enough to shout it and to read it.
        /// </summary>
        internal static float SaySeconds(string line)
        {
            // Takes the longer of the time needed to shout the line and the time needed to read
            // it; a null line counts as empty for the shout measure.
            return Mathf.Max(RavenSpeech.Seconds(line ?? "", RavenSpeech.Pace.Shout), RavenSpeech.ReadSeconds(line));
        }

        // Runs the half-second sync on the next update.
        internal static void SyncSoon()
        {
            // Zeroing the gate makes Update's half-second section run on the next frame, so
            // published state catches up without waiting up to half a second.
            _nextSync = 0f;
        }

        // Removes every cooldown kept on the character.
        private static void ForgetKeptCooldowns()
        {
            // Kept cooldowns live in the local player's m_customData; without a player or that
            // dictionary there is nothing to clear.
            Player me = Player.m_localPlayer;
            if (me == null || me.m_customData == null)
            {
                return;
            }

            // Keys are gathered first and removed afterwards, because removing from a Dictionary
            // while enumerating its Keys throws.
            List<string> drop = new List<string>();
            foreach (string key in me.m_customData.Keys)
            {
                // Ordinal prefix match, so only keys written with CooldownKey by Cooldown, Delay
                // and LetOff are dropped.
                if (key.StartsWith(CooldownKey, StringComparison.Ordinal))
                {
                    drop.Add(key);
                }
            }

            foreach (string key in drop)
            {
                me.m_customData.Remove(key);
            }
        }

        /// <summary>
        /// Clears session state in every raven subsystem. ReadyAt is emptied but kept cooldowns on
        /// the character stay, so Left rebuilds them on next read; EndScout runs before ClearOre so
        /// both pin lists leave the map.
        /// </summary>
        internal static void Reset()
        {
            ReadyAt.Clear();
            RavenAura.Reset();
            Satiety.Reset();
            Share.Reset();
            BondLog.Reset();
            Pack.Reset();
            People.Reset();
            Gathering.Reset();
            RavenPouch.Reset();
            Post.Reset();
            Fury.Reset();
            EndScout();
            ClearOre();
            RavenLight.Reset();
            WingsFx.Reset();
            Fear.Reset();
            Daze.Reset();
            Decoy.Reset();
            JointPlay.Reset();
            LastChance.Reset();
            Leap.Reset();
            Dome.Reset();
            Ward.Reset();
            OdinWings.Reset();
            Beast.Reset();
            BloodRevenge.Reset();
            Tame.Reset();
            Omen.Reset();
            PairGifts.Reset();
            ShipPlay.Reset();
            BeastPlay.Reset();
            BodyClips.Reset();
            Strike.ResetFights();
            Marks.Reset();
            Mastery.Reset();
            RavenFx.Forget();
            Shadow.Reset();
            Shadow.ResetLook();
            RavenBook.Close();
            Perks.Forget();
            Power.Reset();
            Shoulder.Reset();
            Twists.Reset();
        }


        /// <summary>
        /// Entry point for a pressed gift. A gift that is up is ended first; otherwise Why must
        /// return null; a raven that is not active can only give its sleepy line; only then is the
        /// gift's own method run inside a try/catch.
        /// </summary>
        internal static void Use(RavenAbility a)
        {
            Player me = Player.m_localPlayer;
            Plugin plugin = Plugin.Instance;
            // Passive gifts are never pressed, and a dead or missing player or plugin ends the
            // press silently.
            if (a == null || a.Passive || me == null || plugin == null || me.IsDead())
            {
                return;
            }

            // A gift of both ravens is handled by the pair.
            if (a.Pair)
            {
                // The arm perch is lowered before the pair gift runs.
                ArmPerch.Down(me); // conducting is both arms
                // A pair gift that throws shows a failure notice and logs, instead of breaking the
                // key handling that called Use.
                try { PairGifts.Use(me, a); }
                catch (Exception exception)
                {
                    RavenMsg.Center(me, Lang.F("{0}: щось пішло не так, дар не вдався.", a.Name), 1);
                    plugin.LogError("Gift " + a.Id + " failed: " + exception);
                }
                return;
            }

            // Pressing a gift that is already up ends it.
            if (a.Id == "light" && RavenLight.On(me))
            {
                // Ending the light skips Why on purpose, so a gift that is up can always be
                // switched off even when something would block a new cast; no cooldown is touched.
                RavenLight.Stop(me);
                // With the light twist, switching it off adds a flash.
                if (Twists.Two(a.Id))
                {
                    Twists.Flash(me);
                }

                return;
            }

            // Pressing flight while flying makes the player sink down rather than cutting the
            // wings at once.
            if (a.Id == "hflight" && OdinWings.Flying())
            {
                OdinWings.Sink(me);
                return;
            }

            // Pressing the beast again ends it; false is passed here while EndOrphaned passes true
            // when Munin is gone.
            if (a.Id == "mberserk" && Beast.On())
            {
                Beast.End(me, false);
                return;
            }

            // A second press recalls Hugin from teasing the enemy.
            if (a.Id == "hdecoy" && Decoy.Mine())
            {
                Decoy.Recall(me);
                return;
            }

            // A second press recalls Munin from taming.
            if (a.Id == "mtame" && Tame.Mine())
            {
                Tame.Recall(me);
                return;
            }

            // Lowering the dome plays the "comehere" gesture and a tagged line with a fallback.
            if (a.Id == "dome" && Dome.Mine())
            {
                Dome.Lower();
                Animate(me, "comehere");
                DomeSay("dome_back", Lang.T("Склав крила. Тепер знову разом."));
                return;
            }

            // Stopping an ongoing leap. Leap.Stop may leave it running until landing, so Leap.On
            // is read again afterwards to choose between the "ends on landing" and "stopped"
            // notice.
            if (a.Id == "leap" && Leap.On(me) && !Leap.Stopping(me))
            {
                Leap.Stop(me); // back in hand instead of falling on the way down
                RavenMsg.Center(me, Leap.On(me)
                    ? Lang.T("Злет Хугіна скінчиться, щойно приземлишся")
                    : Lang.T("Злет Хугіна зупинено"), 1);
                return;
            }

            // Otherwise the gift has to be usable right now.
            string why;
            int kind;
            int dot;
            // Why gives the centre-screen sentence; kind tells which extra reaction follows a
            // refusal.
            string said = Why(a, me, out why, out dot, out kind);
            if (said != null)
            {
                // Any refusal is shown centre screen for a moment and the press ends here.
                RavenMsg.Center(me, said, 1);
                // A sleepy Hugin refusing to scout says so himself.
                if (kind == WhyQuirk && a.Id == "scout" && Quirks.Sulk(me, a.Munin) == null)
                {
                    // Only when Quirks.Sulk returns null for this raven.
                    Quirks.SaySleepy(me, a.Munin);
                }
                // The habit notes the refusal.
                if (kind == WhyHabit)
                {
                    // The habit that refused the gift is told of the refusal.
                    Habits.Whine(a.Munin);
                }
                return;
            }

            ItemDrop.ItemData huginItem;
            ItemDrop.ItemData muninItem;
            // Both worn ravens are read once; the strike, dome, ward, tame and decoy methods get
            // the item they need from here.
            RavenItem.Worn(me, out huginItem, out muninItem);
            bool munin = a.Munin;
            ItemDrop.ItemData worn = munin ? muninItem : huginItem;
            // Why lets only thoughts through for a raven that is not active, so reaching here
            // asleep means a thought, which becomes the sleepy line with its own cooldown.
            bool awake = Trust.Active(worn);
            if (!awake)
            {
                AsleepThought(me, munin);
                return;
            }

            try
            {
                // The raven is woken before the gift runs, so the shoulder model reacts even if
                // the gift itself then refuses.
                ShoulderLife.WakeUp(me, munin);
                // Thoughts leave the raven on the arm; every other gift takes it off.
                if (a.Id != "thought" && a.Id != "mthought")
                {
                    ArmPerch.GiftUsed(me, munin); // casting a gift takes the raven off the arm
                }

                // The fight judge hears that this raven acted before the gift runs.
                FightJudge.Acted(munin);

                // Each case does its own readiness, power and cooldown checks, so a refusal inside
                // a case spends nothing.
                switch (a.Id)
                {
                    case "thought": Thought(plugin, me, false); break;
                    case "mthought": Thought(plugin, me, true); break;
                    case "scout": Scout(me); break;
                    case "light": LightAbility(me); break;
                    case "leap": LeapAbility(me); break;
                    case "shadow": ShadowAbility(me); break;
                    case "dome": DomeAbility(me, huginItem); break;
                    case "hstrike": StrikeAbility(me, false, huginItem); break;
                    case "mstrike": StrikeAbility(me, true, muninItem); break;
                    case "scream": Scream(me); break;
                    case "fury": FuryAbility(me); break;
                    case "wings": WingsAbility(me); break;
                    case "heal": HealAbility(me); break;
                    case "ward": WardAbility(me, muninItem); break;
                    case "hflight": FlightAbility(me); break;
                    case "hdecoy": DecoyAbility(me, huginItem); break;
                    case "mberserk": BeastAbility(me); break;
                    case "mtame": TameAbility(me, muninItem); break;
                }
            }
            catch (Exception exception)
            {
                // A failing gift shows a notice and logs the exception, so the key handling goes
                // on.
                RavenMsg.Center(me, Lang.F("{0}: щось пішло не так, дар не вдався.", a.Name), 1);
                plugin.LogError("Gift " + a.Id + " failed: " + exception);
            }
        }

        // A warning that must not go unnoticed says it in red.
        private static string Red(string s)
        {
            // Rich text colour and bold tags that the UI text renders, used for every short mark
            // Why returns.
            return "<color=#FF5A5A><b>" + s + "</b></color>";
        }

        /// <summary>
        /// One cached Why result for one gift; Frame starts at -1, which never matches
        /// Time.frameCount, so the first read always computes.
        /// </summary>
        private sealed class WhyMemo
        {
            internal string Say;
            internal string Mark;
            internal int Dot;
            internal int Frame = -1;
        }

        /// <summary>
        /// One ore deposit found by the scout: the ore item it yields and where it sits.
        /// </summary>
        private sealed class OreFind
        {
            public ItemDrop Item;
            public Vector3 Pos;
        }

        /// <summary>
        /// Gift id to its cached Why result, filled lazily by WhyNow.
        /// </summary>
        private static readonly Dictionary<string, WhyMemo> WhyMemos = new Dictionary<string, WhyMemo>();

        /// <summary>
        /// The card UI calls Status, Dot and UsableNow several times a frame; this runs Why once
        /// per gift per frame for the local player and hands back the short mark and the dot, not
        /// the long sentence.
        /// </summary>
        private static string WhyNow(RavenAbility a, out string mark, out int dot)
        {
            WhyMemo m;
            if (!WhyMemos.TryGetValue(a.Id, out m))
            {
                m = new WhyMemo();
                WhyMemos[a.Id] = m;
            }
            if (m.Frame != Time.frameCount)
            {
                int kind;
                m.Say = Why(a, Player.m_localPlayer, out m.Mark, out m.Dot, out kind);
                m.Frame = Time.frameCount;
            }
            mark = m.Mark;
            dot = m.Dot;
            return m.Say;
        }

        /// <summary>
        /// Why this gift can not be used right now - null when it can. One sentence for the prompt,
        /// one short red mark and one dot for the gift book, so every caller says the same.
        /// </summary>
        internal static string Why(RavenAbility a, Player p, out string mark, out int dot, out int kind)
        {
            // Defaults: no mark, waiting dot, plain kind; each block below overrides only what it
            // needs.
            mark = null;
            dot = DotWait;
            kind = WhyPlain;
            // A null gift is reported as usable; Use and the other callers reject null before
            // asking.
            if (a == null)
            {
                return null;
            }

            // No player in the world yet.
            if (p == null)
            {
                // Empty but non-null texts, so callers treat the gift as blocked while showing
                // nothing.
                mark = "";
                dot = DotNone;
                return "";
            }

            bool munin = a.Munin;
            // The raven's display name used in the sentences below.
            string nm = Plugin.RavenName(munin);

            // Another great gift or a pair gift holds this one off.
            string wings = GiftBlock(a);
            // A great gift, the flight or a pair gift holds this one off; the sentence comes from
            // GiftBlock.
            if (wings != null)
            {
                // The short mark picks the most specific cause in this order: in the air, flying,
                // a pair block, a great block, else the beast.
                mark = Red(OdinWings.InAir() ? Lang.T("не в польоті") : OdinWings.Flying() ? Lang.T("не з крилами Одіна") : PairGifts.Blocks(a) != null ? Lang.LowerFirst(PairGifts.Blocks(a)) : GreatBlock(a) != null ? Lang.LowerFirst(GreatBlock(a)) : Lang.T("не зі звіром"));
                return wings;
            }

            ItemDrop.ItemData worn = Trust.Worn(munin);
            // No such raven worn: nothing to show on the dot at all.
            if (worn == null)
            {
                dot = DotNone;
                mark = Red(Lang.T("не на тобі"));
                return Lang.F("{0} зараз не на тобі", nm);
            }
            // A raven still flying to the player after being put on cannot cast yet.
            if (!Shoulder.Arrived(p, munin))
            {
                mark = Red(Lang.T("летить до тебе"));
                return Lang.F("{0} ще летить до тебе", nm);
            }
            // A raven busy with one of his own gifts can not start another.
            if (!munin && Decoy.Mine())
            {
                // Hugin busy teasing an enemy blocks every Hugin gift until he returns.
                mark = Red(Lang.T("Хугін дражнить ворога"));
                return Lang.T("Хугін дражнить ворога — зараз повернеться");
            }

            if (munin && Tame.Mine())
            {
                // Munin busy taming blocks every Munin gift; the sentence tells how to call him
                // back.
                mark = Red(Lang.T("Мунін приборкує звіра"));
                return Lang.T("Мунін приборкує звіра.\nНатисни «Приборкання» ще раз — і він повернеться.");
            }

            // A raven mid-strike blocks its own gifts until it returns.
            if (Strike.Busy(p, munin))
            {
                mark = Red(Lang.T("в атаці · зараз повернеться"));
                return Lang.F("{0} в атаці — зараз повернеться", nm);
            }
            // While Hugin is scouting, both mark and sentence carry the time left until he is
            // back.
            if (!munin && Scouting())
            {
                mark = Red(Lang.F("на розвідці · повернеться за {0}", RavenAbilities.Span(ScoutLeft())));
                return Lang.F("Хугін на розвідці.\nПовернеться за {0}.", RavenAbilities.Span(ScoutLeft()));
            }

            // Hugin holding the dome cannot start another gift.
            if (!munin && Dome.Mine())
            {
                mark = Red(Lang.T("Хугін тримає купол"));
                return Lang.T("Хугін тримає над тобою купол.\nНатисни «Під крилом» ще раз — і він повернеться.");
            }
            // A raven away from the player shows no dot.
            if (Trust.Away(worn))
            {
                dot = DotNone;
                // Perched with no away time left shows only when he is back; an errand of kind
                // "post" shows only the away word; anything else shows the word and the time.
                mark = Red(Perches.On(worn) && Trust.AwayLeft(worn) <= 0f ? Trust.BackIn(worn)
                    : Trust.AwayWhy(worn) == "post" ? Trust.AwayWord(munin, worn) : Trust.AwayWord(munin, worn) + ", " + Trust.BackIn(worn));
                return Trust.AwayText(munin, worn);
            }
            // Passive gifts stop here, after the worn and away checks, so their cards still show
            // those reasons but never draw red for sleep, lock or mood.
            if (a.Passive)
            {
                // A passive card never draws red.
                return null;
            }

            // Thoughts are the one gift a sleeping or foreign raven still answers.
            bool thought = a.Id == "thought" || a.Id == "mthought";
            // A sleeping raven only answers a thought; every other gift waits for the rite.
            if (!Trust.Active(worn))
            {
                // Returning null here lets Use reach AsleepThought for a raven that is not active.
                if (thought)
                {
                    return null;
                }
                // Every other gift of a sleeping raven is blocked until the rite; the sentence
                // names what to bring via Trust.WakeText.
                dot = DotNone;
                mark = Red(munin ? Lang.T("Мунін спить і клав на тебе — спершу обряд") : Lang.T("Хугін спить — дар відкриється після обряду"));
                if (!munin)
                {
                    return Lang.F("Хугін спить і тебе не чує.\nПринеси {0} до каменів.", Trust.WakeText());
                }
                return Lang.F("Мунін спить і клав на тебе.\nНеси {0} до каменів.", Trust.WakeText());
            }
            // A raven bonded to someone else gives you no gifts.
            if (!thought && Trust.Hostile(worn))
            {
                // A raven bonded to someone else withholds every gift but thought.
                dot = DotNone;
                mark = Red(Lang.T("чужий ворон · не слухає"));
                return Lang.F("{0} не твій — його дари не для тебе", nm);
            }
            // A gift above the raven's trust level is locked; the mark comes from
            // RavenAbilities.LockedText.
            if (!RavenAbilities.Unlocked(a))
            {
                dot = DotNone;
                mark = RavenAbilities.LockedText(a);
                return Lang.F("{0}: відкриється на {1}-му рівні довіри", a.Name, RavenAbilities.UnlockLevel(a));
            }
            // A raven's quirk may refuse; kind is set so Use can add the sleepy scouting line.
            string moody = Quirks.Blocks(p, munin, a.Id);
            if (moody != null)
            {
                kind = WhyQuirk;
                mark = Red(moody);
                return moody + ".";
            }
            // A habit that wants to go home refuses; the mark carries how long is left via
            // Habits.HomeLeft.
            string home = Habits.Blocks(p, a);
            if (home != null)
            {
                kind = WhyHabit;
                mark = Red(Lang.F("хоче додому («Хатній») · ще {0}", RavenAbilities.Span(Habits.HomeLeft(p, munin))));
                return home;
            }
            string why;
            // Gift-specific refusals; gifts without a case have none.
            switch (a.Id)
            {
                case "hstrike": case "mstrike": why = Strike.Refused(p); break;
                case "dome": why = Dome.Refused(p); break;
                case "mberserk": why = Beast.Refused(p); break;
                case "hdecoy": why = Decoy.Refused(p); break;
                case "hflight": why = OdinWings.Refused(p); break;
                default: why = null; break;
            }
            // A gift's own refusal doubles as the mark, with its first letter lowered.
            if (why != null)
            {
                mark = Red(Lang.LowerFirst(why));
                return why;
            }
            // Null means no blocker; cooldown and power are not checked here, Ready and
            // Power.Spend check them when the gift runs.
            return null;
        }

        /// <summary>
        /// The note under the gift card: what is up, why it is blocked, or its cost and readiness.
        /// </summary>
        internal static string Status(RavenAbility a)
        {
            // Builds the card note in a fixed order: pair gifts, gifts that are up, unfinished
            // gifts, blockers, free and passive gifts, a sleeping raven, then cost and readiness.
            if (a.Pair)
            {
                // Pair gifts report their own status.
                return PairGifts.Status(a);
            }

            // A gift that is up reads as up.
            if (a.Id == "light" && RavenLight.On(Player.m_localPlayer))
            {
                // A gift that is up reads in gold with how to end it, ahead of any blocker.
                return Lang.T("<color=#FFD54F><b>світляк світить · натисни, щоб погасити</b></color>");
            }
            if (a.Id == "leap" && Leap.On(Player.m_localPlayer))
            {
                // A leap already stopping reads as ending on landing; otherwise as running.
                return Leap.Stopping(Player.m_localPlayer)
                    ? Lang.T("<color=#FFD54F><b>скінчиться, щойно приземлишся</b></color>")
                    : Lang.T("<color=#FFD54F><b>злет діє · натисни, щоб зупинити</b></color>");
            }
            if (a.Id == "mberserk" && Beast.On())
            {
                // The beast reads with its time left from Beast.Left.
                return Lang.F("<color=#FFD54F><b>звір лютує · ще {0} · натисни, щоб вгамувати · потім втома</b></color>", RavenAbilities.Span(Beast.Left()));
            }
            if (a.Id == "hflight" && OdinWings.Flying())
            {
                // Flight has three readings: sinking, standing on the ground with time left, or
                // flying with time left.
                return "<color=#FFD54F><b>" + (OdinWings.Sinking() ? Lang.T("опускаєшся") : OdinWings.OnGround() ? Lang.F("на землі · пробіл — злетіти · ще {0} · натисни, щоб завершити", RavenAbilities.Span(OdinWings.Left())) : Lang.F("летиш · ще {0} · натисни, щоб сісти", RavenAbilities.Span(OdinWings.Left()))) + "</b></color>";
            }

            if (a.Munin && a.Id == "mtame" && Tame.Mine())
            {
                // Taming reads with time left and how to call Munin back.
                return Lang.F("<color=#FFD54F><b>приборкує звіра · ще {0} · натисни, щоб повернути</b></color>", RavenAbilities.Span(Tame.Left()));
            }

            if (!a.Munin && a.Id == "hdecoy" && Decoy.Mine())
            {
                // Teasing reads with time left and how to call Hugin back.
                return Lang.F("<color=#FFD54F><b>дражнить ворога · ще {0} · натисни, щоб повернути</b></color>", RavenAbilities.Span(Decoy.Left()));
            }

            if (!a.Munin && a.Id == "dome" && Dome.Mine())
            {
                // A standing dome reads with how to bring Hugin back.
                return Lang.T("<color=#FFD54F><b>купол стоїть · натисни, щоб повернути Хугіна</b></color>");
            }

            if (a.Id == "ward" && Ward.Mine())
            {
                // The hits-left clause appears only when the ward can hold more than one; counts
                // 4, 3 and 2 have their own words and any other count takes the last word.
                return Lang.F("<color=#FFD54F><b>заслона стоїть · ще {0}{1}</b></color>", RavenAbilities.Span(Ward.Left()), Ward.MaxCharges() > 1 ? Lang.F(", витримає ще {0}", Ward.Charges() == 4 ? Lang.T("чотири удари") : Ward.Charges() == 3 ? Lang.T("три удари") : Ward.Charges() == 2 ? Lang.T("два удари") : Lang.T("один удар")) : "");
            }

            // A gift not yet finished shows a grey note and nothing else.
            if (RavenAbilities.Stub(a))
            {
                return Lang.T("<color=#9a9a9a>ще в роботі</color>");
            }

            // Read before the blocker check, which may end the method first.
            ItemDrop.ItemData worn = Trust.Worn(a.Munin);
            string why;
            int blockDot;
            // A blocker shows its short red mark, as cached for this frame by WhyNow.
            if (WhyNow(a, out why, out blockDot) != null)
            {
                return why;
            }

            // Free gifts show no cost, only readiness, or the lock text.
            if (RavenAbilities.Free(a))
            {
                return RavenAbilities.Unlocked(a) ? Lang.F("без сили · {0}", RavenAbilities.PassiveReady(a)) : RavenAbilities.LockedText(a);
            }
            if (a.Passive)
            {
                // Passive gifts show the rounded cost, the satiety note, current power and
                // readiness, or the lock text.
                return RavenAbilities.Unlocked(a)
                    ? Lang.F("−{0} сили{1} (є {2}) · {3}", Mathf.RoundToInt(a.Cost()), Satiety.CostNote(a.Munin), Power.Current(a.Munin), RavenAbilities.PassiveReady(a))
                    : RavenAbilities.LockedText(a);
            }
            // A raven that is not active is judged on the cooldown of its sleepy line, not the
            // gift's.
            if (worn != null && !Trust.Active(worn))
            {
                // A sleeping raven still speaks on demand, on its own cooldown.
                return Lang.F("без сили, ворон ще чужий · {0}", RavenAbilities.ReadyMark(Left(AsleepId(a.Munin)), Lang.T("готовий")));
            }

            // Seconds left; zero or negative means cooled down.
            float left = Left(a.Id);
            string cost = Lang.F("−{0} сили{1} (є {2}) · ", Mathf.RoundToInt(a.Cost()), Satiety.CostNote(a.Munin), Power.Current(a.Munin));
            // The shortage warning shows only once the cooldown is over. Example: cost 12.4 rounds
            // to 12, so power 11 turns red and power 12 reads ready.
            if (left <= 0f && Power.Current(a.Munin) < Mathf.RoundToInt(a.Cost()))
            {
                // Munin's warning and Hugin's warning differ in the remedy they suggest.
                return cost + "<color=#FF5A5A><b>" + (a.Munin ? Lang.T("бракує сили — йди когось убий") : Lang.T("бракує сили — дай Хугіну перепочити")) + "</b></color>";
            }
            // Cost prefix plus the remaining time or the ready word.
            return cost + RavenAbilities.ReadyMark(left, Lang.T("готовий"));
        }

        /// <summary>True when pressing the gift right now would end something that is up.</summary>
        internal static bool Ends(RavenAbility a)
        {
            // True only when a press would switch something off. Use, Dot and UsableNow all ask it
            // first, so a gift that is up always counts as pressable.
            Player me = Player.m_localPlayer;
            if (a == null || a.Passive || me == null)
            {
                return false;
            }
            if (a.Pair)
            {
                // Pair gifts answer for themselves.
                return PairGifts.Ends(a);
            }
            switch (a.Id)
            {
                case "light": return RavenLight.On(me);
                // A flight already sinking can not be ended again, so it does not count.
                case "hflight": return OdinWings.Flying() && !OdinWings.Sinking();
                case "mberserk": return Beast.On();
                case "hdecoy": return Decoy.Mine();
                case "mtame": return Tame.Mine();
                case "dome": return Dome.Mine();
                // A leap already stopping does not count either.
                case "leap": return Leap.On(me) && !Leap.Stopping(me);
                default: return false;
            }
        }

        /// <summary>True when pressing it right now would do something rather than simply refuse.</summary>
        internal static bool UsableNow(RavenAbility a)
        {
            // Ends decides first, so a gift that is up is usable even while other checks would
            // block it.
            if (a == null || a.Passive)
            {
                return false;
            }
            if (Ends(a))
            {
                return true;
            }

            if (a.Pair)
            {
                // Pair gifts decide their own usability.
                return PairGifts.Usable(a);
            }
            // Flying here means sinking, since Ends handled flying that is not sinking, and a
            // sinking flight can not be pressed.
            if (a.Id == "hflight" && OdinWings.Flying())
            {
                return false;
            }
            // Unfinished gifts are never usable.
            if (RavenAbilities.Stub(a))
            {
                return false;
            }
            string why;
            int kind;
            // The second out receives the dot, but only whether a reason exists matters here.
            if (WhyNow(a, out why, out kind) != null)
            {
                return false;
            }
            // Asleep, only the sleepy line's own cooldown counts.
            if (!Trust.Active(Trust.Worn(a.Munin)))
            {
                // A raven that is not active can only give its sleepy line, so only that line's
                // cooldown counts.
                return Left(AsleepId(a.Munin)) <= 0f;
            }
            // Cooled down and power at or above the rounded cost. Example: power 20 and cost 19.6
            // rounds to 20, so the gift is usable.
            return Left(a.Id) <= 0f && !(Power.Current(a.Munin) < Mathf.RoundToInt(a.Cost()));
        }

        /// <summary>
        /// Whether the raven is off the shoulder right now, and why.
        /// </summary>
        internal static bool OffShoulder(Player p, bool munin, out string why)
        {
            // The first matching cause wins, in this order: striking, an order, scouting, holding
            // the dome, an outing, then a world visit.
            why = null;
            if (p != null && Strike.Busy(p, munin))
            {
                why = Lang.T("в атаці");
            }
            else if (Orders.Busy(p, munin))
            {
                // The order check gets the player even when it is null.
                why = Orders.BusyText(p, munin);
            }
            else if (!munin && Scouting())
            {
                why = Lang.F("на розвідці, ще {0}", RavenAbilities.Span(ScoutLeft()));
            }
            else if (!munin && Dome.Mine())
            {
                why = Lang.T("тримає купол");
            }
            else if (p != null && Outing.Of(p, munin) != 0)
            {
                // Outing.Of returns zero when the raven is not out.
                why = OutingWhy(Outing.Of(p, munin));
            }
            else if (WorldVisit.Active(munin))
            {
                why = Lang.T("сидить неподалік");
            }
            return why != null;
        }


        /// <summary>
        /// Three outing codes get their own phrase; any other code falls back to the general
        /// flying-around phrase.
        /// </summary>
        private static string OutingWhy(int mode)
        {
            if (mode == 7)
            {
                return Lang.T("на полюванні");
            }
            if (mode == 8)
            {
                return Lang.T("ловить рибу");
            }
            if (mode == 6)
            {
                return Lang.T("оглядає місцину");
            }
            return Lang.T("літає довкола");
        }

        /// <summary>The dot on the gift card.</summary>
        internal static int Dot(RavenAbility a)
        {
            // Passive and unfinished gifts show no dot at all.
            if (a == null || a.Passive || RavenAbilities.Stub(a))
            {
                return DotNone;
            }
            // A gift that is up counts as ready.
            if (Ends(a)) // a gift that is up counts as ready
            {
                return DotReady;
            }
            if (a.Pair)
            {
                // Pair gifts choose their own dot.
                return PairGifts.Dot(a);
            }
            if (a.Id == "hflight" && OdinWings.Flying())
            {
                // A sinking flight shows waiting.
                return DotWait;
            }
            string why;
            int blockDot;
            if (WhyNow(a, out why, out blockDot) != null)
            {
                // A blocker's own dot: none for missing, away, sleeping, foreign or locked ravens,
                // and waiting otherwise.
                return blockDot;
            }
            if (!Trust.Active(Trust.Worn(a.Munin)))
            {
                // Reaching this point while not active means a thought of a sleeping raven, which
                // shows no dot.
                return DotNone;
            }
            if (Left(a.Id) > 0f)
            {
                return DotWait;
            }
            // Cooled down: ready if power covers the rounded cost, weak if it does not.
            return Power.Current(a.Munin) >= Mathf.RoundToInt(a.Cost()) ? DotReady : DotWeak;
        }

        /// <summary>
        /// Clears every cooldown: the in-memory deadlines and the ones kept on the character, then
        /// other systems' cooldowns and the feeding and away timers. Reset, by contrast, keeps the
        /// ones on the character.
        /// </summary>
        internal static void ResetCooldowns()
        {
            ReadyAt.Clear();
            ForgetKeptCooldowns();
            LastChance.ResetCooldown();
            BloodFury.ResetCooldown();
            WeakPassive.ResetCooldown();
            // Feeding and away timers start over too.
            Trust.ResetFeeding();
            Trust.ResetAway();
            RavenSeat.Reset(Player.m_localPlayer);
        }

        /// <summary>
        /// Lists every non-passive gift with its time left or the ready word; calling Left here
        /// also fills ReadyAt for gifts not read before.
        /// </summary>
        internal static string CooldownReport()
        {
            List<string> parts = new List<string>();
            foreach (RavenAbility a in RavenAbilities.All)
            {
                if (a.Passive)
                {
                    continue;
                }
                float left = Left(a.Id);
                parts.Add(a.Name + " " + (left <= 0f ? Lang.T("готова") : RavenAbilities.Span(left)));
            }
            return Lang.F("Перезарядки: {0}. Останній шанс: {1}. Кривава лють: {2}",
                string.Join(", ", parts.ToArray()), LastChance.Status(), BloodFury.Status());
        }

        /// <summary>
        /// Public access to Left for code outside this class.
        /// </summary>
        internal static float LeftOf(string id)
        {
            return Left(id);
        }

        /// <summary>
        /// Seconds until the gift is ready; negative once it is. On first read a deadline is built
        /// from the kept cooldown. Example: kept 120 s read at Time.time 50 gives readyAt 170, so
        /// the call returns 120.
        /// </summary>
        private static float Left(string id)
        {
            float readyAt;
            if (!ReadyAt.TryGetValue(id, out readyAt))
            {
                Player me = Player.m_localPlayer;
                // Without a local player nothing can be read, so the gift counts as ready at once.
                float kept = me != null ? WorldTime.Left(me.m_customData, CooldownKey + id) : 0f;
                readyAt = Time.time + Mathf.Max(0f, kept);
                // Cached from now on; later changes to the kept value are only seen after ReadyAt
                // is cleared.
                ReadyAt[id] = readyAt;
            }
            return readyAt - Time.time;
        }

        internal static float CooldownSeconds(string id)
        {
            // Rounded to whole seconds after every multiplier. Example: base 300 with the three
            // multipliers at 0.8, 1 and 1 gives 240.
            return Mathf.Round(CooldownBase(id) * GiftUp.CooldownMul(id) * RuneStars.CooldownMulOf(id) * Habits.CooldownMul(id));
        }

        /// <summary>
        /// Base cooldown per gift id before the multipliers in CooldownSeconds; any id without a
        /// case gets 5 seconds.
        /// </summary>
        private static float CooldownBase(string id)
        {
            switch (id)
            {
                // Both thought cooldowns are at least one second before Trust.Sooner.
                case "thought": return Trust.Sooner(false, Mathf.Max(1f, ThoughtCooldown));
                case "mthought": return Trust.Sooner(true, Mathf.Max(1f, MuninThoughtCooldown));
                case "scout": return Trust.Sooner(false, ScoutCooldown);
                case "light": return Trust.Sooner(false, LightCooldown);
                case "leap": return Trust.RoundTime(Trust.LerpGift("leap", LeapCooldown, LeapCooldownTop));
                case "shadow": return Trust.RoundTime(Trust.LerpGift("shadow", ShadowCooldown, ShadowCooldownTop));
                case "dome": return Trust.RoundTime(Trust.LerpGift("dome", DomeCooldown, DomeCooldownTop) * GearFx.GuardCooldownMul(false));
                // Strike cooldowns also scale with Norov and the strike gear of the worn raven.
                case "hstrike": return Trust.Sooner(false, Strike.HuginCooldown * Norov.CooldownMul(Trust.Worn(false)) * GearFx.StrikeCooldownMul(Trust.Worn(false)));
                case "mstrike": return Trust.Sooner(true, Strike.MuninCooldown * Norov.CooldownMul(Trust.Worn(true)) * GearFx.StrikeCooldownMul(Trust.Worn(true)));
                case "scream": return Trust.RoundTime(Trust.LerpGift("scream", ScreamCooldown, ScreamCooldownTop));
                case "fury": return Trust.RoundTime(Trust.LerpGift("fury", FuryCooldown, FuryCooldownTop));
                case "wings": return Trust.RoundTime(Trust.LerpGift("wings", WingsCooldown, WingsCooldownTop));
                case "heal": return Trust.RoundTime(Trust.LerpGift("heal", HealCooldown, HealCooldownTop) * GearFx.GuardCooldownMul(true));
                case "hflight": return Trust.RoundTime(FlightCooldown);
                // Decoy blends from its own unlock level, not from the ordinary gift blend.
                case "hdecoy": return Trust.RoundTime(Trust.LerpFrom(false, RavenAbilities.UnlockLevel(RavenAbilities.Find("hdecoy")), Decoy.Cooldown, Decoy.CooldownTop));
                case "mberserk": return Trust.RoundTime(BeastCooldown);
                // Taming is configured in minutes, so both ends are multiplied by 60.
                case "mtame": return Trust.RoundTime(Trust.LerpGift("mtame", Tame.CooldownMinutes * 60f, Tame.CooldownMinutesTop * 60f));
                case "ward": return Trust.RoundTime(Trust.LerpGift("ward", WardCooldown, WardCooldownTop) * GearFx.GuardCooldownMul(true));
                // Pair gifts use their own fixed cooldowns, rounded through Trust.RoundTime.
                case "pwhirl": return Trust.RoundTime(Whirl.Cooldown);
                case "pload": return Trust.RoundTime(Load.Cooldown);
                case "pclear": return Trust.RoundTime(ClearSky.Cooldown);
            }
            return 5f;
        }

        /// <summary>
        /// Adds time on top of what is left, keeping both stores in step. Example: 30 s left plus
        /// 10 gives 40; a gift already cooled down gets just the 10.
        /// </summary>
        internal static void Delay(string id, float seconds)
        {
            // Both parts are clamped at zero, so a negative delay can not shorten the cooldown.
            float kept = Mathf.Max(0f, Left(id)) + Mathf.Max(0f, seconds);
            ReadyAt[id] = Time.time + kept;
            Player me = Player.m_localPlayer;
            if (me != null)
            {
                WorldTime.Set(me.m_customData, CooldownKey + id, kept);
            }
        }

        // Takes a share of the full cooldown off what is left of it.
        internal static void LetOff(string id, float share)
        {
            // Subtracts a share of the full cooldown from what is left. Example: full 600, share
            // 0.25 takes 150 off, so 200 left becomes 50 and 100 left becomes 0; the share is
            // clamped to 0..1 and the full length is at least 1 second.
            float kept = Left(id) - Mathf.Max(1f, CooldownSeconds(id)) * Mathf.Clamp01(share);
            ReadyAt[id] = Time.time + Mathf.Max(0f, kept);
            Player me = Player.m_localPlayer;
            if (me != null)
            {
                WorldTime.Set(me.m_customData, CooldownKey + id, Mathf.Max(0f, kept));
            }
        }

        // A gift that finishes by itself starts its cooldown itself.
        internal static void StartCooldown(string id)
        {
            // Public wrapper for gifts that finish on their own and start their cooldown from
            // outside this class.
            Cooldown(id);
        }

        private static void Cooldown(string id)
        {
            // Starts the full cooldown, at least one second, in memory and on the character, so
            // both agree after a reload.
            float seconds = Mathf.Max(1f, CooldownSeconds(id));
            ReadyAt[id] = Time.time + seconds;
            Player me = Player.m_localPlayer;
            if (me != null)
            {
                WorldTime.Set(me.m_customData, CooldownKey + id, seconds);
            }
        }

        internal static void Register()
        {
            // Needs ZRoutedRpc.instance to exist; this registers the shoulder line RPC and then
            // every subsystem's own RPCs.
            ZRoutedRpc.instance.Register<ZPackage>(RpcSay, OnSay);
            RavenTalk.Register();
            Victim.Register();
            Breeds.Register();
            Bonds.Register();
            NearCast.Register();
            Pack.Register();
            JointPlay.Register();
            CrossTalk.Register();
            PassTalk.Register();
            Fury.Register();
            LeapFx.Register();
            RitualFx.Register();
            ScreamFx.Register();
            LastChance.Register();
            BloodFury.Register();
            WingsFx.Register();
            Shadow.Register();
            ShoulderLife.Register();
            GearDress.Register();
            Fear.Register();
            Daze.Register();
            WorldVisit.Register();
            GraveRavens.Register();
            ChaseGame.Register();
            Share.Register();
            People.Register();
            Gathering.Register();
            Decoy.Register();
            Champions.Register();
            BindRun.Register();
            BindFx.Register();
            Facets.Register();
            Twists.Register();
            ErrandNet.Register();
            Post.Register();
            RavenAura.Register();
            Dome.Register();
            Ward.Register();
            OdinWings.Register();
            Beast.Register();
            BodyClips.Register();
            Strike.Register();
            Marks.Register();
            SiegeNet.Register();
            ShipPlay.Register();
            BloodRevenge.Register();
            Tame.Register();
            OmenFate.Register();
            KillCredit.Register();
            NpcHeart.Register();
        }

        /// <summary>
        /// Logs a failing Update step without flooding the log; the time is keyed by step name, so
        /// two calls sharing one try, such as LocPanel and LocPreview, share one name.
        /// </summary>
        private static void Fault(string step, Exception exception)
        {
            // A step that keeps failing is logged at most once every five minutes.
            float told;
            // Example: a failure at time 100 is logged, failures at 200 and 399 are skipped, and
            // one at 400 is logged again.
            if (Faulted.TryGetValue(step, out told) && Time.time - told < 300f)
            {
                return;
            }

            Faulted[step] = Time.time;
            if (Plugin.Instance != null)
            {
                Plugin.Instance.LogError("Raven update step " + step + " failed (the rest goes on): " + exception);
            }
        }

        /// <summary>
        /// Runs each subsystem step in its own try/catch so one failure skips only that step. The
        /// first block runs every frame, the next needs a local player, and the rest runs at most
        /// every half second.
        /// </summary>
        internal static void Update(Plugin plugin)
        {
            // Perf.Now is read only while Perf is on; each Perf.Step records the time spent since
            // its matching stamp.
            long t = Perf.On ? Perf.Now : 0L;
            try { RavenItem.TickIcons(); } catch (System.Exception exception) { Fault("RavenItem.TickIcons", exception); }
            if (Perf.On) Perf.Step("RavenItem.TickIcons", t);
            long t2 = Perf.On ? Perf.Now : 0L;
            try { Shoulder.Tick(); } catch (System.Exception exception) { Fault("Shoulder.Tick", exception); }
            if (Perf.On) Perf.Step("Shoulder.Tick", t2);
            long t3 = Perf.On ? Perf.Now : 0L;
            try { Slow.Frame(); } catch (System.Exception exception) { Fault("Slow.Frame", exception); }
            if (Perf.On) Perf.Step("Slow.Frame", t3);
            long t4 = Perf.On ? Perf.Now : 0L;
            try { RavenLight.Tick(); } catch (System.Exception exception) { Fault("RavenLight.Tick", exception); }
            if (Perf.On) Perf.Step("RavenLight.Tick", t4);
            long t5 = Perf.On ? Perf.Now : 0L;
            try { WingsFx.Tick(); } catch (System.Exception exception) { Fault("WingsFx.Tick", exception); }
            if (Perf.On) Perf.Step("WingsFx.Tick", t5);
            long t6 = Perf.On ? Perf.Now : 0L;
            try { RavenBook.Update(); } catch (System.Exception exception) { Fault("RavenBook.Update", exception); }
            if (Perf.On) Perf.Step("RavenBook.Update", t6);
            long t7 = Perf.On ? Perf.Now : 0L;
            try { Facets.Frame(); } catch (System.Exception exception) { Fault("Facets.Frame", exception); }
            if (Perf.On) Perf.Step("Facets.Frame", t7);
            long t8 = Perf.On ? Perf.Now : 0L;
            try { Twists.Frame(); } catch (System.Exception exception) { Fault("Twists.Frame", exception); }
            if (Perf.On) Perf.Step("Twists.Frame", t8);
            long t9 = Perf.On ? Perf.Now : 0L;
            try { RavenKeys.Update(); } catch (System.Exception exception) { Fault("RavenKeys.Update", exception); }
            if (Perf.On) Perf.Step("RavenKeys.Update", t9);
            long t10 = Perf.On ? Perf.Now : 0L;
            try { DropLook.Tick(); } catch (System.Exception exception) { Fault("DropLook.Tick", exception); }
            if (Perf.On) Perf.Step("DropLook.Tick", t10);
            long t11 = Perf.On ? Perf.Now : 0L;
            try { Shadow.TickOthers(); } catch (System.Exception exception) { Fault("Shadow.TickOthers", exception); }
            if (Perf.On) Perf.Step("Shadow.TickOthers", t11);
            long t12 = Perf.On ? Perf.Now : 0L;
            try { Dome.Tick(); } catch (System.Exception exception) { Fault("Dome.Tick", exception); }
            if (Perf.On) Perf.Step("Dome.Tick", t12);
            long t13 = Perf.On ? Perf.Now : 0L;
            try { Ward.Tick(); } catch (System.Exception exception) { Fault("Ward.Tick", exception); }
            if (Perf.On) Perf.Step("Ward.Tick", t13);
            long t14 = Perf.On ? Perf.Now : 0L;
            try { OdinWings.Tick(); } catch (System.Exception exception) { Fault("OdinWings.Tick", exception); }
            if (Perf.On) Perf.Step("OdinWings.Tick", t14);
            long t15 = Perf.On ? Perf.Now : 0L;
            try { Decoy.Tick(); } catch (System.Exception exception) { Fault("Decoy.Tick", exception); }
            if (Perf.On) Perf.Step("Decoy.Tick", t15);
            long t16 = Perf.On ? Perf.Now : 0L;
            try { Beast.Tick(); } catch (System.Exception exception) { Fault("Beast.Tick", exception); }
            if (Perf.On) Perf.Step("Beast.Tick", t16);
            long t17 = Perf.On ? Perf.Now : 0L;
            try { PairGifts.Tick(); } catch (System.Exception exception) { Fault("PairGifts.Tick", exception); }
            if (Perf.On) Perf.Step("PairGifts.Tick", t17);
            long t18 = Perf.On ? Perf.Now : 0L;
            try { BodyClips.Tick(); } catch (System.Exception exception) { Fault("BodyClips.Tick", exception); }
            if (Perf.On) Perf.Step("BodyClips.Tick", t18);
            long t19 = Perf.On ? Perf.Now : 0L;
            try { Marks.Tick(); } catch (System.Exception exception) { Fault("Marks.Tick", exception); }
            if (Perf.On) Perf.Step("Marks.Tick", t19);
            long t20 = Perf.On ? Perf.Now : 0L;
            try { Studio.Tick(); } catch (System.Exception exception) { Fault("Studio.Tick", exception); }
            if (Perf.On) Perf.Step("Studio.Tick", t20);
            long t21 = Perf.On ? Perf.Now : 0L;
            try { StoryPanel.Tick(); } catch (System.Exception exception) { Fault("StoryPanel.Tick", exception); }
            if (Perf.On) Perf.Step("StoryPanel.Tick", t21);
            long t22 = Perf.On ? Perf.Now : 0L;
            try { StoryQuests.Tick(); } catch (System.Exception exception) { Fault("StoryQuests.Tick", exception); }
            if (Perf.On) Perf.Step("StoryQuests.Tick", t22);
            long t23 = Perf.On ? Perf.Now : 0L;
            // Both ticks share one try, so a throw in LocPanel skips LocPreview for that frame.
            try { LocPanel.Tick(); LocPreview.Tick(); } catch (System.Exception exception) { Fault("LocPanel.Tick", exception); }
            if (Perf.On) Perf.Step("LocPanel.Tick", t23);
            long t24 = Perf.On ? Perf.Now : 0L;
            try { Pet.Tick(); } catch (System.Exception exception) { Fault("Pet.Tick", exception); }
            if (Perf.On) Perf.Step("Pet.Tick", t24);
            long t25 = Perf.On ? Perf.Now : 0L;
            // Gestures and Fireside share one try the same way.
            try { Gestures.Tick(); Fireside.Tick(); } catch (System.Exception exception) { Fault("Gestures.Tick", exception); }
            if (Perf.On) Perf.Step("Gestures.Tick", t25);
            long t26 = Perf.On ? Perf.Now : 0L;
            try { ArmPerch.Tick(); } catch (System.Exception exception) { Fault("ArmPerch.Tick", exception); }
            if (Perf.On) Perf.Step("ArmPerch.Tick", t26);

            long t27 = Perf.On ? Perf.Now : 0L;
            try { Mead.Tick(); } catch (System.Exception exception) { Fault("Mead.Tick", exception); }
            if (Perf.On) Perf.Step("Mead.Tick", t27);
            long t28 = Perf.On ? Perf.Now : 0L;
            try { Mastery.Tick(Player.m_localPlayer); } catch (System.Exception exception) { Fault("Mastery.Tick", exception); }
            if (Perf.On) Perf.Step("Mastery.Tick", t28);

            long t29 = Perf.On ? Perf.Now : 0L;
            // The scout is ticked only while one is running.
            try { if (_scoutUntil > 0f) { TickScout(); } } catch (System.Exception exception) { Fault("TickScout", exception); }
            if (Perf.On) Perf.Step("TickScout", t29);
            long t30 = Perf.On ? Perf.Now : 0L;
            // Ore, dungeon and chest pins are dropped once their time is up.
            try { if (_orePinsUntil > 0f && Time.time >= _orePinsUntil) { ClearOre(); } } catch (System.Exception exception) { Fault("ClearOre", exception); }
            if (Perf.On) Perf.Step("ClearOre", t30);

            // Everything below needs a local player.
            Player me = Player.m_localPlayer;
            if (me == null)
            {
                return;
            }
            long t31 = Perf.On ? Perf.Now : 0L;
            try { ShipPlay.Frame(); } catch (System.Exception exception) { Fault("ShipPlay.Frame", exception); }
            if (Perf.On) Perf.Step("ShipPlay.Frame", t31);
            long t32 = Perf.On ? Perf.Now : 0L;
            try { Leap.Tick(me); } catch (System.Exception exception) { Fault("Leap.Tick", exception); }
            if (Perf.On) Perf.Step("Leap.Tick", t32);
            long t33 = Perf.On ? Perf.Now : 0L;
            try { Shadow.Tick(me); } catch (System.Exception exception) { Fault("Shadow.Tick", exception); }
            if (Perf.On) Perf.Step("Shadow.Tick", t33);
            long t34 = Perf.On ? Perf.Now : 0L;
            try { WeakPassive.Tick(me); } catch (System.Exception exception) { Fault("WeakPassive.Tick", exception); }
            if (Perf.On) Perf.Step("WeakPassive.Tick", t34);

            ItemDrop.ItemData huginItem;
            ItemDrop.ItemData muninItem;
            // Worn ravens are read every frame, but only the half-second section below uses them.
            RavenItem.Worn(me, out huginItem, out muninItem);
            // The rest runs at most twice a second unless something zeroes _nextSync.
            if (Time.time < _nextSync)
            {
                return;
            }

            // The next sync is booked before the steps run, so a failing step still waits half a
            // second.
            _nextSync = Time.time + 0.5f;
            long t35 = Perf.On ? Perf.Now : 0L;
            try { RavenItem.KeepSingle(me); } catch (System.Exception exception) { Fault("RavenItem.KeepSingle", exception); }
            if (Perf.On) Perf.Step("RavenItem.KeepSingle", t35);
            long t36 = Perf.On ? Perf.Now : 0L;
            try { Perks.Sync(me); } catch (System.Exception exception) { Fault("Perks.Sync", exception); }
            if (Perf.On) Perf.Step("Perks.Sync", t36);
            long t37 = Perf.On ? Perf.Now : 0L;
            try { PerkFx.Tick(me); } catch (System.Exception exception) { Fault("PerkFx.Tick", exception); }
            if (Perf.On) Perf.Step("PerkFx.Tick", t37);
            long t38 = Perf.On ? Perf.Now : 0L;
            try { Power.Tick(me); } catch (System.Exception exception) { Fault("Power.Tick", exception); }
            if (Perf.On) Perf.Step("Power.Tick", t38);
            long t39 = Perf.On ? Perf.Now : 0L;
            try { Perks.ShoulderName(me); } catch (System.Exception exception) { Fault("Perks.ShoulderName", exception); }
            if (Perf.On) Perf.Step("Perks.ShoulderName", t39);
            long t40 = Perf.On ? Perf.Now : 0L;
            try { Strike.Watch(me); } catch (System.Exception exception) { Fault("Strike.Watch", exception); }
            if (Perf.On) Perf.Step("Strike.Watch", t40);
            long t41 = Perf.On ? Perf.Now : 0L;
            try { ShipPlay.Tick(me); } catch (System.Exception exception) { Fault("ShipPlay.Tick", exception); }
            if (Perf.On) Perf.Step("ShipPlay.Tick", t41);
            // Before Publish: a gift whose raven is gone ends first.
            long t42 = Perf.On ? Perf.Now : 0L;
            // Ending a gift whose raven has left must come before the publish steps, so other
            // players are never shown a gift still up without its raven.
            try { EndOrphaned(me, huginItem, muninItem); } catch (System.Exception exception) { Fault("EndOrphaned", exception); }
            if (Perf.On) Perf.Step("EndOrphaned", t42);
            long t43 = Perf.On ? Perf.Now : 0L;
            try { Perches.Tick(me); } catch (System.Exception exception) { Fault("Perches.Tick", exception); }
            if (Perf.On) Perf.Step("Perches.Tick", t43);
            // Each raven counts as present when worn and not away, and its shown level is zero
            // when missing; this step records no Perf time.
            try { Shoulder.Publish(me, huginItem != null && !Trust.Away(huginItem), muninItem != null && !Trust.Away(muninItem), huginItem != null ? Trust.ShownLevel(false, huginItem) : 0, muninItem != null ? Trust.ShownLevel(true, muninItem) : 0); } catch (System.Exception exception) { Fault("Shoulder.Publish", exception); }
            long t44 = Perf.On ? Perf.Now : 0L;
            try { RavenLight.Publish(me); } catch (System.Exception exception) { Fault("RavenLight.Publish", exception); }
            if (Perf.On) Perf.Step("RavenLight.Publish", t44);
            long t45 = Perf.On ? Perf.Now : 0L;
            try { WingsFx.Publish(me); } catch (System.Exception exception) { Fault("WingsFx.Publish", exception); }
            if (Perf.On) Perf.Step("WingsFx.Publish", t45);
            long t46 = Perf.On ? Perf.Now : 0L;
            try { Shadow.Publish(me); } catch (System.Exception exception) { Fault("Shadow.Publish", exception); }
            if (Perf.On) Perf.Step("Shadow.Publish", t46);
            long t47 = Perf.On ? Perf.Now : 0L;
            try { Fury.Publish(me); } catch (System.Exception exception) { Fault("Fury.Publish", exception); }
            if (Perf.On) Perf.Step("Fury.Publish", t47);
            long t48 = Perf.On ? Perf.Now : 0L;
            try { Outfits.Publish(me, huginItem, muninItem); } catch (System.Exception exception) { Fault("Outfits.Publish", exception); }
            if (Perf.On) Perf.Step("Outfits.Publish", t48);
            long t49 = Perf.On ? Perf.Now : 0L;
            try { RavenWear.Publish(me, huginItem, muninItem); } catch (System.Exception exception) { Fault("RavenWear.Publish", exception); }
            if (Perf.On) Perf.Step("RavenWear.Publish", t49);
            long t50 = Perf.On ? Perf.Now : 0L;
            try { Norov.Publish(me, huginItem, muninItem); } catch (System.Exception exception) { Fault("Norov.Publish", exception); }
            if (Perf.On) Perf.Step("Norov.Publish", t50);
            long t51 = Perf.On ? Perf.Now : 0L;
            try { Voice.Publish(me, huginItem, muninItem); } catch (System.Exception exception) { Fault("Voice.Publish", exception); }
            if (Perf.On) Perf.Step("Voice.Publish", t51);
            long t52 = Perf.On ? Perf.Now : 0L;
            try { Gossip.Publish(me, huginItem, muninItem); } catch (System.Exception exception) { Fault("Gossip.Publish", exception); }
            if (Perf.On) Perf.Step("Gossip.Publish", t52);
            long t53 = Perf.On ? Perf.Now : 0L;
            try { RavenSeat.Tick(me); } catch (System.Exception exception) { Fault("RavenSeat.Tick", exception); }
            if (Perf.On) Perf.Step("RavenSeat.Tick", t53);
            long t54 = Perf.On ? Perf.Now : 0L;
            try { Loyal.Tick(me); } catch (System.Exception exception) { Fault("Loyal.Tick", exception); }
            if (Perf.On) Perf.Step("Loyal.Tick", t54);
            long t55 = Perf.On ? Perf.Now : 0L;
            try { Tame.Tick(me); } catch (System.Exception exception) { Fault("Tame.Tick", exception); }
            if (Perf.On) Perf.Step("Tame.Tick", t55);
            long t56 = Perf.On ? Perf.Now : 0L;
            try { BloodRevenge.Tick(me); } catch (System.Exception exception) { Fault("BloodRevenge.Tick", exception); }
            if (Perf.On) Perf.Step("BloodRevenge.Tick", t56);
            long t57 = Perf.On ? Perf.Now : 0L;
            // Both omen ticks share one try.
            try { Omen.Tick(me); Omen.TickLate(me); } catch (System.Exception exception) { Fault("Omen.Tick", exception); }
            if (Perf.On) Perf.Step("Omen.Tick", t57);
            long t58 = Perf.On ? Perf.Now : 0L;
            try { RavenTalk.Tick(me); } catch (System.Exception exception) { Fault("RavenTalk.Tick", exception); }
            if (Perf.On) Perf.Step("RavenTalk.Tick", t58);
            long t59 = Perf.On ? Perf.Now : 0L;
            try { EmoteTalk.Tick(me); } catch (System.Exception exception) { Fault("EmoteTalk.Tick", exception); }
            if (Perf.On) Perf.Step("EmoteTalk.Tick", t59);
            long t60 = Perf.On ? Perf.Now : 0L;
            try { Victim.Tick(me); } catch (System.Exception exception) { Fault("Victim.Tick", exception); }
            if (Perf.On) Perf.Step("Victim.Tick", t60);
            long t61 = Perf.On ? Perf.Now : 0L;
            try { Breeds.Tick(me); } catch (System.Exception exception) { Fault("Breeds.Tick", exception); }
            if (Perf.On) Perf.Step("Breeds.Tick", t61);
            long t62 = Perf.On ? Perf.Now : 0L;
            try { BreedTraits.Tick(me); } catch (System.Exception exception) { Fault("BreedTraits.Tick", exception); }
            if (Perf.On) Perf.Step("BreedTraits.Tick", t62);
            long t63 = Perf.On ? Perf.Now : 0L;
            try { FightJudge.Tick(me); } catch (System.Exception exception) { Fault("FightJudge.Tick", exception); }
            if (Perf.On) Perf.Step("FightJudge.Tick", t63);
            long t64 = Perf.On ? Perf.Now : 0L;
            try { NewGear.Tick(me); } catch (System.Exception exception) { Fault("NewGear.Tick", exception); }
            if (Perf.On) Perf.Step("NewGear.Tick", t64);
            long t65 = Perf.On ? Perf.Now : 0L;
            try { Habits.Tick(me); } catch (System.Exception exception) { Fault("Habits.Tick", exception); }
            if (Perf.On) Perf.Step("Habits.Tick", t65);
            long t66 = Perf.On ? Perf.Now : 0L;
            try { Bath.Tick(me); } catch (System.Exception exception) { Fault("Bath.Tick", exception); }
            if (Perf.On) Perf.Step("Bath.Tick", t66);
            long t67 = Perf.On ? Perf.Now : 0L;
            try { DirtFx.Tick(); } catch (System.Exception exception) { Fault("DirtFx.Tick", exception); }
            if (Perf.On) Perf.Step("DirtFx.Tick", t67);
            long t68 = Perf.On ? Perf.Now : 0L;
            try { BeastPlay.Tick(me); } catch (System.Exception exception) { Fault("BeastPlay.Tick", exception); }
            if (Perf.On) Perf.Step("BeastPlay.Tick", t68);
            long t69 = Perf.On ? Perf.Now : 0L;
            try { JointPlay.Tick(me); } catch (System.Exception exception) { Fault("JointPlay.Tick", exception); }
            if (Perf.On) Perf.Step("JointPlay.Tick", t69);
            long t70 = Perf.On ? Perf.Now : 0L;
            try { Bonds.Tick(me); } catch (System.Exception exception) { Fault("Bonds.Tick", exception); }
            if (Perf.On) Perf.Step("Bonds.Tick", t70);
            long t71 = Perf.On ? Perf.Now : 0L;
            try { Pack.Tick(me); } catch (System.Exception exception) { Fault("Pack.Tick", exception); }
            if (Perf.On) Perf.Step("Pack.Tick", t71);
            long t72 = Perf.On ? Perf.Now : 0L;
            try { People.Tick(me); } catch (System.Exception exception) { Fault("People.Tick", exception); }
            if (Perf.On) Perf.Step("People.Tick", t72);
            long t73 = Perf.On ? Perf.Now : 0L;
            try { Share.Tick(me); } catch (System.Exception exception) { Fault("Share.Tick", exception); }
            if (Perf.On) Perf.Step("Share.Tick", t73);
            long t74 = Perf.On ? Perf.Now : 0L;
            try { Gathering.Tick(me); } catch (System.Exception exception) { Fault("Gathering.Tick", exception); }
            if (Perf.On) Perf.Step("Gathering.Tick", t74);
            long t75 = Perf.On ? Perf.Now : 0L;
            try { CrossTalk.Tick(me); } catch (System.Exception exception) { Fault("CrossTalk.Tick", exception); }
            if (Perf.On) Perf.Step("CrossTalk.Tick", t75);
            long t76 = Perf.On ? Perf.Now : 0L;
            try { Nicks.Tick(me); } catch (System.Exception exception) { Fault("Nicks.Tick", exception); }
            if (Perf.On) Perf.Step("Nicks.Tick", t76);
            long t77 = Perf.On ? Perf.Now : 0L;
            try { Trust.Tick(me); } catch (System.Exception exception) { Fault("Trust.Tick", exception); }
            if (Perf.On) Perf.Step("Trust.Tick", t77);
            long t78 = Perf.On ? Perf.Now : 0L;
            try { Backup.Tick(me); } catch (System.Exception exception) { Fault("Backup.Tick", exception); }
            if (Perf.On) Perf.Step("Backup.Tick", t78);
            long t79 = Perf.On ? Perf.Now : 0L;
            try { MuninDeeds.Tick(me); } catch (System.Exception exception) { Fault("MuninDeeds.Tick", exception); }
            if (Perf.On) Perf.Step("MuninDeeds.Tick", t79);
            long t80 = Perf.On ? Perf.Now : 0L;
            try { Cozy.Tick(me); } catch (System.Exception exception) { Fault("Cozy.Tick", exception); }
            if (Perf.On) Perf.Step("Cozy.Tick", t80);
        }

        // A gift still up whose raven is no longer on the shoulder is ended.
        private static void EndOrphaned(Player p, ItemDrop.ItemData hugin, ItemDrop.ItemData munin)
        {
            // Present means worn and not away; one flag per raven.
            bool haveHugin = hugin != null && !Trust.Away(hugin);
            bool haveMunin = munin != null && !Trust.Away(munin);
            if (!haveHugin)
            {
                // Without Hugin, his gifts end: flight sinks, dome lowers, decoy is recalled and
                // the light goes out.
                if (OdinWings.Flying() && !OdinWings.Sinking())
                {
                    // In the air the flight sinks rather than stopping at once.
                    OdinWings.Sink(p);
                }
                if (Dome.Mine())
                {
                    Dome.Lower();
                }
                if (Decoy.Mine())
                {
                    Decoy.Recall(p);
                }

                if (RavenLight.On(p))
                {
                    RavenLight.Stop(p);
                }
            }

            // Without Munin, the beast ends, with true passed where a press passes false.
            if (!haveMunin && Beast.On())
            {
                Beast.End(p, true);
            }

            // Pair gifts need both ravens.
            if (!haveHugin || !haveMunin)
            {
                // Pair gifts end when either raven is missing.
                if (Load.On())
                {
                    Load.End(p, false);
                }
                if (ClearSky.Mine())
                {
                    ClearSky.End(p, false);
                }
            }
        }

        /// <summary>
        /// True when cooled down; otherwise shows the given phrase with the time left and returns
        /// false, so the caller stops before spending power.
        /// </summary>
        private static bool Ready(Player p, string id, string what)
        {
            float left = Left(id);
            if (left <= 0f)
            {
                return true;
            }

            RavenMsg.Center(p, Lang.F("{0}. Зачекай {1}", what, RavenAbilities.Span(left)), 1);
            return false;
        }

        // A named gesture; nothing is played when it cannot be (no animator yet, or Animations
        // turned off), so the line always still goes through.
        private static void Animate(Player p, string what)
        {
            // Nothing plays when Animations is off, the player is missing or the name is empty.
            if (!Animations || p == null || string.IsNullOrEmpty(what))
            {
                return;
            }

            try
            {
                // These three names are animator triggers set on the synced animator, skipped
                // while attacking or drawing a bow; every other name is played as an emote.
                if (what == "gpower" || what == "eat" || what == "equip_hip")
                {
                    ZSyncAnimation zanim = ZAnim != null ? ZAnim.GetValue(p) as ZSyncAnimation : null;
                    if (zanim != null && !p.InAttack() && !p.IsDrawingBow())
                    {
                        zanim.SetTrigger(what);
                    }
                }
                else
                {
                    // Marks the next second as the gift's own emote, so emote-driven talk does not
                    // answer it.
                    EmoteTalk.OursUntil = Time.time + 1f; // the gift's own gesture, not a chat emote
                    p.StartEmote(what, true);
                }
            }
            catch (Exception exception)
            {
                // A gesture failure is logged with its message only, and the gift's line still
                // goes through.
                if (Plugin.Instance != null)
                {
                    Plugin.Instance.Log("Raven ability gesture failed: " + exception.Message);
                }
            }
        }

        /// <summary>
        /// Public route into Speak for other classes.
        /// </summary>
        internal static void SayFromShoulder(Player p, bool munin, string line)
        {
            Speak(p, munin, line);
        }

        /// <summary>
        /// True while the ravens should hold their words: quieted, silenced, or a line still showing.
        /// </summary>
        internal static bool Hushed(Player p)
        {
            // Quieted, silenced by any registered condition, or a bubble still showing for the
            // player.
            return Cozy.Quieted || Silenced() || (p != null && (TalkBubble.Playing(p) || CrossBubble.Busy(p)));
        }

        internal static bool Scouting()
        {
            // Needs HuginAway as well as time left, so Report or EndScout clearing HuginAway ends
            // scouting early.
            return Shoulder.HuginAway && Time.time < _scoutBackAt;
        }

        internal static float ScoutLeft()
        {
            // Zero once Hugin is due back.
            return Mathf.Max(0f, _scoutBackAt - Time.time);
        }

        /// <summary>
        /// The order matters: cooldown first, then targets and the timid check, then power, and
        /// only after paying is the cooldown started and the strike launched.
        /// </summary>
        private static void StrikeAbility(Player p, bool munin, ItemDrop.ItemData item)
        {
            if (item == null)
            {
                return;
            }

            string id = munin ? "mstrike" : "hstrike";
            if (!Ready(p, id, munin ? Lang.T("Мунін ще чистить кігті") : Lang.T("Хугін ще переводить подих")))
            {
                return;
            }

            string note;
            // The note explains a targeting choice; it is shown after paying.
            List<Character> targets = Strike.Targets(p, munin, Strike.RangeOf(item), out note);
            string timid = Quirks.TimidRefuses(p, munin, targets);
            if (timid != null)
            {
                RavenMsg.Center(p, timid, 1);
                return;
            }

            // The raven's strike cost scaled by the gift's cost multiplier.
            float cost = Strike.CostOf(munin, item) * GiftUp.CostMul(id);
            // Not enough power ends the cast with no cooldown started.
            if (!Power.Spend(p, munin, cost))
            {
                return;
            }

            Cooldown(id);
            if (note != null)
            {
                // The note goes to the top-left corner; when there are targets it adds that the
                // nearest one is taken.
                p.Message(MessageHud.MessageType.TopLeft, Plugin.RavenName(munin) + ": " + note + (targets.Count > 0 ? Lang.T(" · бере найближчу") : ""), 0, null, false);
            }

            // Power.Price gives the price passed to Launch; this strike starts with zero debt.
            Strike.Launch(p, munin, item, Power.Price(munin, cost), targets, 0f);
            // Forces the next Update sync so the strike is published without delay.
            _nextSync = 0f;
        }

        // A free strike at a chosen target: no cost, no cooldown.
        internal static bool FreeStrike(Player p, bool munin, Character target, float debt = 0f)
        {
            // A strike at a chosen target, at no cost and with no cooldown. Each check below
            // returns false, leaving nothing started, when the target is dead, missing or not
            // prey.
            if (p == null || p.IsDead() || target == null || !Strike.Prey(p, target))
            {
                return false;
            }

            ItemDrop.ItemData huginItem;
            ItemDrop.ItemData muninItem;
            RavenItem.Worn(p, out huginItem, out muninItem);
            ItemDrop.ItemData item = munin ? muninItem : huginItem;
            RavenAbility a = RavenAbilities.Find(munin ? "mstrike" : "hstrike");
            string why;
            int kind;
            int dot;
            // The same blockers as a pressed strike, plus a raven that treats the player as a
            // stranger.
            if (item == null || a == null || Why(a, p, out why, out dot, out kind) != null || Trust.Stranger(item, p))
            {
                return false;
            }

            string said;
            // A raven already off the shoulder for any reason can not strike.
            if (OffShoulder(p, munin, out said))
            {
                return false;
            }

            // The target must be in the worn raven's strike range and seen by the player.
            if (Vector3.Distance(p.transform.position, target.transform.position) > Strike.RangeOf(item) || !Strike.Seen(p, target))
            {
                return false;
            }

            List<Character> targets = new List<Character> { target };
            if (Quirks.TimidRefuses(p, munin, targets) != null)
            {
                return false;
            }

            // Zero price; the debt passed in goes straight to Launch.
            Strike.Launch(p, munin, item, 0f, targets, debt);
            _nextSync = 0f;
            return true;
        }

        // A tagged line spoken by a raven during a strike.
        internal static void StrikeSay(bool munin, string tag)
        {
            // Tagged lines need both the local player and the plugin to compose them.
            Player me = Player.m_localPlayer;
            if (me == null || Plugin.Instance == null)
            {
                return;
            }

            string line = Plugin.Instance.ComposeTagged(me, munin, tag);
            // An empty composition says nothing.
            if (!string.IsNullOrEmpty(line))
            {
                Speak(me, munin, line);
            }
        }

        internal static void StoryLine(bool munin, string line)
        {
            // Unlike GiftSay, no seat check: story lines are spoken wherever the raven is.
            Player me = Player.m_localPlayer;
            if (me != null && !string.IsNullOrEmpty(line))
            {
                Speak(me, munin, line);
            }
        }

        // A gift's tagged line, with a fallback when none is composed.
        internal static void DomeSay(string tag, string fallback)
        {
            // Dome lines are always Hugin's.
            GiftSay(false, tag, fallback);
        }

        internal static void GiftSay(bool munin, string tag, string fallback)
        {
            // Only while the raven sits on the player.
            Player me = Player.m_localPlayer;
            // Spoken only while the raven sits on the player.
            if (me == null || RavenSeat.On(me, munin) == null)
            {
                return;
            }

            string line = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(me, munin, tag) : null;
            // The fallback is used when the plugin is missing or composes nothing.
            Speak(me, munin, string.IsNullOrEmpty(line) ? fallback : line);
        }

        // One place every spoken line goes through - the local bubble, the raven's body, and the
        // echo to other players nearby.
        private static void Speak(Player p, bool munin, string line)
        {
            // The line passes through in order: seasoning, mead slurring, the quiet timer,
            // grammar, then Munin's rabid filter; the quiet time is measured on the slurred text,
            // before the grammar fix.
            line = Words.Season(p, munin, line);
            line = Mead.Slur(p, munin, line);
            // Other raven talk is held back for as long as this line stays on screen.
            Cozy.Quiet(SaySeconds(line));
            line = Grammar.Fix(line, p);
            if (munin)
            {
                line = Beast.Rabid(p, line);
            }

            Say(p, munin, line);
            // The body listens only when PlayerReact.Word returns false.
            if (!PlayerReact.Word(p, munin))
            {
                BodyClips.Listen(p, munin);
            }

            // The raven on the shoulder moves with the words.
            Animator mouth = Shoulder.LocalAnimator(munin);
            // The shoulder model's animator moves with the words.
            ShoulderLife.TalkOn(mouth);
            ShoulderLife life = Shoulder.LocalLife(munin);
            if (life != null)
            {
                // Four seconds of wakefulness is long enough to say the line.
                life.Wake(4f); // a word wakes him long enough to say it
            }

            // Without the RPC manager the line is only local.
            if (ZRoutedRpc.instance == null)
            {
                return;
            }

            // The write order here must match the read order in OnSay: name, position, raven,
            // line.
            ZPackage pkg = new ZPackage();
            pkg.Write(p.GetPlayerName());
            pkg.Write(p.transform.position);
            pkg.Write(munin);
            pkg.Write(line);
            // OnSay drops the sender's own copy by session id.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcSay, pkg);
        }

        // Shows a line over the player: the raven's own bubble, or the game's NPC text.
        private static void Say(Player who, bool munin, string line)
        {
            // The raven's own bubble when RavenSpeech is on; otherwise the game's NPC text above
            // the player.
            if (RavenSpeech.Enabled)
            {
                RavenSpeech.ShowShoulder(who, munin, SaySeconds(line), line);
                return;
            }
            if (Chat.instance == null)
            {
                return;
            }

            // Munin's colour is red and Hugin's is gold, the same pair used in the chat line of
            // OnSay.
            string hex = munin ? "#C8102E" : "#FFC94A";
            // The text sits 2.3 units above the player, with 40 passed as the distance argument
            // and SaySeconds as how long it stays.
            Chat.instance.SetNpcText(who.gameObject, Vector3.up * 2.3f, 40f, SaySeconds(line), "<color=" + hex + ">" + Nicks.Title(who, munin) + "</color>", line, false);
        }

        // Other players nearby see and hear the same raven.
        private static void OnSay(long sender, ZPackage pkg)
        {
            // Read in the order Speak wrote them.
            string ownerName = pkg.ReadString();
            Vector3 origin = pkg.ReadVector3();
            bool munin = pkg.ReadBool();
            string line = pkg.ReadString();

            Player me = Player.m_localPlayer;
            // The speaker's own copy is ignored, as is any line when there is no local player or
            // chat.
            if (me == null || sender == ZDOMan.GetSessionID() || Chat.instance == null)
            {
                return;
            }

            // Lines from farther than HearRange are dropped.
            if (Vector3.Distance(me.transform.position, origin) > HearRange)
            {
                return;
            }

            // Within 30 units the local ravens stay quiet while the other raven speaks.
            if (Vector3.Distance(me.transform.position, origin) < 30f)
            {
                Cozy.Quiet(SaySeconds(line));
            }

            Player owner = null;
            // The owner is matched by player name; the first other player with that name takes the
            // line.
            foreach (Player candidate in Player.GetAllPlayers())
            {
                if (candidate != null && candidate != me && candidate.GetPlayerName() == ownerName)
                {
                    // A player flagged by Shadow stays hidden: nothing is shown, not even in chat.
                    if (Shadow.Flagged(candidate))
                    {
                        // A hidden player's raven stays silent.
                        return;
                    }

                    Say(candidate, munin, line);
                    // The raven on their shoulder talks along.
                    ShoulderLife perch = Shoulder.LifeOf(candidate, munin);
                    if (perch != null)
                    {
                        // The other player's shoulder raven talks and stays awake for four
                        // seconds.
                        perch.Talk();
                        perch.Wake(4f);
                    }

                    owner = candidate;
                    break;
                }
            }

            // With a known owner the chat shows the raven's nickname and the owner's name;
            // otherwise the raven's name with an arrow to the owner.
            string hex = munin ? "#C8102E" : "#FFC94A";
            Chat.instance.AddString("<color=" + hex + ">" + (owner != null ? Nicks.Name(owner, munin) + " (" + ownerName + ")" : Plugin.RavenName(munin) + " → " + ownerName) + "</color>", line, Talker.Type.Normal);
            // AddString puts the line in the chat log; zero the hide timer it reuses.
            Traverse.Create(Chat.instance).Field("m_hideTimer").SetValue(0f);
        }

        /// <summary>
        /// Counts as underground in an interior, in the Caves environment, or sheltered inside a
        /// location whose object name starts with TrollCave.
        /// </summary>
        internal static bool UnderRoof(Player p)
        {
            if (p.InInterior())
            {
                return true;
            }

            // Caves that report neither an interior nor shelter.
            if (EnvMan.instance != null && EnvMan.instance.IsEnvironment("Caves"))
            {
                return true;
            }

            if (!p.InShelter())
            {
                return false;
            }

            // Only reached when sheltered, so open ground near that location does not count.
            Location down = Location.GetLocation(p.transform.position, true);
            return down != null && down.gameObject.name.StartsWith("TrollCave", StringComparison.Ordinal);
        }

        /// <summary>
        /// The order keeps a refused thought free: busy voice and cooldown first, then a line is
        /// found, and power is spent only once there is a line.
        /// </summary>
        private static void Thought(Plugin plugin, Player p, bool munin)
        {
            string cooldown = munin ? "mthought" : "thought";
            bool busyMunin;
            // Any raven still talking blocks a new thought; the notice names which one.
            if (RavenVoice.Busy(p, out busyMunin))
            {
                RavenMsg.Center(p, busyMunin ? Lang.T("Мунін ще говорить") : Lang.T("Хугін ще говорить"), 1);
                return;
            }
            if (!Ready(p, cooldown, munin ? Lang.T("Мунін ще думає") : Lang.T("Хугін ще думає")))
            {
                return;
            }

            // A line about something nearby comes first; otherwise an ordinary thought.
            AboutTalk.Shot shot = AboutTalk.Try(p, munin);
            // A line about something nearby wins over an ordinary composed thought.
            string line = shot != null ? shot.Line : plugin.ComposeThought(p, munin);
            // An empty line costs nothing and starts no cooldown.
            if (string.IsNullOrEmpty(line) || !Power.Spend(p, munin, munin ? Power.MuninThoughtCost : Power.ThoughtCost))
            {
                return;
            }

            // The cooldown starts before AboutTalk.Said, which speaks a nearby line its own way
            // when it returns true.
            Cooldown(cooldown);
            if (AboutTalk.Said(p, munin, shot))
            {
                Trust.Talked(munin);
                return;
            }

            Speak(p, munin, line);
            RavenTalk.AfterThought(p, munin, line);
            // Trust notes the talk on both paths.
            Trust.Talked(munin);
        }

        /// <summary>
        /// Ids used only in ReadyAt for the sleepy line, separate from the gift's own cooldown.
        /// </summary>
        private static string AsleepId(bool munin)
        {
            return munin ? "mthought_asleep" : "thought_asleep";
        }

        private static void AsleepThought(Player p, bool munin)
        {
            string id = AsleepId(munin);
            if (!Ready(p, id, Lang.F("{0} тебе ігнорує", Plugin.RavenName(munin))))
            {
                return;
            }

            // Set straight into ReadyAt rather than through Cooldown, so this short wait is not
            // kept on the character.
            ReadyAt[id] = Time.time + Mathf.Max(1f, AsleepThoughtCooldown);
            string line = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, munin, "asleep_talk") : null;
            // Each raven has its own fallback when nothing is composed.
            Speak(p, munin, string.IsNullOrEmpty(line) ? (munin ? Lang.T("Відвали.") : Lang.T("Відійди. Я тебе не знаю.")) : line);
        }

        /// <summary>
        /// Checks run from cheapest to costliest: already scouting, underground, cooldown, then a
        /// minimap and the power; none of them spends anything on refusal.
        /// </summary>
        private static void Scout(Player p)
        {
            if (Scouting())
            {
                RavenMsg.Center(p, Lang.T("Хугін уже на розвідці"), 1);
                return;
            }
            if (UnderRoof(p))
            {
                RavenMsg.Center(p, Lang.T("Тут, під землею, Хугіну нікуди злетіти.\nВийди під небо — тоді й розвідаємо."), 1);
                return;
            }

            if (!Ready(p, "scout", Lang.T("Хугін ще відпочиває після розвідки")))
            {
                return;
            }
            // Without a minimap nothing is spent; otherwise the scout cost scaled by the gift's
            // cost multiplier is paid here.
            if (Minimap.instance == null || !Power.Spend(p, false, Power.ScoutCost * GiftUp.CostMul("scout")))
            {
                return;
            }

            // A new flight cancels the earlier unfinished one.
            if (_scoutUntil > 0f)
            {
                // An unfinished earlier scout is ended so its enemy pins leave the map.
                EndScout();
            }

            Cooldown("scout");
            Nicks.OnScout(p, false);
            // Example: away 12 and stay 30, cast at 100, gives back at 112 and the whole scout
            // ending at 142.
            _scoutBackAt = Time.time + Mathf.Max(2f, ScoutAwaySeconds);
            _scoutUntil = _scoutBackAt + Mathf.Max(5f, ScoutSeconds);
            _scoutFrom = p.transform.position;
            // With the twist the sweep centre moves ahead along the flattened camera direction, or
            // the player's facing without a camera.
            if (Twists.Two("scout")) // the sweep starts ahead, where the camera looks
            {
                Vector3 dir = GameCamera.instance != null ? GameCamera.instance.transform.forward : p.transform.forward;
                dir.y = 0f;
                // A direction near straight up or down leaves the centre where it is.
                if (dir.sqrMagnitude > 0.01f)
                {
                    // Moved by the reveal radius times the twist factor; with radius 300 and a
                    // factor of 0.5 the centre moves 150 units ahead.
                    _scoutFrom += dir.normalized * RevealRadius() * Twists.ScoutAhead;
                }
            }
            // Lets the first enemy pins come as soon as Hugin is back.
            _nextPins = 0f;

            // Power.Scouting is true only around the reveal and is cleared in finally even if the
            // reflected call throws.
            Power.Scouting = true;
            try
            {
                if (Explore != null)
                {
                    // Reveals the map around the sweep centre; a failure is logged and the scout
                    // goes on.
                    Explore.Invoke(Minimap.instance, new object[] { _scoutFrom, RevealRadius() });
                }
            }
            catch (Exception exception)
            {
                if (Plugin.Instance != null)
                {
                    Plugin.Instance.Log("Raven scouting could not clear the map: " + exception.Message);
                }
            }
            finally
            {
                Power.Scouting = false;
            }

            Animate(p, "point");
            string line = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, false, "scout") : null;
            Speak(p, false, string.IsNullOrEmpty(line) ? Lang.T("Полетів дивитися. Дивись на мапу.") : line);
            // Hugin is off the shoulder until he is back.
            Orders.GiveWay(p, false, Lang.T("лечу на розвідку"));
            // Marks Hugin off the shoulder; Report clears it on his return.
            Shoulder.HuginAway = true;
            SoundBack.PlayNamed(ScoutSound, p.transform, ScoutSoundDelay, ScoutSoundStretch);
            RavenMsg.Center(p, Lang.T("Хугін полетів на розвідку. Дивись на мапу."), 1);
        }

        /// <summary>
        /// Three phases: over, then ends everything; away, then waits and reports once on return;
        /// back, then rebuilds enemy pins every second.
        /// </summary>
        private static void TickScout()
        {
            if (Time.time >= _scoutUntil)
            {
                EndScout();
                return;
            }

            if (Shoulder.HuginAway)
            {
                // Nothing is pinned until Hugin is back.
                if (Time.time < _scoutBackAt)
                {
                    return;
                }

                // The rune marks window opens at return when the scout facet is on.
                _scoutRunesUntil = Facets.On("scout") ? Time.time + Twists.ScoutRunes : 0f;
                // Enemies are pinned around the player, and ore and dungeons around the sweep
                // centre; Report then clears HuginAway, so this block runs only once per scout.
                MarkEnemies();
                MarkOre(_scoutFrom);
                MarkDungeons(_scoutFrom);
                Report();
                return;
            }

            if (Time.time < _nextPins)
            {
                return;
            }

            // Once Hugin is back, the enemy pins follow the enemies every second.
            MarkEnemies();
        }

        /// <summary>
        /// Rebuilds every enemy pin from scratch and books the next rebuild one second later.
        /// </summary>
        private static void MarkEnemies()
        {
            _nextPins = Time.time + 1f;
            // Old pins go first, so a creature that moved or died leaves no pin behind.
            ClearPins();

            Player me = Player.m_localPlayer;
            if (me == null || Minimap.instance == null)
            {
                return;
            }

            // Base radius scaled by trust (Trust.Mul with 0.05), Norov and the hearing habit; with
            // all three at 1 the reach is 100 units.
            float reach = ScoutEnemyRadius * Trust.Mul(false, 0.05f) * Norov.ScoutMul(Trust.Worn(false)) * Habits.HearMul(Trust.Worn(false));
            Vector3 at = me.transform.position;
            // With the twist, enemies around the scouted spot count too.
            bool twice = Twists.Two("scout");
            bool runed = Time.time < _scoutRunesUntil;
            foreach (Character c in Character.GetAllCharacters())
            {
                // Players, the dead and tamed creatures are never pinned.
                if (c == null || c.IsPlayer() || c.IsDead() || c.IsTamed())
                {
                    continue;
                }

                // Squared distances avoid a square root; with the twist a creature near either the
                // player or the sweep centre counts.
                bool near = (c.transform.position - at).sqrMagnitude <= reach * reach;
                near = near || (twice && (c.transform.position - _scoutFrom).sqrMagnitude <= reach * reach);
                if (!near || !BaseAI.IsEnemy(me, c))
                {
                    continue;
                }

                if (runed)
                {
                    // Inside the rune window each pinned enemy also gets a mark.
                    MarkLook.Show(c, false, 1.3f);
                }

                // The in-game name is used only when localisation exists.
                string name = Localization.instance != null ? Lang.Game(c.m_name) : c.m_name;
                if (c.IsBoss())
                {
                    // Bosses are prefixed with a double exclamation sign, which Report counts.
                    name = "‼ " + name;
                }

                // Elites show stars only with the facet on, one per level above one: level 3 gets
                // two.
                bool elite = !c.IsBoss() && c.GetLevel() > 1 && Facets.On("scout");
                if (elite)
                {
                    name = name + " " + new string('★', c.GetLevel() - 1);
                }

                Minimap.PinData pin = Minimap.instance.AddPin(c.transform.position, ScoutPin, name, false, false, 0L, default(PlatformUserID));
                // The pin wears the creature's trophy icon, or a fallback from Trophy.
                Icon(pin, Trophy(c));
                // Bosses and elites get a moving pin.
                if (c.IsBoss() || elite)
                {
                    // Boss and elite pins animate to stand out.
                    pin.m_animate = true;
                }
                Pins.Add(pin);
            }
        }

        /// <summary>
        /// Clears HuginAway first, so scouting ends even without a local player, then counts the
        /// enemy pins and speaks the summary.
        /// </summary>
        private static void Report()
        {
            Shoulder.HuginAway = false;

            Player me = Player.m_localPlayer;
            if (me == null)
            {
                return;
            }

            int count = 0;
            int bosses = 0;
            foreach (Minimap.PinData pin in Pins)
            {
                if (pin != null)
                {
                    count++;
                    // Bosses are recognised by the prefix MarkEnemies put on their names.
                    if (pin.m_name != null && pin.m_name.StartsWith("‼"))
                    {
                        bosses++;
                    }
                }
            }

            // Three cases: no enemies, enemies with a boss, enemies without one; ore and dungeon
            // clauses follow only when found.
            string line = count == 0 ? Lang.T("Повернувся. Довкола тихо, можна дихати.") : (bosses > 0 ? Lang.F("Повернувся. Ворогів поруч — {0}, і серед них бос! Глянь на мапу.", count) : Lang.F("Повернувся. Ворогів поруч — {0}. Вони на мапі.", count));
            if (!string.IsNullOrEmpty(_oreSummary))
            {
                line += Lang.F(" Руда поруч: {0}.", _oreSummary);
            }

            if (!string.IsNullOrEmpty(_dungeonSummary))
            {
                line += Lang.F(" І вхід під землю: {0}.", _dungeonSummary);
            }

            Speak(me, false, line);
            // The centre notice repeats the count and puts ore and dungeons on lines of their own.
            RavenMsg.Center(me, (count == 0 ? Lang.T("Хугін повернувся: довкола тихо.") : Lang.F("Хугін повернувся: ворогів поруч — {0}.", count))
                + (string.IsNullOrEmpty(_oreSummary) ? "" : Lang.F("\nРуда поруч: {0}.", _oreSummary))
                    + (string.IsNullOrEmpty(_dungeonSummary) ? "" : Lang.F("\nПідземелля: {0}.", _dungeonSummary)), 1);
        }

        /// <summary>
        /// Sets the sprite on the pin data and on its UI element when one already exists, so a pin
        /// already drawn updates at once.
        /// </summary>
        internal static void Icon(Minimap.PinData pin, Sprite icon)
        {
            if (pin == null || icon == null)
            {
                return;
            }

            pin.m_icon = icon;
            if (pin.m_iconElement != null)
            {
                pin.m_iconElement.sprite = icon;
            }
        }

        // A creature's pin wears its trophy icon, found once per creature name.
        internal static Sprite Trophy(Character c)
        {
            // Cached by the creature's name; unnamed creatures share the empty key.
            string key = c.m_name ?? "";
            Sprite cached;
            if (TrophyIcons.TryGetValue(key, out cached))
            {
                return cached;
            }

            cached = null;
            // First choice: a trophy among the creature's own drops.
            CharacterDrop drop = c.GetComponent<CharacterDrop>();
            if (drop != null && drop.m_drops != null)
            {
                // The trophy among the creature's own drops.
                foreach (CharacterDrop.Drop one in drop.m_drops)
                {
                    ItemDrop item = one.m_prefab != null ? one.m_prefab.GetComponent<ItemDrop>() : null;
                    if (item != null && item.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy)
                    {
                        cached = item.m_itemData.GetIcon();
                        break;
                    }
                }
            }

            if (cached == null)
            {
                // Second choice: a trophy whose name shares a long prefix with the prefab name.
                cached = KinTrophy(Utils.GetPrefabName(c.gameObject));
            }

            // Still nothing: the generic enemy icon.
            if (cached == null)
            {
                cached = AbilityIcons.For("enemy", false);
            }

            // Even the generic icon is cached, so a creature is never searched twice.
            TrophyIcons[key] = cached;
            return cached;
        }

        // The trophy whose name shares the longest prefix with the prefab name - more than three
        // letters, or it is a guess.
        private static Sprite KinTrophy(string prefab)
        {
            // Looks through every trophy in ObjectDB for the longest shared prefix with the
            // lower-cased prefab name. Example: prefab Wolf_cub and item TrophyWolf share "wolf",
            // four letters, which beats the floor of three.
            if (ObjectDB.instance == null || string.IsNullOrEmpty(prefab))
            {
                return null;
            }

            string name = prefab.ToLowerInvariant();
            Sprite best = null;
            // Starts at three, so a match needs at least four letters in common; a tie keeps the
            // earlier trophy.
            int shared = 3;
            foreach (GameObject one in ObjectDB.instance.m_items)
            {
                ItemDrop item = one != null ? one.GetComponent<ItemDrop>() : null;
                if (item == null || item.m_itemData.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Trophy
                    || !one.name.StartsWith("Trophy"))
                {
                    continue;
                }

                // Drops the six letters of "Trophy" before comparing.
                string kind = one.name.Substring(6).ToLowerInvariant();
                int together = 0;
                while (together < kind.Length && together < name.Length && kind[together] == name[together])
                {
                    together++;
                }

                if (together > shared)
                {
                    shared = together;
                    best = item.m_itemData.GetIcon();
                }
            }

            return best;
        }

        /// <summary>
        /// Marks the ore around the scouted spot, skipping what a boss still stands guard over,
        /// and keeps a count per kind for the report.
        /// </summary>
        private static void MarkOre(Vector3 at)
        {
            // Clears the previous ore pins, counts deposits within reach of the sweep centre and
            // keeps the summary; it runs before MarkDungeons, which adds to the same pin list.
            ClearOre();
            _oreSummary = null;
            if (Minimap.instance == null || ScoutOreRadius <= 0f)
            {
                return;
            }

            List<OreFind> found = new List<OreFind>();
            // Base radius scaled by trust, Norov and the ore habit; Consider compares against it.
            _oreReach = ScoutOreRadius * Trust.Mul(false, 0.05f) * Norov.ScoutMul(Trust.Worn(false)) * Habits.OreMul(Trust.Worn(false));
            try
            {
                // Three kinds of object may hold ore: rock deposits, cliff deposits and piles that
                // drop when destroyed.
                foreach (MineRock5 rock in UnityEngine.Object.FindObjectsByType<MineRock5>(FindObjectsSortMode.None))
                {
                    Consider(found, at, rock.transform.position, Ore(rock.m_dropItems));
                }

                foreach (MineRock cliff in UnityEngine.Object.FindObjectsByType<MineRock>(FindObjectsSortMode.None))
                {
                    Consider(found, at, cliff.transform.position, Ore(cliff.m_dropItems));
                }

                foreach (DropOnDestroyed scrap in UnityEngine.Object.FindObjectsByType<DropOnDestroyed>(FindObjectsSortMode.None))
                {
                    Consider(found, at, scrap.transform.position, Ore(scrap.m_dropWhenDestroyed));
                }
            }
            catch (Exception exception)
            {
                if (Plugin.Instance != null)
                {
                    Plugin.Instance.Log("Raven scouting could not look for ore: " + exception.Message);
                }
            }

            // Each deposit gets a pin; the report counts them per kind.
            Dictionary<string, int> tally = new Dictionary<string, int>();
            List<string> kinds = new List<string>();
            foreach (OreFind find in found)
            {
                // The in-game ore name, used both on the pin and as the tally key.
                string name = Localization.instance != null ? Lang.Game(find.Item.m_itemData.m_shared.m_name) : find.Item.m_itemData.m_shared.m_name;
                Minimap.PinData pin = Minimap.instance.AddPin(find.Pos, ScoutPin, name, false, false, 0L, default(PlatformUserID));
                Icon(pin, find.Item.m_itemData.GetIcon());
                OrePins.Add(pin);
                // Kinds keep the order in which they were first found.
                if (!tally.ContainsKey(name))
                {
                    tally[name] = 0;
                    kinds.Add(name);
                }

                tally[name]++;
            }

            // The expiry is set only when something was pinned.
            if (OrePins.Count > 0)
            {
                _orePinsUntil = Time.time + Mathf.Max(0.5f, ScoutOreMinutes) * 60f;
            }

            {
                List<string> words = new List<string>();
                foreach (string kind in kinds)
                {
                    words.Add(kind.ToLowerInvariant() + " ×" + tally[kind]);
                }

                // Kinds are lower-cased with a count; with nothing found this is empty, which
                // Report leaves out.
                _oreSummary = string.Join(", ", words.ToArray());
                if (Plugin.Instance != null)
                {
                    Plugin.Instance.Log("Raven scouting: " + found.Count + " ore deposits marked"
                    + (found.Count > 0 ? " (" + _oreSummary + ")" : ""));
                }
            }
        }

        /// <summary>Pins the dungeon entrances around the scouted spot, for as long as the ore pins
        /// stay, and names them for the report.</summary>
        private static void MarkDungeons(Vector3 at)
        {
            // Pins dungeon entrances and, with the facet, world chests into OrePins, so they
            // expire and clear with the ore.
            _dungeonSummary = null;
            if (ScoutDungeonRadius <= 0f)
            {
                return;
            }

            // A zero direction means no ahead filter.
            _dungeonSummary = PinDungeons(at, DungeonRadius(), Vector3.zero, OrePins);

            // With the facet, world chests are pinned too.
            if (Facets.On("scout"))
            {
                PinChests(at, DungeonRadius());
            }

            if (_dungeonSummary == null)
            {
                return;
            }

            // If no ore set the expiry, the dungeon pins set it.
            if (_orePinsUntil <= 0f)
            {
                _orePinsUntil = Time.time + Mathf.Max(0.5f, ScoutOreMinutes) * 60f;
            }

            if (Plugin.Instance != null)
            {
                Plugin.Instance.Log("Raven scouting: dungeons marked (" + _dungeonSummary + ")");
            }
        }

        /// <summary>
        /// Pins every world chest within radius with the coins icon, adding them to OrePins.
        /// </summary>
        private static void PinChests(Vector3 at, float radius)
        {
            if (Minimap.instance == null)
            {
                return;
            }

            // One pin for every world chest, with the coins icon.
            Sprite icon = null;
            // Chest pins without a Coins prefab keep the default pin icon.
            GameObject coins = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
            if (coins != null)
            {
                icon = coins.GetComponent<ItemDrop>().m_itemData.GetIcon();
            }

            int seen = 0;
            foreach (Container box in UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
            {
                // Squared distance test, then only chests the world placed count.
                if (box == null || (box.transform.position - at).sqrMagnitude > radius * radius || !WorldChest(box))
                {
                    continue;
                }

                Minimap.PinData pin = Minimap.instance.AddPin(box.transform.position, ScoutPin, Lang.T("скриня"), false, false, 0L, default(PlatformUserID));
                if (icon != null)
                {
                    Icon(pin, icon);
                }

                OrePins.Add(pin);
                seen++;
            }

            // Chests alone set the expiry when nothing else did.
            if (seen > 0 && _orePinsUntil <= 0f)
            {
                _orePinsUntil = Time.time + Mathf.Max(0.5f, ScoutOreMinutes) * 60f;
            }
        }

        // A chest the world put there - not built by a player, not a tombstone, and not riding on
        // a ship, a cart or a player.
        internal static bool WorldChest(Container box)
        {
            // A piece with a creator id other than zero was built by a player.
            Piece piece = box.GetComponentInParent<Piece>();
            if (piece != null && piece.GetCreator() != 0L)
            {
                return false;
            }

            if (box.GetComponent<TombStone>() != null)
            {
                return false;
            }

            // Chests riding on a ship, a cart or a player are excluded.
            return box.GetComponentInParent<Ship>() == null && box.GetComponentInParent<Vagon>() == null
                && box.GetComponentInParent<Player>() == null;
        }

        /// <summary>
        /// Pins every dungeon entrance within range - only those ahead when a direction is given -
        /// and returns their names, counted per kind, or null when there are none.
        /// </summary>
        internal static string PinDungeons(Vector3 at, float radius, Vector3 ahead, List<Minimap.PinData> pins)
        {
            // Pins entrances within radius, optionally only ahead, adds them to the given list and
            // returns the names per kind, or null when there are none or the search fails before
            // finding any.
            if (Minimap.instance == null || radius <= 0f)
            {
                return null;
            }

            Dictionary<string, int> seen = null;
            List<string> kinds = null;
            try
            {
                foreach (Location gate in UnityEngine.Object.FindObjectsByType<Location>(FindObjectsSortMode.None))
                {
                    // Only locations with an interior or a generator count as entrances.
                    if (gate == null || (!gate.m_hasInterior && gate.m_generator == null))
                    {
                        continue;
                    }

                    Vector3 away = gate.transform.position - at;
                    // With a unit direction, a dot product below 0.3 means more than about 72.5
                    // degrees off ahead, and that entrance is skipped.
                    if (away.sqrMagnitude > radius * radius || (ahead != Vector3.zero && Vector3.Dot(away.normalized, ahead) < 0.3f))
                    {
                        continue;
                    }

                    string name = DungeonName(gate.gameObject.name);
                    Minimap.PinData pin = Minimap.instance.AddPin(gate.transform.position, ScoutPin, name, false, false, 0L, default(PlatformUserID));
                    Icon(pin, DungeonIcon());
                    pins.Add(pin);
                    // The counters are made only on the first find, so none found gives null.
                    if (seen == null)
                    {
                        seen = new Dictionary<string, int>();
                        kinds = new List<string>();
                    }

                    if (!seen.ContainsKey(name))
                    {
                        seen[name] = 0;
                        kinds.Add(name);
                    }

                    seen[name]++;
                }
            }
            catch (Exception exception)
            {
                if (Plugin.Instance != null)
                {
                    Plugin.Instance.Log("Raven scouting could not look for dungeons: " + exception.Message);
                }
            }

            if (kinds == null)
            {
                return null;
            }

            List<string> words = new List<string>();
            foreach (string kind in kinds)
            {
                // A single entrance of a kind shows just its name; more add the count, unlike the
                // ore summary, which always shows it.
                words.Add(seen[kind] > 1 ? kind + " ×" + seen[kind] : kind);
            }

            return string.Join(", ", words.ToArray());
        }

        /// <summary>
        /// The first table prefix the object name starts with gives the name; an unknown entrance
        /// gets the general word.
        /// </summary>
        private static string DungeonName(string objectName)
        {
            foreach (KeyValuePair<string, string> known in DungeonNames)
            {
                if (objectName.StartsWith(known.Key, StringComparison.Ordinal))
                {
                    return Lang.T(known.Value);
                }
            }

            return Lang.T("підземелля");
        }

        /// <summary>
        /// The CryptKey icon is cached once found; a null result is not cached, so it is tried
        /// again next time.
        /// </summary>
        private static Sprite DungeonIcon()
        {
            if (_dungeonIcon != null)
            {
                return _dungeonIcon;
            }

            GameObject key = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("CryptKey") : null;
            ItemDrop item = key != null ? key.GetComponent<ItemDrop>() : null;
            _dungeonIcon = item != null ? item.m_itemData.GetIcon() : null;
            return _dungeonIcon;
        }

        // What a deposit gives depends on which boss has been beaten - iron needs Bonemass, silver
        // Moder, and so on - so a deposit whose boss still stands is left off the map.
        private static bool OreKnown(ItemDrop ore)
        {
            // First matching prefix decides; ores with no entry are always shown.
            string name = ore.gameObject.name;
            foreach (KeyValuePair<string, string> pair in OreBoss)
            {
                if (name.StartsWith(pair.Key, StringComparison.Ordinal))
                {
                    return BossBeaten(pair.Value);
                }
            }

            return true;
        }

        /// <summary>
        /// Beaten when either the world's global key or the local player's own unique key is set.
        /// </summary>
        private static bool BossBeaten(string key)
        {
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key))
            {
                return true;
            }

            Player me = Player.m_localPlayer;
            return me != null && me.HaveUniqueKey(key);
        }

        /// <summary>
        /// Skips a null ore, stops at 60 finds and leaves out ore whose boss still stands.
        /// </summary>
        private static void Consider(List<OreFind> found, Vector3 at, Vector3 pos, ItemDrop ore)
        {
            if (ore == null || found.Count >= 60 || !OreKnown(ore))
            {
                return;
            }

            // Squared distance against the reach MarkOre set.
            if ((at - pos).sqrMagnitude > _oreReach * _oreReach)
            {
                return;
            }

            // A rock and its scrap pile are separate objects sitting in the same place - one pin is
            // enough for both.
            foreach (OreFind already in found)
            {
                // The same ore within six units counts once.
                if (already.Item == ore && Vector3.Distance(already.Pos, pos) < 6f)
                {
                    return;
                }
            }

            found.Add(new OreFind { Item = ore, Pos = pos });
        }



        /// <summary>The nearest known deposit to a point, skipping those near the given spots.</summary>
        internal static bool NearestOre(Vector3 at, float reach, List<Vector3> skip, out Vector3 pos, out ItemDrop ore)
        {
            // Best starts at reach squared, so nothing beyond reach is taken; with nothing found
            // pos stays zero and ore null.
            pos = Vector3.zero;
            ore = null;
            float best = reach * reach;
            try
            {
                foreach (MineRock5 rock in UnityEngine.Object.FindObjectsByType<MineRock5>(FindObjectsSortMode.None))
                {
                    Nearer(at, rock.transform.position, Ore(rock.m_dropItems), skip, ref best, ref pos, ref ore);
                }

                foreach (MineRock cliff in UnityEngine.Object.FindObjectsByType<MineRock>(FindObjectsSortMode.None))
                {
                    Nearer(at, cliff.transform.position, Ore(cliff.m_dropItems), skip, ref best, ref pos, ref ore);
                }

                foreach (DropOnDestroyed scrap in UnityEngine.Object.FindObjectsByType<DropOnDestroyed>(FindObjectsSortMode.None))
                {
                    Nearer(at, scrap.transform.position, Ore(scrap.m_dropWhenDestroyed), skip, ref best, ref pos, ref ore);
                }
            }
            catch (Exception e)
            {
                // A failure mid-search keeps the best found so far.
                if (Plugin.Instance != null) Plugin.Instance.Log("Raven could not look for ore: " + e.Message);
            }
            return ore != null;
        }

        /// <summary>
        /// Takes p as the new best when its ore is known, it is strictly nearer, and no skip spot
        /// is within eight units (64 is 8 squared).
        /// </summary>
        private static void Nearer(Vector3 at, Vector3 p, ItemDrop it, List<Vector3> skip, ref float best, ref Vector3 pos, ref ItemDrop ore)
        {
            if (it == null || !OreKnown(it))
            {
                return;
            }
            float d = (at - p).sqrMagnitude;
            if (d >= best)
            {
                return;
            }
            if (skip != null)
            {
                foreach (Vector3 s in skip)
                {
                    if ((s - p).sqrMagnitude < 64f)
                    {
                        return;
                    }
                }
            }
            best = d;
            pos = p;
            ore = it;
        }

        /// <summary>
        /// Needs Minimap.instance; the pin uses the scout pin type and the ore's icon, and the
        /// caller keeps and removes it.
        /// </summary>
        internal static Minimap.PinData AddOrePin(Vector3 pos, ItemDrop ore, string name)
        {
            Minimap.PinData pin = Minimap.instance.AddPin(pos, ScoutPin, name, false, false, 0L, default(PlatformUserID));
            Icon(pin, ore.m_itemData.GetIcon());
            return pin;
        }

        /// <summary>
        /// The first drop in the table whose item counts as ore.
        /// </summary>
        private static ItemDrop Ore(DropTable table)
        {
            if (table == null || table.m_drops == null)
            {
                return null;
            }

            foreach (DropTable.DropData one in table.m_drops)
            {
                ItemDrop item = one.m_item != null ? one.m_item.GetComponent<ItemDrop>() : null;
                if (IsOre(item))
                {
                    return item;
                }
            }

            return null;
        }

        /// <summary>
        /// Any prefab whose name contains Ore or Scrap, case-sensitive, anywhere in the name.
        /// </summary>
        private static bool IsOre(ItemDrop it)
        {
            if (it == null)
            {
                return false;
            }

            string name = it.gameObject.name;
            return name.IndexOf("Ore", StringComparison.Ordinal) >= 0 || name.IndexOf("Scrap", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Removes the scout's ore, dungeon and chest pins and clears the expiry.
        /// </summary>
        private static void ClearOre()
        {
            if (Minimap.instance != null)
            {
                foreach (Minimap.PinData pin in OrePins)
                {
                    if (pin != null)
                    {
                        Minimap.instance.RemovePin(pin);
                    }
                }
            }

            OrePins.Clear();
            _orePinsUntil = 0f;
        }

        /// <summary>
        /// Removes enemy pins, marks the scout over and brings Hugin back to the shoulder; ore pins
        /// keep their own expiry.
        /// </summary>
        private static void EndScout()
        {
            ClearPins();
            _scoutUntil = 0f;
            Shoulder.HuginAway = false;
        }

        /// <summary>
        /// Enemy pins only; OrePins are cleared by ClearOre.
        /// </summary>
        private static void ClearPins()
        {
            if (Minimap.instance != null)
            {
                foreach (Minimap.PinData pin in Pins)
                {
                    if (pin != null)
                    {
                        Minimap.instance.RemovePin(pin);
                    }
                }
            }

            Pins.Clear();
        }

        /// <summary>
        /// Cooldown, then power, then the light, which is published at once.
        /// </summary>
        private static void LightAbility(Player p)
        {
            if (!Ready(p, "light", Lang.T("Хугін ще шукає світляка")))
            {
                return;
            }
            if (!Power.Spend(p, false, Power.LightCost * GiftUp.CostMul("light")))
            {
                return;
            }

            Cooldown("light");
            RavenLight.Start(p);
            // The light is published at once; the periodic publish re-sends it for late arrivals.
            RavenLight.Publish(p);
            // The light then has a chance to earn a spoken line.
            Animate(p, "toast");

            // Not every lighting earns a word.
            if (UnityEngine.Random.value >= LightTalkChance)
            {
                // Above LightTalkChance nothing is said.
                return;
            }

            string line = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, false, "light") : null;
            Speak(p, false, string.IsNullOrEmpty(line) ? Lang.T("Тримай світло. Тепер хоч видно, куди ти вступаєш.") : line);
        }

        /// <summary>
        /// A leap already running is only told it ends on landing.
        /// </summary>
        private static void LeapAbility(Player p)
        {
            // Already leaping: it ends on landing.
            if (Leap.On(p))
            {
                RavenMsg.Center(p, Lang.T("Злет Хугіна скінчиться, щойно приземлишся"), 1);
                return;
            }
            if (!Ready(p, "leap", Lang.T("Хугін ще не готовий підкинути тебе")))
            {
                return;
            }
            if (!Power.Spend(p, false, Power.LeapCost * GiftUp.CostMul("leap")))
            {
                return;
            }

            Cooldown("leap");
            // Cooldown first, then the leap and its feathers.
            Leap.Start(p);
            LeapFx.Feathers(p);
            Animate(p, "cheer");
            string line = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, false, "leap") : null;
            Speak(p, false, string.IsNullOrEmpty(line) ? Lang.T("Стрибай, поки закляття тримає. І стеж за часом.") : line);
        }

        /// <summary>
        /// A second press while in shadow steps with the facet, or is refused without it; neither
        /// path spends anything.
        /// </summary>
        private static void ShadowAbility(Player p)
        {
            // Already in shadow: with the facet, pressing again is a step; otherwise refused.
            if (Shadow.On(p))
            {
                if (Facets.On("shadow"))
                {
                    Shadow.Step(p);
                }
                else
                {
                    RavenMsg.Center(p, Lang.T("Ти вже в тіні"), 1);
                }
                return;
            }

            if (!Ready(p, "shadow", Lang.T("Хугін ще не готовий сховати тебе")))
            {
                return;
            }
            if (!Power.Spend(p, false, Power.ShadowCost * GiftUp.CostMul("shadow")))
            {
                return;
            }

            Cooldown("shadow");
            // Minus one asks Shadow for its default length.
            Shadow.Start(p, -1f); // the default length
            if (Twists.Two("shadow"))
            {
                // With the twist, nearby players get the same shadow length.
                Twists.ShareShadow(p, Shadow.Duration()); // nearby players get the same length
            }
            string line = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, false, "shadow") : null;
            Speak(p, false, string.IsNullOrEmpty(line) ? Lang.T("Тепер тебе ніхто не бачить. Заходь зі спини.") : line);
        }

        /// <summary>
        /// The dome strength follows Hugin's shown trust level, or 1 without him.
        /// </summary>
        private static void DomeAbility(Player p, ItemDrop.ItemData hugin)
        {
            if (!Ready(p, "dome", Lang.T("Хугін ще не відпочив після купола")))
            {
                return;
            }
            if (!Power.Spend(p, false, Power.DomeCost * GiftUp.CostMul("dome")))
            {
                return;
            }

            Cooldown("dome");
            Dome.Raise(p, hugin != null ? Trust.ShownLevel(false, hugin) : 1);
            Animate(p, "cheer");
            string line = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, false, "dome") : null;
            Speak(p, false, string.IsNullOrEmpty(line) ? Lang.T("Стань під крило. Хай чекають.") : line);
        }

        /// <summary>
        /// A fury already burning is refused before any cost.
        /// </summary>
        private static void FuryAbility(Player p)
        {
            if (p.GetSEMan().HaveStatusEffect(Fury.Hash))
            {
                RavenMsg.Center(p, Lang.T("Лють уже палає"), 1);
                return;
            }
            if (!Ready(p, "fury", Lang.T("Мунін ще не охолов")))
            {
                return;
            }
            if (!Power.Spend(p, true, Power.FuryCost * GiftUp.CostMul("fury")))
            {
                return;
            }

            Cooldown("fury");
            Fury.Start(p);
            // The twist hears of the start before the fury is published and its sound plays.
            Twists.FuryStarted();
            Fury.Publish(p);
            Fury.PlaySound(p);
            // The cast gesture only plays when the player is not attacking or drawing a bow;
            // otherwise the effect is played directly.
            if (Animations && !p.InAttack() && !p.IsDrawingBow())
            {
                // The gesture plays only when the player is free; Fury.Gesture comes before the
                // gpower trigger.
                Fury.Gesture();
                Animate(p, "gpower");
            }
            else
            {
                // Busy or without animations, the effect plays directly.
                Fury.PlayFx(p);
            }

            string line = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, true, "fury") : null;
            Speak(p, true, string.IsNullOrEmpty(line) ? Lang.T("РУБАЙ ЇХ, СУКА!") : line);
        }

        /// <summary>
        /// An active wind effect is refused before any cost.
        /// </summary>
        private static void WingsAbility(Player p)
        {
            if (p.GetSEMan().HaveStatusEffect(Wings.Hash))
            {
                RavenMsg.Center(p, Lang.T("Попутний вітер уже несе тебе"), 1);
                return;
            }
            if (!Ready(p, "wings", Lang.T("Мунін ще не відсапався")))
            {
                return;
            }
            if (!Power.Spend(p, true, Power.WingsCost * GiftUp.CostMul("wings")))
            {
                return;
            }

            Cooldown("wings");
            // The effect, its burst, the publish and the twist's flags follow in that order.
            Wings.Start(p);
            WingsFx.Burst(p);
            WingsFx.Publish(p);
            Twists.WindFlags(p, true);
            Animate(p, "challenge");
            string line = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, true, "wings") : null;
            Speak(p, true, string.IsNullOrEmpty(line) ? Lang.T("НОГИ В РУКИ, СУКА!") : line);
        }

        /// <summary>
        /// A heal already running is refused before any cost.
        /// </summary>
        private static void HealAbility(Player p)
        {
            if (p.GetSEMan().HaveStatusEffect(RavenHeal.Hash))
            {
                RavenMsg.Center(p, Lang.T("Мунін уже тебе латає"), 1);
                return;
            }

            // With the twist, a dirty player at full health can still be cleansed.
            bool wash = Twists.Two("heal") && Twists.Dirty(p);
            // Health within half a point of the maximum counts as full, unless washing.
            if (p.GetHealth() >= p.GetMaxHealth() - 0.5f && !wash)
            {
                RavenMsg.Center(p, Grammar.Fix(Lang.T("Ти й так {цілий|ціла}, нема чого латати"), p), 1);
                return;
            }
            if (!Ready(p, "heal", Lang.T("Мунін ще не зібрався з силами")))
            {
                return;
            }
            if (!Power.Spend(p, true, Power.HealCost * GiftUp.CostMul("heal")))
            {
                return;
            }

            // Cleansing comes before the heal starts.
            Cooldown("heal");
            Twists.Cleanse(p);
            RavenHeal.Start(p);
            ShoulderLife.Hug(p);
            Animate(p, "equip_hip");
            string line = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, true, "heal") : null;
            Speak(p, true, string.IsNullOrEmpty(line) ? Lang.T("ЖРИ, НЕ ЗДИХАЙ МЕНІ ТУТ!") : line);
        }

        /// <summary>
        /// Why another gift holds this one off - the flight, the beast, a pair gift or another great
        /// gift - or null.
        /// </summary>
        internal static string GiftBlock(RavenAbility a)
        {
            // Flight first, then beast, pair gifts and great gifts; the first reason found wins.
            string wings = OdinWings.Blocks(a);
            return wings != null ? wings : (Beast.Blocks(a) ?? PairGifts.Blocks(a) ?? GreatBlock(a));
        }

        /// <summary>Which great gift is up right now, or null.</summary>
        internal static string GreatOn()
        {
            // When several are up, flight reports first, then beast, then the pair's gifts.
            if (OdinWings.Flying())
            {
                return "hflight";
            }

            if (Beast.On())
            {
                return "mberserk";
            }

            // The pair's own great gifts count too.
            if (Whirl.On())
            {
                return "pwhirl";
            }

            if (Load.On())
            {
                return "pload";
            }

            if (ClearSky.Mine())
            {
                return "pclear";
            }

            return null;
        }
        /// <summary>
        /// Only gifts in Great can be blocked here; the gift that is up does not block itself, so
        /// pressing it still reaches Ends.
        /// </summary>
        internal static string GreatBlock(RavenAbility a)
        {
            if (a == null || Array.IndexOf(Great, a.Id) < 0)
            {
                return null;
            }

            string on = GreatOn();
            // Names the active gift, or uses its id when RavenAbilities.Find has no entry.
            return on == null || on == a.Id ? null
                : Lang.F("Вже діє «{0}»", RavenAbilities.Find(on) != null ? RavenAbilities.Find(on).Name : on);
        }

        private static void BeastAbility(Player p)
        {
            // Cooldown and power as usual; the beast then starts, followed by the twist's roar.
            if (!Ready(p, "mberserk", Lang.T("Звір ще спить після минулого разу")))
            {
                return;
            }
            if (!Power.Spend(p, true, Power.BeastCost * GiftUp.CostMul("mberserk")))
            {
                return;
            }

            Cooldown("mberserk");
            Beast.Start(p);
            Twists.Roar(p);
            string line = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, true, "beast") : null;
            Speak(p, true, string.IsNullOrEmpty(line) ? Lang.T("ПРОКИДАЙСЯ, ЗВІРЕ! РВИ ЇХ!") : line);
        }

        private static void TameAbility(Player p, ItemDrop.ItemData munin)
        {
            // No power is spent and no cooldown started in this method; only the cooldown is
            // checked before Tame.Begin.
            if (!Ready(p, "mtame", Lang.T("Мунін ще не відійшов від минулої худоби")))
            {
                return;
            }

            Tame.Begin(p, munin);
        }

        private static void DecoyAbility(Player p, ItemDrop.ItemData hugin)
        {
            if (!Ready(p, "hdecoy", Lang.T("Хугін ще не придумав нової витівки")))
            {
                return;
            }

            string note;
            // Targets follow Munin's counterpart Hugin's trust level, or 1; a null pick ends the
            // press with its note and no cost.
            List<Character> pick = Decoy.Targets(p, hugin != null ? Trust.Level(hugin) : 1, out note);
            if (pick == null)
            {
                RavenMsg.Center(p, note, 1);
                return;
            }

            // Power is spent only once targets exist.
            if (!Power.Spend(p, false, Power.DecoyCost * GiftUp.CostMul("hdecoy")))
            {
                return;
            }

            Cooldown("hdecoy");
            Decoy.Begin(p, pick);
            string line = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, false, "hdecoy") : null;
            Speak(p, false, string.IsNullOrEmpty(line) ? Lang.T("Гей, бовдуре! Сюди дивись!") : line);
        }

        private static void FlightAbility(Player p)
        {
            // Cooldown, then power, then flight.
            if (!Ready(p, "hflight", Lang.T("Хугін ще не відпочив після польоту")))
            {
                return;
            }
            if (!Power.Spend(p, false, Power.FlightCost * GiftUp.CostMul("hflight")))
            {
                return;
            }

            Cooldown("hflight");
            OdinWings.Start(p);
            string line = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, false, "hflight") : null;
            Speak(p, false, string.IsNullOrEmpty(line) ? Lang.T("Тримайся за повітря. Злітаємо!") : line);
        }

        private static void WardAbility(Player p, ItemDrop.ItemData munin)
        {
            // A ward already up is refused before any cost.
            if (Ward.Mine())
            {
                RavenMsg.Center(p, Lang.T("Заслона вже стоїть"), 1);
                return;
            }
            if (!Ready(p, "ward", Lang.T("Мунін ще не зібрав рун на нову заслону")))
            {
                return;
            }
            if (!Power.Spend(p, true, Power.WardCost * GiftUp.CostMul("ward")))
            {
                return;
            }

            Cooldown("ward");
            // The ward strength follows Munin's trust level, or 1 without him.
            Ward.Raise(p, munin != null ? Trust.Level(munin) : 1);
            Animate(p, "challenge");
            string line = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, true, "ward") : null;
            Speak(p, true, string.IsNullOrEmpty(line) ? Lang.T("СТОЮ ПЕРЕД ТОБОЮ! ХАЙ ТІЛЬКИ СПРОБУЮТЬ!") : line);
        }

        /// <summary>Shoves a creature away along the given direction.</summary>
        internal static void Push(Player p, Character c, Vector3 d, float force = 80f)
        {
            // A damage hit carrying only push force; the direction is lifted to y 0.3 and
            // normalised, and with skill None and a raise of -2 it should raise no skill.
            HitData hit = new HitData();
            hit.m_point = c.GetCenterPoint();
            hit.m_dir = new Vector3(d.x, 0.3f, d.z).normalized;
            hit.m_pushForce = force;
            hit.m_skill = Skills.SkillType.None; // a shove is not a swing - nothing should level up for it
            hit.m_skillRaiseAmount = -2f;
            hit.SetAttacker(p);
            c.Damage(hit);
        }

        /// <summary>
        /// Cooldown, then power, then the roar, the effect, ending the player's shadow, the wave
        /// and its echo.
        /// </summary>
        private static void Scream(Player p)
        {
            if (!Ready(p, "scream", Lang.T("Мунін ще хрипить після крику")))
            {
                return;
            }
            if (!Power.Spend(p, true, Power.ScreamCost * GiftUp.CostMul("scream")))
            {
                return;
            }

            Cooldown("scream");
            Animate(p, "roar");
            ScreamFx.Play(p);

            // A cast ends the sneak.
            Shadow.Reveal(p, false);
            // Base radius scaled by Munin's trust, scream gear and the gift's power; with all at 1
            // the reach is 6 units.
            float range = ScreamRadius * Trust.Mul(true, 0.05f) * GearFx.ScreamMul() * GiftUp.Power("scream");
            int hit = ScreamWave(p, p.transform.position, range, false);
            // The twist's echo: a second wave after the cast.
            Twists.Echo(p, p.transform.position, range);
            string line = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, true, "scream") : null;
            Speak(p, true, string.IsNullOrEmpty(line) ? Lang.T("ГЕТЬ, СУКИ!") : line);
            // A scream that hit nothing adds a top-left note after the line.
            if (hit == 0)
            {
                p.Message(MessageHud.MessageType.TopLeft, Lang.T("Мунін накричав на порожнечу"), 0, null, false);
            }
        }

        // One shockwave of the scream - used by the cast and by its echo.
        internal static int ScreamWave(Player p, Vector3 at, float reach, bool echo)
        {
            // The echo plays its own caw and gust nova before the wave; the first cast does not.
            if (echo)
            {
                ScreamFx.Caw(p, true, 0.8f, 1f);
                BindFx.Nova(p, "gust", at + Vector3.up, reach, 0.5f);
            }
            int hit = 0;
            List<Character> hurt = new List<Character>();
            foreach (Character c in Character.GetAllCharacters())
            {
                // Only living, untamed enemies that are not players are touched.
                if (c == null || c.IsPlayer() || c.IsDead() || c.IsTamed() || !BaseAI.IsEnemy(p, c))
                {
                    continue;
                }

                Vector3 d = c.transform.position - at;
                if (d.sqrMagnitude > reach * reach)
                {
                    continue;
                }

                // Every enemy in reach staggers, bosses included; the facet adds a shove to
                // non-bosses.
                c.Stagger(d.normalized);
                if (!c.IsBoss() && Facets.On("scream"))
                {
                    Push(p, c, d);
                }

                if (!c.IsBoss())
                {
                    // Only non-bosses go on to be frightened and have their guard broken.
                    hurt.Add(c); // bosses are not frightened
                }

                hit++;
            }

            // After the shove, the fear.
            Fear.Frighten(at, hurt, Fear.ScreamSeconds());
            // Fear uses the scream's length, and then the twist breaks the guard of the same
            // creatures; the count returned includes bosses.
            Twists.BreakGuard(hurt);
            return hit;
        }
    }
}
