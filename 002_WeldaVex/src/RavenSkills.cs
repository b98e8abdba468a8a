/*
 * Runs the raven abilities. Each ability press passes through a fixed chain of checks, then the
 * matching ability method runs. Cooldowns are kept per ability id in two places: in memory
 * (ReadyAt) and in the local player's m_customData under the CooldownKey prefix, so they can be
 * rebuilt when ReadyAt is cleared. Status, UsableNow and Dot repeat most of Use's checks to give
 * the UI a text, a yes/no and a dot state, so a check added to Use usually has to be mirrored in
 * all three. Update runs every frame: each subsystem tick sits in its own try/catch, and a second
 * batch runs only every half second. Scouting is a timed state held in the _scout fields: Hugin
 * leaves, comes back after ScoutAwaySeconds and then pins enemies, ore, dungeons and chests on the
 * minimap. Spoken lines go through Speak, which shows them locally and broadcasts them over the
 * RpcSay routed RPC that OnSay handles.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    internal static class RavenSkills
    {
        /// <summary>
        /// Name of the routed RPC. Register binds OnSay to it and Speak invokes it, so every peer
        /// has to use the same string.
        /// </summary>
        internal const string RpcSay = "RavenWatch_ShoulderSay";
        /// <summary>
        /// OnSay drops any line whose sender position is more than this many units from the local
        /// player.
        /// </summary>
        const float HearRange = 100f;
        /// <summary>
        /// Prefix for cooldown entries saved in m_customData, followed by the ability id (for
        /// example "scout"). ForgetKeptCooldowns removes every key that starts with it.
        /// </summary>
        const string CooldownKey = "RavenWatch_cd_";
        /// <summary>
        /// Return values of Dot. DotNone means nothing applies, DotReady means the ability can fire
        /// or be switched off, DotWait means it is blocked for now or cooling down, and DotWeak
        /// means it is off cooldown but power is short.
        /// </summary>
        internal const int DotNone = 0;
        internal const int DotReady = 1;
        internal const int DotWait = 2;
        internal const int DotWeak = 3;
        /// <summary>
        /// Sound name played through SoundBack.PlayNamed, together with ScoutSoundDelay and
        /// ScoutSoundStretch, when Hugin is sent scouting.
        /// </summary>
        internal const string ScoutSound = "sfx_seeker_overlay";
        /// <summary>
        /// Every pin made by scouting (enemies, ore, dungeons, chests) uses this pin type.
        /// </summary>
        const Minimap.PinType ScoutPin = Minimap.PinType.Shout;

        /// <summary>
        /// Tunable timings in seconds. Each X and XTop pair is passed to Trust.Lerp in
        /// CooldownBase, and GiftUp.CooldownMul is applied afterwards. With the defaults, 2700 s is
        /// 45 minutes.
        /// </summary>
        internal static float FuryCooldown = 2700f;
        internal static float FuryCooldownTop = 1500f;
        internal static float ThoughtCooldown = 5f;
        internal static float MuninThoughtCooldown = 5f;
        internal static float ScoutCooldown = 300f;
        /// <summary>
        /// ScoutSeconds is how long enemy pins keep refreshing after Hugin returns, and
        /// ScoutAwaySeconds is how long he is away. Scout enforces at least 5 s and 2 s. With the
        /// defaults a scout lasts 12 + 30 = 42 seconds.
        /// </summary>
        internal static float ScoutSeconds = 30f;
        internal static float ScoutAwaySeconds = 12f;
        /// <summary>
        /// Base and top radius of map exploration. RevealRadius combines them.
        /// </summary>
        internal static float ScoutRevealRadius = 300f;
        internal static float ScoutRevealRadiusTop = 450f;
        /// <summary>
        /// ScoutOreRadius is the base search radius for ore. ScoutOreMinutes is how long ore,
        /// dungeon and chest pins stay, and is floored at 0.5 minutes when used.
        /// </summary>
        internal static float ScoutOreRadius = 100f;
        internal static float ScoutOreMinutes = 5f;
        /// <summary>
        /// Base radius for enemy pins. MarkEnemies scales it by trust and Norov.
        /// </summary>
        internal static float ScoutEnemyRadius = 100f;
        internal static float ScreamCooldown = 2400f;
        internal static float ScreamCooldownTop = 1500f;
        /// <summary>
        /// Base reach of Munin's scream, multiplied in Scream by trust, gear and GiftUp power.
        /// </summary>
        internal static float ScreamRadius = 6f;
        internal static float LightCooldown = 300f;
        internal static float WingsCooldown = 1200f;
        internal static float WingsCooldownTop = 600f;
        internal static float LeapCooldown = 1800f;
        internal static float LeapCooldownTop = 1440f;
        internal static float ShadowCooldown = 2400f;
        internal static float ShadowCooldownTop = 1200f;
        internal static float DomeCooldown = 600f;
        internal static float DomeCooldownTop = 420f;
        internal static float HealCooldown = 1800f;
        internal static float HealCooldownTop = 600f;
        internal static float WardCooldown = 600f;
        internal static float WardCooldownTop = 600f;
        internal static float FlightCooldown = 1200f;
        internal static float BeastCooldown = 1800f;
        /// <summary>
        /// When false, Animate does nothing, and Fury falls back to PlayFx instead of the gesture.
        /// </summary>
        internal static bool Animations = true;
        internal static float ScoutDungeonRadius = 300f;
        internal static float ScoutDungeonRadiusTop = 450f;
        /// <summary>
        /// Chance read by PassiveSpeaks. At 0.5, about half of all calls return true.
        /// </summary>
        internal static float PassiveTalkChance = 0.5f;
        /// <summary>
        /// Wait between replies from a raven that is not yet active. AsleepThought writes it only
        /// to ReadyAt, so it is never saved to m_customData.
        /// </summary>
        internal static float AsleepThoughtCooldown = 10f;
        internal static float ScoutSoundDelay = 1f;
        internal static float ScoutSoundStretch = 1.4f;
        /// <summary>
        /// Chance that LightAbility speaks a line. At 0.5, about half of the uses are silent.
        /// </summary>
        internal static float LightTalkChance = 0.5f;

        /// <summary>
        /// Private Character field m_zanim, read by reflection. Animate uses it to fire animator
        /// triggers, and skips the trigger when the field was not found.
        /// </summary>
        static readonly FieldInfo ZAnim = AccessTools.Field(typeof(Character), "m_zanim");
        /// <summary>
        /// Ability id mapped to the Time.time at which the ability is ready again. Left fills
        /// entries lazily from the saved m_customData value. Clearing the map makes the next Left
        /// reload from the saved value.
        /// </summary>
        static readonly Dictionary<string, float> ReadyAt = new Dictionary<string, float>();
        /// <summary>
        /// Enemy pins of the current scout. MarkEnemies removes and rebuilds them on every refresh.
        /// </summary>
        static readonly List<Minimap.PinData> Pins = new List<Minimap.PinData>();
        /// <summary>
        /// Ore, dungeon and chest pins share this list, so ClearOre removes them together when
        /// _orePinsUntil passes.
        /// </summary>
        static readonly List<Minimap.PinData> OrePins = new List<Minimap.PinData>();
        /// <summary>
        /// Sprite cache keyed by Character.m_name. Fallback icons are cached too, so each name is
        /// resolved only once.
        /// </summary>
        static readonly Dictionary<string, Sprite> TrophyIcons = new Dictionary<string, Sprite>();
        /// <summary>
        /// Minimap's Explore(Vector3, float), found by reflection. Scout skips the map reveal when
        /// this is null.
        /// </summary>
        static readonly MethodInfo Explore = AccessTools.Method(typeof(Minimap), "Explore", new Type[] { typeof(Vector3), typeof(float) }, null);
        /// <summary>
        /// Step name mapped to the Time.time of its last logged error. Fault uses it to log each
        /// step at most once per 300 seconds.
        /// </summary>
        static readonly Dictionary<string, float> Faulted = new Dictionary<string, float>();

        /// <summary>
        /// Location-name prefix mapped to a display name. DungeonName returns the first entry whose
        /// key is a prefix of the object name, and falls back to a generic name when none matches.
        /// </summary>
        static readonly KeyValuePair<string, string>[] DungeonNames = new KeyValuePair<string, string>[]
        {
            new KeyValuePair<string, string>("SunkenCrypt", Lang.K("затоплений склеп")),
            new KeyValuePair<string, string>("Crypt", Lang.K("поховальна камера")),
            new KeyValuePair<string, string>("TrollCave", Lang.K("печера тролів")),
            new KeyValuePair<string, string>("MountainCave", Lang.K("морозна печера")),
            new KeyValuePair<string, string>("Mistlands_DvergrTownEntrance", Lang.K("заражена шахта")),
            new KeyValuePair<string, string>("Hildir", Lang.K("схованка, яку шукає Гільдір"))
        };

        /// <summary>
        /// Ore prefab-name prefix mapped to the key that must be set before that ore is pinned.
        /// OreKnown uses the first prefix that matches. Ores with no match here are always pinned.
        /// </summary>
        static readonly KeyValuePair<string, string>[] OreBoss = new KeyValuePair<string, string>[]
        {
            new KeyValuePair<string, string>("CopperOre", "defeated_gdking"),
            new KeyValuePair<string, string>("TinOre", "defeated_gdking"),
            new KeyValuePair<string, string>("IronScrap", "defeated_bonemass"),
            new KeyValuePair<string, string>("IronOre", "defeated_bonemass"),
            new KeyValuePair<string, string>("SilverOre", "defeated_dragon"),
            new KeyValuePair<string, string>("BlackMetalScrap", "defeated_goblinking"),
            new KeyValuePair<string, string>("CopperScrap", "defeated_queen"),
            new KeyValuePair<string, string>("Flametal", "defeated_fader")
        };

        /// <summary>
        /// Time.time at which the whole scout ends. Zero means no scout is running, and Update
        /// calls TickScout only while this is above zero.
        /// </summary>
        static float _scoutUntil;
        /// <summary>
        /// Time.time at which Hugin comes back and reports. Until then Scouting() stays true while
        /// Shoulder.HuginAway is set.
        /// </summary>
        static float _scoutBackAt;
        /// <summary>
        /// Player position when the scout was launched. Ore and dungeons are searched around this
        /// point, while enemy pins follow the player's current position.
        /// </summary>
        static Vector3 _scoutFrom;
        /// <summary>
        /// Earliest time of the next enemy-pin refresh. MarkEnemies pushes it one second ahead.
        /// </summary>
        static float _nextPins;
        /// <summary>
        /// Next Time.time at which Update's half-second sync batch runs. Setting it to 0 (SyncSoon,
        /// StrikeAbility) makes the batch run on the next frame.
        /// </summary>
        static float _nextSync;
        /// <summary>
        /// Expiry time for OrePins. Zero means no timer is set, and MarkDungeons and PinChests only
        /// start one in that case.
        /// </summary>
        static float _orePinsUntil;
        /// <summary>
        /// Text summaries built by MarkOre and MarkDungeons and read by Report. Null or empty means
        /// nothing was found.
        /// </summary>
        static string _oreSummary;
        static string _dungeonSummary;
        /// <summary>
        /// Ore search reach set in MarkOre right before the scan. Consider reads it, so it must be
        /// computed before any Consider call.
        /// </summary>
        static float _oreReach;
        /// <summary>
        /// CryptKey icon cached by DungeonIcon. While it stays null, the lookup is tried again on
        /// each call.
        /// </summary>
        static Sprite _dungeonIcon;

        /// <summary>
        /// One ore candidate: the item prefab found in a drop table and the world position of the
        /// rock that would drop it.
        /// </summary>
        sealed class OreFind
        {
            public ItemDrop Item;
            public Vector3 Pos;
        }

        /// <summary>
        /// Passes the base and top reveal radius to Trust.Lerp for Hugin (false) and multiplies the
        /// result by the scout power from GiftUp. For example, a Lerp result of 300 times a power
        /// of 1.2 gives 360.
        /// </summary>
        internal static float RevealRadius()
        {
            return Trust.Lerp(false, ScoutRevealRadius, ScoutRevealRadiusTop) * GiftUp.Power("scout");
        }

        /// <summary>
        /// Same shape as RevealRadius, but for the dungeon and chest search radius.
        /// </summary>
        internal static float DungeonRadius()
        {
            return Trust.Lerp(false, ScoutDungeonRadius, ScoutDungeonRadiusTop) * GiftUp.Power("scout");
        }

        /// <summary>
        /// Bubble time grows with line length: 4 + length/20, clamped to 6..18, and
        /// RavenSpeech.ReadSeconds can raise it further. Examples: 50 characters gives 6.5 s, 300
        /// characters gives 19, clamped to 18, and null gives 4, raised to 6.
        /// </summary>
        static float SaySeconds(string line)
        {
            float byLength = Mathf.Clamp(4f + (line != null ? line.Length : 0) / 20f, 6f, 18f);
            return Mathf.Max(byLength, RavenSpeech.ReadSeconds(line));
        }

        /// <summary>
        /// Zeroing _nextSync makes the next Update run the half-second sync batch at once instead
        /// of waiting.
        /// </summary>
        internal static void SyncSoon()
        {
            _nextSync = 0f;
        }

        /// <summary>
        /// Collects the matching keys first and removes them afterwards, because removing from
        /// m_customData while enumerating its Keys would throw.
        /// </summary>
        static void ForgetKeptCooldowns()
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.m_customData == null)
            {
                return;
            }
            List<string> keys = new List<string>();
            foreach (string key in player.m_customData.Keys)
            {
                if (key.StartsWith(CooldownKey, StringComparison.Ordinal))
                {
                    keys.Add(key);
                }
            }
            foreach (string key in keys)
            {
                player.m_customData.Remove(key);
            }
        }

        /// <summary>
        /// Clears the in-memory cooldowns but not the saved CooldownKey entries, so Left reloads
        /// them later. It also resets every raven subsystem. EndScout and ClearOre run here so that
        /// no scout pins remain.
        /// </summary>
        internal static void Reset()
        {
            ReadyAt.Clear();
            RavenAura.Reset();
            Satiety.Reset();
            RavenPouch.Reset();
            Post.Reset();
            Fury.Reset();
            EndScout();
            ClearOre();
            RavenLight.Reset();
            WingsFx.Reset();
            Fear.Reset();
            Decoy.Reset();
            LastChance.Reset();
            Leap.Reset();
            Dome.Reset();
            Ward.Reset();
            OdinWings.Reset();
            Beast.Reset();
            PlayerAnims.Reset();
            Strike.ResetFights();
            Marks.Reset();
            RavenFx.Forget();
            Shadow.Reset();
            Shadow.ResetLook();
            RavenBook.Close();
            Perks.Forget();
            Power.Reset();
            Shoulder.Reset();
        }

        /// <summary>
        /// Handles an ability press. A toggle that is already running is switched off first.
        /// Otherwise the press goes through the blocking checks in a fixed order, each of which
        /// shows a centre message and returns, and the matching ability method runs last.
        /// </summary>
        internal static void Use(RavenAbility ability)
        {
            Player player = Player.m_localPlayer;
            Plugin plugin = Plugin.Instance;
            if (ability == null || ability.Passive || player == null || plugin == null || player.IsDead())
            {
                return;
            }
            // The three toggles are checked before GiftBlock and all other checks, so a running
            // light, flight or beast can always be switched off.
            if (ability.Id == "light" && RavenLight.On(player))
            {
                RavenLight.Stop(player);
                return;
            }
            if (ability.Id == "hflight" && OdinWings.Flying())
            {
                OdinWings.Sink(player);
                return;
            }
            if (ability.Id == "mberserk" && Beast.On())
            {
                Beast.End(player, false);
                return;
            }
            string block = GiftBlock(ability);
            if (block != null)
            {
                RavenMsg.Center(player, block, 1);
                return;
            }
            // Fills both ravens at once. Hugin or Munin is then picked by the ability's Munin
            // flag, and the matching item is passed on to the strike, dome, ward and decoy
            // abilities.
            ItemDrop.ItemData hugin, munin;
            RavenItem.Worn(player, out hugin, out munin);
            ItemDrop.ItemData raven = ability.Munin ? munin : hugin;
            if (raven == null)
            {
                RavenMsg.Center(player, Lang.F("{0} зараз не на тобі", new object[] { Plugin.RavenName(ability.Munin) }), 1);
                return;
            }
            if (!Shoulder.Arrived(player, ability.Munin))
            {
                RavenMsg.Center(player, Lang.F("{0} ще летить до тебе", new object[] { Plugin.RavenName(ability.Munin) }), 1);
                return;
            }
            // Pressing decoy while the decoy is out recalls it. This comes before the check below,
            // which would otherwise refuse every Hugin ability while the decoy runs.
            if (ability.Id == "hdecoy" && Decoy.Mine())
            {
                Decoy.Recall(player);
                return;
            }
            if (!ability.Munin && Decoy.Mine())
            {
                RavenMsg.Center(player, Lang.T("Хугін дражнить ворога — зараз повернеться"), 1);
                return;
            }
            if (Strike.Busy(player, ability.Munin))
            {
                RavenMsg.Center(player, Lang.F("{0} в атаці — зараз повернеться", new object[] { Plugin.RavenName(ability.Munin) }), 1);
                return;
            }
            if (!ability.Munin && Scouting())
            {
                RavenMsg.Center(player, Lang.F("Хугін на розвідці.\nПовернеться за {0}.", new object[] { RavenAbilities.Span(ScoutLeft()) }), 1);
                return;
            }
            // While Hugin holds the dome, pressing dome again lowers it. Any other Hugin ability
            // is refused with a hint.
            if (!ability.Munin && Dome.Mine())
            {
                if (ability.Id == "dome")
                {
                    Dome.Lower();
                    Animate(player, "comehere");
                    DomeSay("dome_back", Lang.T("Склав крила. Тепер знову разом."));
                    return;
                }
                RavenMsg.Center(player, Lang.T("Хугін тримає над тобою купол.\nНатисни «Під крилом» ще раз — і він повернеться."), 1);
                return;
            }
            if (Trust.Away(raven))
            {
                RavenMsg.Center(player, Trust.AwayText(ability.Munin, raven), 1);
                return;
            }
            // A raven that is not yet active still answers the two thought abilities, through
            // AsleepThought, which costs no power.
            if (!Trust.Active(raven) && (ability.Id == "thought" || ability.Id == "mthought"))
            {
                AsleepThought(player, ability.Munin);
                return;
            }
            // The unlock level is checked only for an active raven. An inactive raven falls
            // through to the wake-up message below.
            if (Trust.Active(raven) && !RavenAbilities.Unlocked(ability))
            {
                RavenMsg.Center(player, Lang.F("{0}: відкриється на {1}-му рівні довіри", new object[] { ability.Name, RavenAbilities.UnlockLevel(ability) }), 1);
                return;
            }
            if (!Trust.Active(raven))
            {
                RavenMsg.Center(player, ability.Munin
                    ? Lang.F("Мунін спить і клав на тебе.\nНеси {0} до каменів.", new object[] { Trust.WakeText() })
                    : Lang.F("Хугін спить і тебе не чує.\nПринеси {0} до каменів.", new object[] { Trust.WakeText() }), 1);
                return;
            }
            // A non-null quirk text blocks the ability. For scout, SaySleepy is also called when
            // Quirks.Sulk returns null.
            string quirk = Quirks.Blocks(player, ability.Munin, ability.Id);
            if (quirk != null)
            {
                RavenMsg.Center(player, quirk + ".", 1);
                if (ability.Id == "scout" && Quirks.Sulk(player, ability.Munin) == null)
                {
                    Quirks.SaySleepy(player, ability.Munin);
                }
                return;
            }
            // An exception from any ability shows a generic failure message and is logged.
            // Whatever the ability had already done before throwing, such as spending power or
            // starting its cooldown, is not undone.
            try
            {
                // An id not listed here does nothing.
                switch (ability.Id)
                {
                    case "thought":
                        Thought(plugin, player, false);
                        break;
                    case "mthought":
                        Thought(plugin, player, true);
                        break;
                    case "scout":
                        Scout(player);
                        break;
                    case "light":
                        LightAbility(player);
                        break;
                    case "leap":
                        LeapAbility(player);
                        break;
                    case "shadow":
                        ShadowAbility(player);
                        break;
                    case "dome":
                        DomeAbility(player, hugin);
                        break;
                    case "hstrike":
                        StrikeAbility(player, false, hugin);
                        break;
                    case "mstrike":
                        StrikeAbility(player, true, munin);
                        break;
                    case "scream":
                        Scream(player);
                        break;
                    case "fury":
                        FuryAbility(player);
                        break;
                    case "wings":
                        WingsAbility(player);
                        break;
                    case "heal":
                        HealAbility(player);
                        break;
                    case "ward":
                        WardAbility(player, munin);
                        break;
                    case "hflight":
                        FlightAbility(player);
                        break;
                    case "hdecoy":
                        DecoyAbility(player, hugin);
                        break;
                    case "mberserk":
                        BeastAbility(player);
                        break;
                }
            }
            catch (Exception e)
            {
                RavenMsg.Center(player, Lang.F("{0}: щось пішло не так, дар не вдався.", new object[] { ability.Name }), 1);
                plugin.LogError("Gift " + ability.Id + " failed: " + e);
            }
        }

        /// <summary>
        /// Builds the coloured rich-text status line for one ability. Gold marks something running
        /// or ready to toggle, red marks a block, and grey marks a stub. The checks run roughly in
        /// Use's order, and the first that matches decides the text.
        /// </summary>
        internal static string Status(RavenAbility ability)
        {
            if (ability.Id == "light" && RavenLight.On(Player.m_localPlayer))
            {
                return Lang.T("<color=#FFD54F><b>світляк світить · натисни, щоб погасити</b></color>");
            }
            if (ability.Id == "mberserk" && Beast.On())
            {
                return Lang.F("<color=#FFD54F><b>звір лютує · ще {0} · натисни, щоб вгамувати · потім втома</b></color>", new object[] { RavenAbilities.Span(Beast.Left()) });
            }
            if (ability.Id == "hflight" && OdinWings.Flying())
            {
                string flight = OdinWings.Sinking()
                    ? Lang.T("опускаєшся")
                    : OdinWings.OnGround()
                        ? Lang.F("на землі · пробіл — злетіти · ще {0} · натисни, щоб завершити", new object[] { RavenAbilities.Span(OdinWings.Left()) })
                        : Lang.F("летиш · ще {0} · натисни, щоб сісти", new object[] { RavenAbilities.Span(OdinWings.Left()) });
                return "<color=#FFD54F><b>" + flight + "</b></color>";
            }
            if (GiftBlock(ability) != null)
            {
                // The block label depends on OdinWings.InAir() only, whichever of OdinWings or
                // Beast actually caused the block.
                return "<color=#FF5A5A><b>" + (OdinWings.InAir() ? Lang.T("не в польоті") : Lang.T("не з крилами Одіна")) + "</b></color>";
            }
            if (!ability.Passive)
            {
                string quirk = Quirks.Blocks(Player.m_localPlayer, ability.Munin, ability.Id);
                if (quirk != null)
                {
                    return "<color=#FF5A5A><b>" + quirk + "</b></color>";
                }
            }
            // A worn raven that has not yet reached the shoulder reports that it is flying in
            // before any decoy, strike or scout state.
            if (Trust.Worn(ability.Munin) != null && !Shoulder.Arrived(Player.m_localPlayer, ability.Munin))
            {
                return Lang.T("<color=#FF5A5A><b>летить до тебе</b></color>");
            }
            ItemDrop.ItemData worn = Trust.Worn(ability.Munin);
            if (!ability.Munin && Decoy.Mine())
            {
                if (ability.Id != "hdecoy")
                {
                    return Lang.T("<color=#FF5A5A><b>Хугін дражнить ворога</b></color>");
                }
                return Lang.F("<color=#FFD54F><b>дражнить ворога · ще {0} · натисни, щоб повернути</b></color>", new object[] { RavenAbilities.Span(Decoy.Left()) });
            }
            if (Strike.Busy(Player.m_localPlayer, ability.Munin))
            {
                return Lang.T("<color=#FF5A5A><b>в атаці · зараз повернеться</b></color>");
            }
            if (!ability.Munin && Scouting())
            {
                return Lang.F("<color=#FF5A5A><b>на розвідці · повернеться за {0}</b></color>", new object[] { RavenAbilities.Span(ScoutLeft()) });
            }
            if (ability.Id == "ward" && Ward.Mine())
            {
                // The charge text appears only when Ward allows more than one charge. Any count
                // other than 3 or 2 reads as one hit.
                string charges = "";
                if (Ward.MaxCharges() > 1)
                {
                    string hits = Ward.Charges() == 3 ? Lang.T("три удари") : Ward.Charges() == 2 ? Lang.T("два удари") : Lang.T("один удар");
                    charges = Lang.F(", витримає ще {0}", new object[] { hits });
                }
                return Lang.F("<color=#FFD54F><b>заслона стоїть · ще {0}{1}</b></color>", new object[] { RavenAbilities.Span(Ward.Left()), charges });
            }
            if (!ability.Munin && Dome.Mine())
            {
                if (ability.Id != "dome")
                {
                    return Lang.T("<color=#FF5A5A><b>Хугін тримає купол</b></color>");
                }
                return Lang.T("<color=#FFD54F><b>купол стоїть · натисни, щоб повернути Хугіна</b></color>");
            }
            if (RavenAbilities.Stub(ability))
            {
                return Lang.T("<color=#9a9a9a>ще в роботі</color>");
            }
            // Three wordings: on a perch with no away time left, only the return text is shown;
            // when away on "post", only the away word is shown; otherwise both are joined.
            if (worn != null && Trust.Away(worn))
            {
                string away;
                if (Perches.On(worn) && Trust.AwayLeft(worn) <= 0f)
                {
                    away = Trust.BackIn(worn);
                }
                else if (Trust.AwayWhy(worn) == "post")
                {
                    away = Trust.AwayWord(ability.Munin, worn);
                }
                else
                {
                    away = Trust.AwayWord(ability.Munin, worn) + ", " + Trust.BackIn(worn);
                }
                return "<color=#FF5A5A><b>" + away + "</b></color>";
            }
            // Abilities for which Loyal.Is returns true show no power cost, only the passive
            // readiness text.
            if (Loyal.Is(ability))
            {
                if (!RavenAbilities.Unlocked(ability))
                {
                    return RavenAbilities.LockedText(ability);
                }
                return Lang.F("без сили · {0}", new object[] { RavenAbilities.PassiveReady(ability) });
            }
            if (ability.Passive)
            {
                if (!RavenAbilities.Unlocked(ability))
                {
                    return RavenAbilities.LockedText(ability);
                }
                return Lang.F("−{0} сили{1} (є {2}) · {3}", new object[] { Mathf.RoundToInt(ability.Cost()), Satiety.CostNote(ability.Munin), Power.Current(ability.Munin), RavenAbilities.PassiveReady(ability) });
            }
            bool thought = ability.Id == "thought" || ability.Id == "mthought";
            // For an inactive raven, thoughts show the separate asleep cooldown, and every other
            // ability shows the wake-up hint.
            if (worn != null && !Trust.Active(worn))
            {
                if (thought)
                {
                    return Lang.F("без сили, ворон ще чужий · {0}", new object[] { RavenAbilities.ReadyMark(Left(AsleepId(ability.Munin)), Lang.T("готовий")) });
                }
                return "<color=#FF5A5A><b>" + (ability.Munin ? Lang.T("Мунін спить і клав на тебе — спершу обряд") : Lang.T("Хугін спить — дар відкриється після обряду")) + "</b></color>";
            }
            if (!RavenAbilities.Unlocked(ability))
            {
                return RavenAbilities.LockedText(ability);
            }
            float left = Left(ability.Id);
            string cost = Lang.F("−{0} сили{1} (є {2}) · ", new object[] { Mathf.RoundToInt(ability.Cost()), Satiety.CostNote(ability.Munin), Power.Current(ability.Munin) });
            // A power shortage is shown only once the cooldown has run out. Power is compared with
            // the rounded cost, so a cost of 12.6 needs 13.
            if (left <= 0f && Power.Current(ability.Munin) < Mathf.RoundToInt(ability.Cost()))
            {
                return cost + "<color=#FF5A5A><b>" + (ability.Munin ? Lang.T("бракує сили — йди когось убий") : Lang.T("бракує сили — дай Хугіну перепочити")) + "</b></color>";
            }
            return cost + RavenAbilities.ReadyMark(left, Lang.T("готовий"));
        }

        /// <summary>
        /// Yes/no form of the same checks, used to tell whether pressing now would do something. A
        /// running light or beast is always usable so it can be switched off, and flight is usable
        /// unless it is already sinking.
        /// </summary>
        internal static bool UsableNow(RavenAbility ability)
        {
            if (ability == null || ability.Passive)
            {
                return false;
            }
            if (ability.Id == "light" && RavenLight.On(Player.m_localPlayer))
            {
                return true;
            }
            if (ability.Id == "hflight" && OdinWings.Flying())
            {
                return !OdinWings.Sinking();
            }
            if (ability.Id == "mberserk" && Beast.On())
            {
                return true;
            }
            if (GiftBlock(ability) != null)
            {
                return false;
            }
            ItemDrop.ItemData worn = Trust.Worn(ability.Munin);
            // Unlike Use, an unworn, away or stub ability is rejected here before the shoulder
            // check.
            if (worn == null || Trust.Away(worn) || RavenAbilities.Stub(ability))
            {
                return false;
            }
            if (!Shoulder.Arrived(Player.m_localPlayer, ability.Munin))
            {
                return false;
            }
            if (Strike.Busy(Player.m_localPlayer, ability.Munin))
            {
                return false;
            }
            if (!ability.Munin && Scouting())
            {
                return false;
            }
            // While Hugin holds the dome, only dome itself stays usable, so it can be lowered.
            if (!ability.Munin && Dome.Mine())
            {
                return ability.Id == "dome";
            }
            if (Quirks.Blocks(Player.m_localPlayer, ability.Munin, ability.Id) != null)
            {
                return false;
            }
            bool thought = ability.Id == "thought" || ability.Id == "mthought";
            if (!Trust.Active(worn))
            {
                // An inactive raven can only do thoughts, and only once the asleep cooldown for
                // that raven (AsleepId) has passed.
                return thought && Left(AsleepId(ability.Munin)) <= 0f;
            }
            // An active raven needs the ability unlocked, its cooldown at or below zero, and
            // current power of at least the rounded cost.
            return RavenAbilities.Unlocked(ability) && Left(ability.Id) <= 0f && Power.Current(ability.Munin) >= Mathf.RoundToInt(ability.Cost());
        }

        /// <summary>
        /// Reports why a raven is off the shoulder. The first matching reason wins, in this order:
        /// strike, Orders, scouting (Hugin only), dome (Hugin only). Returns true when why is set.
        /// </summary>
        internal static bool OffShoulder(Player p, bool munin, out string why)
        {
            why = null;
            // The null check on p covers only the Strike call. Orders.Busy and BusyText receive p
            // as given.
            if (p != null && Strike.Busy(p, munin))
            {
                why = Lang.T("в атаці");
            }
            else if (Orders.Busy(p, munin))
            {
                why = Orders.BusyText(p, munin);
            }
            else if (!munin && Scouting())
            {
                why = Lang.F("на розвідці, ще {0}", new object[] { RavenAbilities.Span(ScoutLeft()) });
            }
            else if (!munin && Dome.Mine())
            {
                why = Lang.T("тримає купол");
            }
            return why != null;
        }

        /// <summary>
        /// Reduces the ability state to one of the Dot constants. Running toggles count as ready,
        /// and a missing, away, inactive or locked raven gives DotNone before any busy state is
        /// checked.
        /// </summary>
        internal static int Dot(RavenAbility ability)
        {
            if (ability == null || ability.Passive || RavenAbilities.Stub(ability))
            {
                return DotNone;
            }
            if (ability.Id == "light" && RavenLight.On(Player.m_localPlayer))
            {
                return DotReady;
            }
            if (ability.Id == "hflight" && OdinWings.Flying())
            {
                return DotReady;
            }
            if (ability.Id == "mberserk" && Beast.On())
            {
                return DotReady;
            }
            if (GiftBlock(ability) != null)
            {
                return DotWait;
            }
            if (Trust.Worn(ability.Munin) != null && !Shoulder.Arrived(Player.m_localPlayer, ability.Munin))
            {
                return DotWait;
            }
            ItemDrop.ItemData worn = Trust.Worn(ability.Munin);
            if (worn == null || Trust.Away(worn) || !Trust.Active(worn) || !RavenAbilities.Unlocked(ability))
            {
                return DotNone;
            }
            if (Strike.Busy(Player.m_localPlayer, ability.Munin))
            {
                return DotWait;
            }
            if (Quirks.Blocks(Player.m_localPlayer, ability.Munin, ability.Id) != null)
            {
                return DotWait;
            }
            if (!ability.Munin && Scouting())
            {
                return DotWait;
            }
            if (!ability.Munin && Dome.Mine())
            {
                return ability.Id == "dome" ? DotReady : DotWait;
            }
            // Any cooldown left gives DotWait. Otherwise power decides between ready and weak.
            if (Left(ability.Id) > 0f)
            {
                return DotWait;
            }
            if (Power.Current(ability.Munin) >= Mathf.RoundToInt(ability.Cost()))
            {
                return DotReady;
            }
            return DotWeak;
        }

        /// <summary>
        /// Clears cooldowns in memory and in m_customData, as well as the cooldowns and feeding,
        /// away and seat state of the other subsystems, so every ability is ready at once.
        /// </summary>
        internal static void ResetCooldowns()
        {
            ReadyAt.Clear();
            ForgetKeptCooldowns();
            LastChance.ResetCooldown();
            BloodFury.ResetCooldown();
            WeakPassive.ResetCooldown();
            Trust.ResetFeeding();
            Trust.ResetAway();
            RavenSeat.Reset(Player.m_localPlayer);
        }

        /// <summary>
        /// Joins every active ability's name and remaining time, then appends LastChance and
        /// BloodFury status. Calling Left here also creates any missing ReadyAt entries.
        /// </summary>
        internal static string CooldownReport()
        {
            List<string> parts = new List<string>();
            foreach (RavenAbility ability in RavenAbilities.All)
            {
                if (!ability.Passive)
                {
                    float left = Left(ability.Id);
                    parts.Add(ability.Name + " " + (left <= 0f ? Lang.T("готова") : RavenAbilities.Span(left)));
                }
            }
            return Lang.F("Перезарядки: {0}. Останній шанс: {1}. Кривава лють: {2}", new object[] { string.Join(", ", parts.ToArray()), LastChance.Status(), BloodFury.Status() });
        }

        /// <summary>
        /// Public entry to Left.
        /// </summary>
        internal static float LeftOf(string id)
        {
            return Left(id);
        }

        /// <summary>
        /// Remaining seconds for an id. The first call seeds ReadyAt from the saved value via
        /// WorldTime.Left, with negatives floored to 0. Later calls never re-read m_customData
        /// until ReadyAt is cleared. The result turns negative once the time has passed, which is
        /// why callers test &lt;= 0. Example: saved 120 at Time.time 50 gives readyAt 170, and at
        /// time 200 it returns -30.
        /// </summary>
        static float Left(string id)
        {
            float readyAt;
            if (!ReadyAt.TryGetValue(id, out readyAt))
            {
                Player player = Player.m_localPlayer;
                float kept = player != null ? WorldTime.Left(player.m_customData, CooldownKey + id) : 0f;
                readyAt = Time.time + Mathf.Max(0f, kept);
                ReadyAt[id] = readyAt;
            }
            return readyAt - Time.time;
        }

        /// <summary>
        /// Base cooldown times GiftUp's multiplier for the id, rounded to whole seconds. For
        /// example, 600 × 0.85 gives 510.
        /// </summary>
        internal static float CooldownSeconds(string id)
        {
            return Mathf.Round(CooldownBase(id) * GiftUp.CooldownMul(id));
        }

        /// <summary>
        /// Base cooldown per ability id. The first bool passed to Trust is false for Hugin's
        /// abilities and true for Munin's. Thoughts are floored at 1 s before Trust.Sooner. Ids not
        /// listed get 5 s.
        /// </summary>
        static float CooldownBase(string id)
        {
            switch (id)
            {
                case "thought":
                    return Trust.Sooner(false, Mathf.Max(1f, ThoughtCooldown));
                case "mthought":
                    return Trust.Sooner(true, Mathf.Max(1f, MuninThoughtCooldown));
                case "scout":
                    return Trust.Sooner(false, ScoutCooldown);
                case "light":
                    return Trust.Sooner(false, LightCooldown);
                case "leap":
                    return Trust.RoundTime(Trust.Lerp(false, LeapCooldown, LeapCooldownTop));
                case "shadow":
                    return Trust.RoundTime(Trust.Lerp(false, ShadowCooldown, ShadowCooldownTop));
                case "dome":
                    // Dome, heal and ward are also scaled by GearFx.GuardCooldownMul for the
                    // matching raven, and strikes by Norov and GearFx for the worn item.
                    return Trust.RoundTime(Trust.Lerp(false, DomeCooldown, DomeCooldownTop) * GearFx.GuardCooldownMul(false));
                case "hstrike":
                    return Trust.Sooner(false, Strike.HuginCooldown * Norov.CooldownMul(Trust.Worn(false)) * GearFx.StrikeCooldownMul(Trust.Worn(false)));
                case "mstrike":
                    return Trust.Sooner(true, Strike.MuninCooldown * Norov.CooldownMul(Trust.Worn(true)) * GearFx.StrikeCooldownMul(Trust.Worn(true)));
                case "scream":
                    return Trust.RoundTime(Trust.Lerp(true, ScreamCooldown, ScreamCooldownTop));
                case "fury":
                    return Trust.RoundTime(Trust.Lerp(true, FuryCooldown, FuryCooldownTop));
                case "wings":
                    return Trust.RoundTime(Trust.Lerp(true, WingsCooldown, WingsCooldownTop));
                case "heal":
                    return Trust.RoundTime(Trust.Lerp(true, HealCooldown, HealCooldownTop) * GearFx.GuardCooldownMul(true));
                case "hflight":
                    return Trust.RoundTime(FlightCooldown);
                case "hdecoy":
                    // Decoy interpolates from its own unlock level through Trust.LerpFrom instead
                    // of Trust.Lerp.
                    return Trust.RoundTime(Trust.LerpFrom(false, RavenAbilities.UnlockLevel(RavenAbilities.Find("hdecoy")), Decoy.Cooldown, Decoy.CooldownTop));
                case "mberserk":
                    return Trust.RoundTime(BeastCooldown);
                case "ward":
                    return Trust.RoundTime(Trust.Lerp(true, WardCooldown, WardCooldownTop) * GearFx.GuardCooldownMul(true));
                default:
                    return 5f;
            }
        }

        /// <summary>
        /// Extends the cooldown: the time still left (floored at 0) plus the extra seconds, written
        /// to both stores. Example: 40 s left + 60 gives 100. On a ready ability with -30 left, 60
        /// gives 60.
        /// </summary>
        internal static void Delay(string id, float seconds)
        {
            float left = Mathf.Max(0f, Left(id)) + Mathf.Max(0f, seconds);
            ReadyAt[id] = Time.time + left;
            Player player = Player.m_localPlayer;
            if (player != null)
            {
                WorldTime.Set(player.m_customData, CooldownKey + id, left);
            }
        }

        /// <summary>
        /// Takes a share of the full cooldown (share clamped to 0..1, cooldown at least 1 s) off
        /// the time left, floored at 0. Example: cooldown 600, 120 s left, share 0.5 gives 120 -
        /// 300 = -180, stored as 0, so the ability is ready at once.
        /// </summary>
        internal static void LetOff(string id, float share)
        {
            float left = Left(id) - Mathf.Max(1f, CooldownSeconds(id)) * Mathf.Clamp01(share);
            ReadyAt[id] = Time.time + Mathf.Max(0f, left);
            Player player = Player.m_localPlayer;
            if (player != null)
            {
                WorldTime.Set(player.m_customData, CooldownKey + id, Mathf.Max(0f, left));
            }
        }

        /// <summary>
        /// Starts the full cooldown, at least 1 s. The remaining seconds, not a timestamp, are
        /// written to m_customData through WorldTime.Set, and Left later reads them back through
        /// WorldTime.Left.
        /// </summary>
        static void Cooldown(string id)
        {
            float seconds = Mathf.Max(1f, CooldownSeconds(id));
            ReadyAt[id] = Time.time + seconds;
            Player player = Player.m_localPlayer;
            if (player != null)
            {
                WorldTime.Set(player.m_customData, CooldownKey + id, seconds);
            }
        }

        /// <summary>
        /// Binds OnSay to RpcSay and lets each subsystem register its own handlers.
        /// ZRoutedRpc.instance is used without a null check, so this has to run after the RPC
        /// system exists.
        /// </summary>
        internal static void Register()
        {
            ZRoutedRpc.instance.Register<ZPackage>(RpcSay, new Action<long, ZPackage>(OnSay));
            RavenTalk.Register();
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
            Decoy.Register();
            Champions.Register();
            Facets.Register();
            ErrandNet.Register();
            Post.Register();
            RavenAura.Register();
            Dome.Register();
            Ward.Register();
            OdinWings.Register();
            Beast.Register();
            PlayerAnims.Register();
            Strike.Register();
            Marks.Register();
        }

        /// <summary>
        /// Logs a failed Update step by name. The first failure is always logged, and repeats of
        /// the same step within 300 s are dropped, so a step that fails every frame does not flood
        /// the log.
        /// </summary>
        static void Fault(string step, Exception e)
        {
            float lastAt;
            if (Faulted.TryGetValue(step, out lastAt) && Time.time - lastAt < 300f)
            {
                return;
            }
            Faulted[step] = Time.time;
            if (Plugin.Instance != null)
            {
                Plugin.Instance.LogError("Raven update step " + step + " failed (the rest goes on): " + e);
            }
        }

        /// <summary>
        /// Frame loop. Player-independent ticks run first, then the scout and ore timers, then
        /// ticks that need the local player, then a batch limited to once every 0.5 s. Each call
        /// has its own try, so one failing step does not stop the rest.
        /// </summary>
        internal static void Update(Plugin plugin)
        {
            try { RavenItem.TickIcons(); } catch (Exception e) { Fault("RavenItem.TickIcons", e); }
            try { Shoulder.Tick(); } catch (Exception e) { Fault("Shoulder.Tick", e); }
            try { Slow.Frame(); } catch (Exception e) { Fault("Slow.Frame", e); }
            try { RavenLight.Tick(); } catch (Exception e) { Fault("RavenLight.Tick", e); }
            try { WingsFx.Tick(); } catch (Exception e) { Fault("WingsFx.Tick", e); }
            try { RavenBook.Update(); } catch (Exception e) { Fault("RavenBook.Update", e); }
            try { Facets.Frame(); } catch (Exception e) { Fault("Facets.Frame", e); }
            try { RavenKeys.Update(); } catch (Exception e) { Fault("RavenKeys.Update", e); }
            try { DropLook.Tick(); } catch (Exception e) { Fault("DropLook.Tick", e); }
            try { Shadow.TickOthers(); } catch (Exception e) { Fault("Shadow.TickOthers", e); }
            try { Dome.Tick(); } catch (Exception e) { Fault("Dome.Tick", e); }
            try { Ward.Tick(); } catch (Exception e) { Fault("Ward.Tick", e); }
            try { OdinWings.Tick(); } catch (Exception e) { Fault("OdinWings.Tick", e); }
            try { Decoy.Tick(); } catch (Exception e) { Fault("Decoy.Tick", e); }
            try { Beast.Tick(); } catch (Exception e) { Fault("Beast.Tick", e); }
            try { PlayerAnims.Tick(); } catch (Exception e) { Fault("PlayerAnims.Tick", e); }
            try { Marks.Tick(); } catch (Exception e) { Fault("Marks.Tick", e); }
            try
            {
                if (_scoutUntil > 0f)
                {
                    TickScout();
                }
            }
            catch (Exception e) { Fault("TickScout", e); }
            try
            {
                // Ore, dungeon and chest pins are removed once their timer runs out, whether or
                // not a scout is still running.
                if (_orePinsUntil > 0f && Time.time >= _orePinsUntil)
                {
                    ClearOre();
                }
            }
            catch (Exception e) { Fault("ClearOre", e); }

            // Everything below needs a local player.
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            try { Leap.Tick(player); } catch (Exception e) { Fault("Leap.Tick", e); }
            try { Shadow.Tick(player); } catch (Exception e) { Fault("Shadow.Tick", e); }
            try { WeakPassive.Tick(player); } catch (Exception e) { Fault("WeakPassive.Tick", e); }

            // Ravens are read before the throttle but are used only by the sync batch below it.
            ItemDrop.ItemData hugin, munin;
            RavenItem.Worn(player, out hugin, out munin);
            if (Time.time < _nextSync)
            {
                return;
            }
            // Throttles the batch to twice per second. SyncSoon and StrikeAbility reset _nextSync
            // to run it early.
            _nextSync = Time.time + 0.5f;
            try { RavenItem.KeepSingle(player); } catch (Exception e) { Fault("RavenItem.KeepSingle", e); }
            try { Perks.Sync(player); } catch (Exception e) { Fault("Perks.Sync", e); }
            try { Power.Tick(player); } catch (Exception e) { Fault("Power.Tick", e); }
            try { Perks.ShoulderName(player); } catch (Exception e) { Fault("Perks.ShoulderName", e); }
            try { Strike.Watch(player); } catch (Exception e) { Fault("Strike.Watch", e); }
            try { Perches.Tick(player); } catch (Exception e) { Fault("Perches.Tick", e); }
            try
            {
                // A raven counts as present only when worn and not away. The trust level of a
                // missing raven is sent as 0.
                Shoulder.Publish(player,
                    hugin != null && !Trust.Away(hugin),
                    munin != null && !Trust.Away(munin),
                    hugin != null ? Trust.ShownLevel(false, hugin) : 0,
                    munin != null ? Trust.ShownLevel(true, munin) : 0);
            }
            catch (Exception e) { Fault("Shoulder.Publish", e); }
            try { RavenLight.Publish(player); } catch (Exception e) { Fault("RavenLight.Publish", e); }
            try { WingsFx.Publish(player); } catch (Exception e) { Fault("WingsFx.Publish", e); }
            try { Shadow.Publish(player); } catch (Exception e) { Fault("Shadow.Publish", e); }
            try { Fury.Publish(player); } catch (Exception e) { Fault("Fury.Publish", e); }
            try { Outfits.Publish(player, hugin, munin); } catch (Exception e) { Fault("Outfits.Publish", e); }
            try { RavenWear.Publish(player, hugin, munin); } catch (Exception e) { Fault("RavenWear.Publish", e); }
            try { Norov.Publish(player, hugin, munin); } catch (Exception e) { Fault("Norov.Publish", e); }
            try { Voice.Publish(player, hugin, munin); } catch (Exception e) { Fault("Voice.Publish", e); }
            try { Gossip.Publish(player, hugin, munin); } catch (Exception e) { Fault("Gossip.Publish", e); }
            try { RavenSeat.Tick(player); } catch (Exception e) { Fault("RavenSeat.Tick", e); }
            try { Loyal.Tick(player); } catch (Exception e) { Fault("Loyal.Tick", e); }
            try { RavenTalk.Tick(player); } catch (Exception e) { Fault("RavenTalk.Tick", e); }
            try { EmoteTalk.Tick(player); } catch (Exception e) { Fault("EmoteTalk.Tick", e); }
            try { CrossTalk.Tick(player); } catch (Exception e) { Fault("CrossTalk.Tick", e); }
            try { Nicks.Tick(player); } catch (Exception e) { Fault("Nicks.Tick", e); }
            try { Trust.Tick(player); } catch (Exception e) { Fault("Trust.Tick", e); }
            try { Backup.Tick(player); } catch (Exception e) { Fault("Backup.Tick", e); }
            try { MuninDeeds.Tick(player); } catch (Exception e) { Fault("MuninDeeds.Tick", e); }
            try { Cozy.Tick(player); } catch (Exception e) { Fault("Cozy.Tick", e); }
        }

        /// <summary>
        /// Returns true when the cooldown has run out. Otherwise it shows the wait message with the
        /// remaining time. It never starts a cooldown itself.
        /// </summary>
        static bool Ready(Player p, string id, string what)
        {
            float left = Left(id);
            if (left <= 0f)
            {
                return true;
            }
            RavenMsg.Center(p, Lang.F("{0}. Зачекай {1}", new object[] { what, RavenAbilities.Span(left) }), 1);
            return false;
        }

        /// <summary>
        /// Three names fire as animator triggers through m_zanim, and only while the player is
        /// neither attacking nor drawing a bow. Every other name starts as an emote. Failures are
        /// logged and never rethrown.
        /// </summary>
        static void Animate(Player p, string what)
        {
            if (!Animations || p == null || string.IsNullOrEmpty(what))
            {
                return;
            }
            try
            {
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
                    EmoteTalk.OursUntil = Time.time + 1f;
                    p.StartEmote(what, true);
                }
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null)
                {
                    Plugin.Instance.Log("Raven ability gesture failed: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Public entry into Speak for code outside this class.
        /// </summary>
        internal static void SayFromShoulder(Player p, bool munin, string line)
        {
            Speak(p, munin, line);
        }

        /// <summary>
        /// True while Cozy is quieted or this player has a talk or cross bubble on screen.
        /// </summary>
        internal static bool Hushed(Player p)
        {
            return Cozy.Quieted || (p != null && (TalkBubble.Playing(p) || CrossBubble.Busy(p)));
        }

        /// <summary>
        /// One random roll per call against PassiveTalkChance.
        /// </summary>
        internal static bool PassiveSpeaks()
        {
            return UnityEngine.Random.value < PassiveTalkChance;
        }

        /// <summary>
        /// Needs both HuginAway and a time before _scoutBackAt. Report clears HuginAway on return,
        /// so this turns false while enemy pins keep refreshing until _scoutUntil.
        /// </summary>
        internal static bool Scouting()
        {
            return Shoulder.HuginAway && Time.time < _scoutBackAt;
        }

        /// <summary>
        /// Seconds until Hugin returns, never below zero.
        /// </summary>
        internal static float ScoutLeft()
        {
            return Mathf.Max(0f, _scoutBackAt - Time.time);
        }

        /// <summary>
        /// Checks, in order: item, busy, refusal, cooldown, targets, timid quirk, then power.
        /// Targets are chosen before spending, so a timid refusal costs nothing. The cooldown
        /// starts only after power has been spent.
        /// </summary>
        static void StrikeAbility(Player p, bool munin, ItemDrop.ItemData item)
        {
            if (item == null)
            {
                return;
            }
            if (Strike.Busy(p, munin))
            {
                RavenMsg.Center(p, Lang.F("{0} ще в польоті", new object[] { Plugin.RavenName(munin) }), 1);
                return;
            }
            string refused = Strike.Refused(p);
            if (refused != null)
            {
                RavenMsg.Center(p, refused, 1);
                return;
            }
            string id = munin ? "mstrike" : "hstrike";
            if (!Ready(p, id, munin ? Lang.T("Мунін ще чистить кігті") : Lang.T("Хугін ще переводить подих")))
            {
                return;
            }
            string note;
            List<Character> targets = Strike.Targets(p, munin, Strike.RangeOf(item), out note);
            string timid = Quirks.TimidRefuses(p, munin, targets);
            if (timid != null)
            {
                RavenMsg.Center(p, timid, 1);
                return;
            }
            // Strike cost depends on the raven and the worn item, times GiftUp's cost multiplier
            // for the id.
            float cost = Strike.CostOf(munin, item) * GiftUp.CostMul(id);
            if (!Power.Spend(p, munin, cost))
            {
                return;
            }
            Cooldown(id);
            if (note != null)
            {
                // The note is shown top left. When targets exist, a suffix is added saying the
                // nearest one is taken.
                p.Message(MessageHud.MessageType.TopLeft, Plugin.RavenName(munin) + ": " + note + (targets.Count > 0 ? Lang.T(" · бере найближчу") : ""), 0, null, false);
            }
            Strike.Launch(p, munin, item, Power.Price(munin, cost), targets);
            // Forces the sync batch on the next frame.
            _nextSync = 0f;
        }

        /// <summary>
        /// Speaks a tagged strike line only if ComposeTagged returns text. There is no fallback
        /// line, so an empty result stays silent.
        /// </summary>
        internal static void StrikeSay(bool munin, string tag)
        {
            Player player = Player.m_localPlayer;
            if (player == null || Plugin.Instance == null)
            {
                return;
            }
            string line = Plugin.Instance.ComposeTagged(player, munin, tag);
            if (!string.IsNullOrEmpty(line))
            {
                Speak(player, munin, line);
            }
        }

        internal static void DomeSay(string tag, string fallback)
        {
            GiftSay(false, tag, fallback);
        }

        /// <summary>
        /// Uses the tagged line when there is one, and the given fallback otherwise.
        /// </summary>
        internal static void GiftSay(bool munin, string tag, string fallback)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            string line = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(player, munin, tag) : null;
            Speak(player, munin, string.IsNullOrEmpty(line) ? fallback : line);
        }

        /// <summary>
        /// Quiets Cozy for the bubble time, fixes grammar for the player, and passes Munin's lines
        /// through Beast.Rabid. It then shows the line locally, animates the shoulder raven and
        /// broadcasts to all peers (target 0). Text is finalised before broadcasting, so remote
        /// players get the same words.
        /// </summary>
        static void Speak(Player p, bool munin, string line)
        {
            Cozy.Quiet(SaySeconds(line));
            line = Grammar.Fix(line, p);
            if (munin)
            {
                line = Beast.Rabid(p, line);
            }
            Say(p, munin, line);
            Animator animator = Shoulder.LocalAnimator(munin);
            ShoulderLife.TalkOn(animator);
            ShoulderLife life = Shoulder.LocalLife(munin);
            if (life != null)
            {
                life.Wake(4f);
            }
            if (ZRoutedRpc.instance == null)
            {
                return;
            }
            // The write order here (name, position, munin flag, line) must match the read order in
            // OnSay.
            ZPackage pkg = new ZPackage();
            pkg.Write(p.GetPlayerName());
            pkg.Write(p.transform.position);
            pkg.Write(munin);
            pkg.Write(line);
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcSay, new object[] { pkg });
        }

        /// <summary>
        /// Uses RavenSpeech's bubble when enabled. Otherwise it shows NPC chat text 2.3 units above
        /// the player, seen from 40 units, titled in gold for Hugin or red for Munin.
        /// </summary>
        static void Say(Player who, bool munin, string line)
        {
            if (RavenSpeech.Enabled)
            {
                RavenSpeech.ShowShoulder(who, munin, SaySeconds(line), line);
                return;
            }
            if (Chat.instance == null)
            {
                return;
            }
            string colour = munin ? "#C8102E" : "#FFC94A";
            Chat.instance.SetNpcText(who.gameObject, Vector3.up * 2.3f, 40f, SaySeconds(line), "<color=" + colour + ">" + Nicks.Title(who, munin) + "</color>", line, false);
        }

        /// <summary>
        /// Shows a line from another player's raven. It ignores the sender's own session and
        /// speakers beyond HearRange, quiets Cozy when the speaker is within 30 units, and shows a
        /// bubble over the matching player. A chat entry is still added when no player matches the
        /// name.
        /// </summary>
        static void OnSay(long sender, ZPackage pkg)
        {
            string name = pkg.ReadString();
            Vector3 from = pkg.ReadVector3();
            bool munin = pkg.ReadBool();
            string line = pkg.ReadString();
            Player local = Player.m_localPlayer;
            if (local == null || sender == ZDOMan.GetSessionID() || Chat.instance == null)
            {
                return;
            }
            if (Vector3.Distance(local.transform.position, from) > HearRange)
            {
                return;
            }
            if (Vector3.Distance(local.transform.position, from) < 30f)
            {
                Cozy.Quiet(SaySeconds(line));
            }
            Player speaker = null;
            foreach (Player other in Player.GetAllPlayers())
            {
                if (other != null && other != local && other.GetPlayerName() == name)
                {
                    // If the speaker is flagged by Shadow, the whole message is dropped: no bubble
                    // and no chat line.
                    if (Shadow.Flagged(other))
                    {
                        return;
                    }
                    Say(other, munin, line);
                    speaker = other;
                    break;
                }
            }
            string colour = munin ? "#C8102E" : "#FFC94A";
            // A matched speaker is named by raven nickname with the player name in brackets. An
            // unmatched one is shown as raven name → player name.
            string who = speaker != null ? Nicks.Name(speaker, munin) + " (" + name + ")" : Plugin.RavenName(munin) + " → " + name;
            Chat.instance.AddString("<color=" + colour + ">" + who + "</color>", line, Talker.Type.Normal, false);
            Traverse.Create(Chat.instance).Field("m_hideTimer").SetValue(0f);
        }

        /// <summary>
        /// Counts as under a roof when in an interior, in the Caves environment, or sheltered
        /// inside a location whose name starts with TrollCave. Shelter anywhere else still counts
        /// as open sky.
        /// </summary>
        internal static bool UnderRoof(Player p)
        {
            if (p.InInterior())
            {
                return true;
            }
            if (EnvMan.instance != null && EnvMan.instance.IsEnvironment("Caves"))
            {
                return true;
            }
            if (!p.InShelter())
            {
                return false;
            }
            Location location = Location.GetLocation(p.transform.position, true);
            return location != null && location.gameObject.name.StartsWith("TrollCave", StringComparison.Ordinal);
        }

        /// <summary>
        /// Checks the cooldown, takes an AboutTalk shot when one is offered and a composed thought
        /// otherwise, and spends power. An empty line or a failed spend returns before the cooldown
        /// starts.
        /// </summary>
        static void Thought(Plugin plugin, Player p, bool munin)
        {
            string id = munin ? "mthought" : "thought";
            if (!Ready(p, id, munin ? Lang.T("Мунін ще думає") : Lang.T("Хугін ще думає")))
            {
                return;
            }
            AboutTalk.Shot shot = AboutTalk.Try(p, munin);
            string line = shot != null ? shot.Line : plugin.ComposeThought(p, munin);
            if (string.IsNullOrEmpty(line) || !Power.Spend(p, munin, munin ? Power.MuninThoughtCost : Power.ThoughtCost))
            {
                return;
            }
            Cooldown(id);
            // When AboutTalk.Said returns true, that path has spoken already. Only trust is
            // credited, and Speak is skipped.
            if (AboutTalk.Said(p, munin, shot))
            {
                Trust.Talked(munin);
                return;
            }
            Speak(p, munin, line);
            RavenTalk.AfterThought(p, munin, line);
            Trust.Talked(munin);
        }

        static string AsleepId(bool munin)
        {
            return munin ? "mthought_asleep" : "thought_asleep";
        }

        /// <summary>
        /// Reply from a raven that is not yet active. It costs no power, its cooldown is only in
        /// memory, and a fixed line is used when no tagged line exists.
        /// </summary>
        static void AsleepThought(Player p, bool munin)
        {
            string id = AsleepId(munin);
            if (!Ready(p, id, Lang.F("{0} тебе ігнорує", new object[] { Plugin.RavenName(munin) })))
            {
                return;
            }
            ReadyAt[id] = Time.time + Mathf.Max(1f, AsleepThoughtCooldown);
            string line = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, munin, "asleep_talk") : null;
            if (string.IsNullOrEmpty(line))
            {
                line = munin ? Lang.T("Відвали.") : Lang.T("Відійди. Я тебе не знаю.");
            }
            Speak(p, munin, line);
        }

        /// <summary>
        /// Sends Hugin scouting after the scouting, roof, cooldown, minimap and power checks. It
        /// sets the timers, reveals the map around the player and marks Hugin away. With the
        /// defaults at Time.time 100: back at 112, over at 142.
        /// </summary>
        static void Scout(Player p)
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
            if (Minimap.instance == null || !Power.Spend(p, false, Power.ScoutCost * GiftUp.CostMul("scout")))
            {
                return;
            }
            // Pins left over from a scout that has returned but not yet expired are cleared before
            // the new one starts.
            if (_scoutUntil > 0f)
            {
                EndScout();
            }
            Cooldown("scout");
            Nicks.OnScout(p, false);
            _scoutBackAt = Time.time + Mathf.Max(2f, ScoutAwaySeconds);
            _scoutUntil = _scoutBackAt + Mathf.Max(5f, ScoutSeconds);
            _scoutFrom = p.transform.position;
            _nextPins = 0f;
            // Power.Scouting stays true only while Explore runs. The finally clears it even if the
            // reveal throws.
            Power.Scouting = true;
            try
            {
                try
                {
                    if (Explore != null)
                    {
                        Explore.Invoke(Minimap.instance, new object[] { p.transform.position, RevealRadius() });
                    }
                }
                catch (Exception e)
                {
                    if (Plugin.Instance != null)
                    {
                        Plugin.Instance.Log("Raven scouting could not clear the map: " + e.Message);
                    }
                }
            }
            finally
            {
                Power.Scouting = false;
            }
            Animate(p, "point");
            string line = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, false, "scout") : null;
            Speak(p, false, string.IsNullOrEmpty(line) ? Lang.T("Полетів дивитися. Дивись на мапу.") : line);
            Orders.GiveWay(p, false, Lang.T("лечу на розвідку"));
            // HuginAway is set last, after Speak and Orders.GiveWay, so those calls still see
            // Hugin on the shoulder.
            Shoulder.HuginAway = true;
            SoundBack.PlayNamed(ScoutSound, p.transform, ScoutSoundDelay, ScoutSoundStretch, 0f);
            RavenMsg.Center(p, Lang.T("Хугін полетів на розвідку. Дивись на мапу."), 1);
        }

        /// <summary>
        /// Three phases. Before the return nothing happens. The first tick after the return pins
        /// everything and reports, and Report clears HuginAway, so that branch runs once. After
        /// that, only the enemy pins refresh once per second until _scoutUntil.
        /// </summary>
        static void TickScout()
        {
            if (Time.time >= _scoutUntil)
            {
                EndScout();
                return;
            }
            if (Shoulder.HuginAway)
            {
                if (Time.time < _scoutBackAt)
                {
                    return;
                }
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
            MarkEnemies();
        }

        /// <summary>
        /// Removes the old enemy pins and pins every living, untamed, non-player hostile within the
        /// radius around the player's current position. Boss labels start with "‼", which Report
        /// uses to count bosses.
        /// </summary>
        static void MarkEnemies()
        {
            _nextPins = Time.time + 1f;
            ClearPins();
            Player player = Player.m_localPlayer;
            if (player == null || Minimap.instance == null)
            {
                return;
            }
            // The base radius is scaled by Hugin's trust (Trust.Mul with 0.05) and by Norov for
            // the worn Hugin.
            float radius = ScoutEnemyRadius * Trust.Mul(false, 0.05f) * Norov.ScoutMul(Trust.Worn(false));
            Vector3 center = player.transform.position;
            foreach (Character enemy in Character.GetAllCharacters())
            {
                if (enemy == null || enemy.IsPlayer() || enemy.IsDead() || enemy.IsTamed())
                {
                    continue;
                }
                // Squared distances are compared, which avoids a square root per character.
                if ((enemy.transform.position - center).sqrMagnitude > radius * radius || !BaseAI.IsEnemy(player, enemy))
                {
                    continue;
                }
                string label = Localization.instance != null ? Lang.Game(enemy.m_name) : enemy.m_name;
                if (enemy.IsBoss())
                {
                    label = "‼ " + label;
                }
                // With the facet on, a non-boss above level 1 gets level-1 stars. A level 3 enemy
                // shows two stars. Bosses and starred enemies get animated pins.
                bool starred = !enemy.IsBoss() && enemy.GetLevel() > 1 && Facets.On("scout");
                if (starred)
                {
                    label = label + " " + new string('★', enemy.GetLevel() - 1);
                }
                Minimap.PinData pin = Minimap.instance.AddPin(enemy.transform.position, ScoutPin, label, false, false, 0L, default(Splatform.PlatformUserID));
                Icon(pin, Trophy(enemy));
                if (enemy.IsBoss() || starred)
                {
                    pin.m_animate = true;
                }
                Pins.Add(pin);
            }
        }

        /// <summary>
        /// Ends Hugin's absence, counts the enemy pins and bosses, and speaks and shows a report
        /// with the ore and dungeon summaries appended when present.
        /// </summary>
        static void Report()
        {
            Shoulder.HuginAway = false;
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            int enemies = 0;
            int bosses = 0;
            foreach (Minimap.PinData pin in Pins)
            {
                if (pin != null)
                {
                    enemies++;
                    if (pin.m_name != null && pin.m_name.StartsWith("‼"))
                    {
                        bosses++;
                    }
                }
            }
            string line = enemies == 0
                ? Lang.T("Повернувся. Довкола тихо, можна дихати.")
                : bosses > 0
                    ? Lang.F("Повернувся. Ворогів поруч — {0}, і серед них бос! Глянь на мапу.", new object[] { enemies })
                    : Lang.F("Повернувся. Ворогів поруч — {0}. Вони на мапі.", new object[] { enemies });
            if (!string.IsNullOrEmpty(_oreSummary))
            {
                line += Lang.F(" Руда поруч: {0}.", new object[] { _oreSummary });
            }
            if (!string.IsNullOrEmpty(_dungeonSummary))
            {
                line += Lang.F(" І вхід під землю: {0}.", new object[] { _dungeonSummary });
            }
            Speak(player, false, line);
            string message = enemies == 0
                ? Lang.T("Хугін повернувся: довкола тихо.")
                : Lang.F("Хугін повернувся: ворогів поруч — {0}.", new object[] { enemies });
            message += string.IsNullOrEmpty(_oreSummary) ? "" : Lang.F("\nРуда поруч: {0}.", new object[] { _oreSummary });
            message += string.IsNullOrEmpty(_dungeonSummary) ? "" : Lang.F("\nПідземелля: {0}.", new object[] { _dungeonSummary });
            RavenMsg.Center(player, message, 1);
        }

        /// <summary>
        /// Sets the sprite on the pin data and, if the pin is already drawn, on its UI element too,
        /// so the change is visible without waiting for the map to redraw.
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

        /// <summary>
        /// Picks a map icon for a creature: the first trophy in its drop table, then a trophy
        /// matched by name, then a generic enemy icon. The result is cached by m_name, with null
        /// names stored under an empty key.
        /// </summary>
        internal static Sprite Trophy(Character c)
        {
            string key = c.m_name ?? "";
            Sprite icon;
            if (TrophyIcons.TryGetValue(key, out icon))
            {
                return icon;
            }
            icon = null;
            CharacterDrop drop = c.GetComponent<CharacterDrop>();
            if (drop != null && drop.m_drops != null)
            {
                foreach (CharacterDrop.Drop entry in drop.m_drops)
                {
                    ItemDrop item = entry.m_prefab != null ? entry.m_prefab.GetComponent<ItemDrop>() : null;
                    if (item != null && item.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy)
                    {
                        icon = item.m_itemData.GetIcon();
                        break;
                    }
                }
            }
            if (icon == null)
            {
                icon = KinTrophy(Utils.GetPrefabName(c.gameObject));
            }
            if (icon == null)
            {
                icon = AbilityIcons.For("enemy", false);
            }
            TrophyIcons[key] = icon;
            return icon;
        }

        /// <summary>
        /// Finds the trophy whose name after "Trophy" shares the longest case-insensitive prefix
        /// with the prefab name, and requires more than 3 matching characters. Example:
        /// "Greydwarf_Elite" against "TrophyGreydwarf" matches 9 characters. A tie keeps the first
        /// trophy found.
        /// </summary>
        static Sprite KinTrophy(string prefab)
        {
            if (ObjectDB.instance == null || string.IsNullOrEmpty(prefab))
            {
                return null;
            }
            string wanted = prefab.ToLowerInvariant();
            Sprite best = null;
            int bestMatch = 3;
            foreach (GameObject prefabObject in ObjectDB.instance.m_items)
            {
                ItemDrop item = prefabObject != null ? prefabObject.GetComponent<ItemDrop>() : null;
                if (item == null || item.m_itemData.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Trophy || !prefabObject.name.StartsWith("Trophy"))
                {
                    continue;
                }
                string kin = prefabObject.name.Substring(6).ToLowerInvariant();
                int match = 0;
                while (match < kin.Length && match < wanted.Length && kin[match] == wanted[match])
                {
                    match++;
                }
                if (match > bestMatch)
                {
                    bestMatch = match;
                    best = item.m_itemData.GetIcon();
                }
            }
            return best;
        }

        /// <summary>
        /// Scans mineable rocks and destructible drops for ore within reach of the launch point,
        /// then pins each find. The summary counts each name in order of first appearance, for
        /// example "copper ore ×3". The expiry timer starts only when at least one pin exists.
        /// </summary>
        static void MarkOre(Vector3 at)
        {
            ClearOre();
            _oreSummary = null;
            if (Minimap.instance == null || ScoutOreRadius <= 0f)
            {
                return;
            }
            List<OreFind> found = new List<OreFind>();
            _oreReach = ScoutOreRadius * Trust.Mul(false, 0.05f) * Norov.ScoutMul(Trust.Worn(false));
            try
            {
                foreach (MineRock5 rock in UnityEngine.Object.FindObjectsByType<MineRock5>(FindObjectsSortMode.None))
                {
                    Consider(found, at, rock.transform.position, Ore(rock.m_dropItems));
                }
                foreach (MineRock rock in UnityEngine.Object.FindObjectsByType<MineRock>(FindObjectsSortMode.None))
                {
                    Consider(found, at, rock.transform.position, Ore(rock.m_dropItems));
                }
                foreach (DropOnDestroyed drop in UnityEngine.Object.FindObjectsByType<DropOnDestroyed>(FindObjectsSortMode.None))
                {
                    Consider(found, at, drop.transform.position, Ore(drop.m_dropWhenDestroyed));
                }
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null)
                {
                    Plugin.Instance.Log("Raven scouting could not look for ore: " + e.Message);
                }
            }
            Dictionary<string, int> counts = new Dictionary<string, int>();
            List<string> order = new List<string>();
            foreach (OreFind find in found)
            {
                // The name is localised only when Localization exists. It is the key for the
                // counts and the pin label.
                string name = Localization.instance != null ? Lang.Game(find.Item.m_itemData.m_shared.m_name) : find.Item.m_itemData.m_shared.m_name;
                Minimap.PinData pin = Minimap.instance.AddPin(find.Pos, ScoutPin, name, false, false, 0L, default(Splatform.PlatformUserID));
                Icon(pin, find.Item.m_itemData.GetIcon());
                OrePins.Add(pin);
                if (!counts.ContainsKey(name))
                {
                    counts[name] = 0;
                    order.Add(name);
                }
                counts[name]++;
            }
            if (OrePins.Count > 0)
            {
                // Example: the default 5 minutes keeps the pins for 300 s.
                _orePinsUntil = Time.time + Mathf.Max(0.5f, ScoutOreMinutes) * 60f;
            }
            List<string> parts = new List<string>();
            foreach (string name in order)
            {
                parts.Add(name.ToLowerInvariant() + " ×" + counts[name]);
            }
            _oreSummary = string.Join(", ", parts.ToArray());
            if (Plugin.Instance != null)
            {
                Plugin.Instance.Log("Raven scouting: " + found.Count + " ore deposits marked" + (found.Count > 0 ? " (" + _oreSummary + ")" : ""));
            }
        }

        /// <summary>
        /// Dungeon pins go into OrePins, so they expire with the ore. Vector3.zero as ahead means
        /// no direction filter. The on/off gate reads the raw ScoutDungeonRadius, while the search
        /// uses the scaled DungeonRadius.
        /// </summary>
        static void MarkDungeons(Vector3 at)
        {
            _dungeonSummary = null;
            if (ScoutDungeonRadius <= 0f)
            {
                return;
            }
            _dungeonSummary = PinDungeons(at, DungeonRadius(), Vector3.zero, OrePins);
            if (Facets.On("scout"))
            {
                PinChests(at, DungeonRadius());
            }
            // With no dungeons, the method returns before the timer and the log. Chests pinned
            // just above have already set their own timer.
            if (_dungeonSummary == null)
            {
                return;
            }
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
        /// Pins containers within the radius that are not player-built (creator 0) and are not
        /// tombstones or inside a ship or cart, using the coin icon when ObjectDB provides one.
        /// </summary>
        static void PinChests(Vector3 at, float radius)
        {
            if (Minimap.instance == null)
            {
                return;
            }
            Sprite coins = null;
            GameObject coinPrefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
            if (coinPrefab != null)
            {
                coins = coinPrefab.GetComponent<ItemDrop>().m_itemData.GetIcon();
            }
            int pinned = 0;
            foreach (Container chest in UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
            {
                if (chest == null || (chest.transform.position - at).sqrMagnitude > radius * radius)
                {
                    continue;
                }
                Piece piece = chest.GetComponent<Piece>();
                if (piece != null && piece.GetCreator() != 0L)
                {
                    continue;
                }
                if (chest.GetComponent<TombStone>() != null || chest.GetComponentInParent<Ship>() != null || chest.GetComponentInParent<Vagon>() != null)
                {
                    continue;
                }
                Minimap.PinData pin = Minimap.instance.AddPin(chest.transform.position, ScoutPin, Lang.T("скриня"), false, false, 0L, default(Splatform.PlatformUserID));
                if (coins != null)
                {
                    Icon(pin, coins);
                }
                OrePins.Add(pin);
                pinned++;
            }
            if (pinned > 0 && _orePinsUntil <= 0f)
            {
                _orePinsUntil = Time.time + Mathf.Max(0.5f, ScoutOreMinutes) * 60f;
            }
        }

        /// <summary>
        /// Pins locations that have an interior or a generator within the radius and returns a
        /// joined summary, or null when none are found. A non-zero ahead keeps only locations whose
        /// direction has a dot product of at least 0.3 with it. For a unit ahead vector, that is
        /// within about 72.5 degrees.
        /// </summary>
        internal static string PinDungeons(Vector3 at, float radius, Vector3 ahead, List<Minimap.PinData> pins)
        {
            if (Minimap.instance == null || radius <= 0f)
            {
                return null;
            }
            Dictionary<string, int> counts = null;
            List<string> order = null;
            try
            {
                foreach (Location location in UnityEngine.Object.FindObjectsByType<Location>(FindObjectsSortMode.None))
                {
                    if (location == null || (!location.m_hasInterior && location.m_generator == null))
                    {
                        continue;
                    }
                    Vector3 offset = location.transform.position - at;
                    if (offset.sqrMagnitude > radius * radius)
                    {
                        continue;
                    }
                    if (ahead != Vector3.zero && Vector3.Dot(offset.normalized, ahead) < 0.3f)
                    {
                        continue;
                    }
                    string name = DungeonName(location.gameObject.name);
                    Minimap.PinData pin = Minimap.instance.AddPin(location.transform.position, ScoutPin, name, false, false, 0L, default(Splatform.PlatformUserID));
                    Icon(pin, DungeonIcon());
                    pins.Add(pin);
                    if (counts == null)
                    {
                        counts = new Dictionary<string, int>();
                        order = new List<string>();
                    }
                    if (!counts.ContainsKey(name))
                    {
                        counts[name] = 0;
                        order.Add(name);
                    }
                    counts[name]++;
                }
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null)
                {
                    Plugin.Instance.Log("Raven scouting could not look for dungeons: " + e.Message);
                }
            }
            if (order == null)
            {
                return null;
            }
            List<string> parts = new List<string>();
            foreach (string name in order)
            {
                // Unlike the ore summary, a count is added only when a name appears more than
                // once.
                parts.Add(counts[name] > 1 ? name + " ×" + counts[name] : name);
            }
            return string.Join(", ", parts.ToArray());
        }

        static string DungeonName(string objectName)
        {
            foreach (KeyValuePair<string, string> pair in DungeonNames)
            {
                if (objectName.StartsWith(pair.Key, StringComparison.Ordinal))
                {
                    return Lang.T(pair.Value);
                }
            }
            return Lang.T("підземелля");
        }

        static Sprite DungeonIcon()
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

        /// <summary>
        /// Ore whose prefix is in OreBoss needs its key. Unlisted ore is always known.
        /// </summary>
        static bool OreKnown(ItemDrop ore)
        {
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
        /// A key counts as reached when it is either a world global key or a unique key of the
        /// local player.
        /// </summary>
        static bool BossBeaten(string key)
        {
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key))
            {
                return true;
            }
            Player player = Player.m_localPlayer;
            return player != null && player.HaveUniqueKey(key);
        }

        /// <summary>
        /// Adds a find only if it is ore, the key for it is set, it lies within _oreReach and the
        /// list holds fewer than 60 finds. Two finds of the same item prefab less than 6 units
        /// apart count once.
        /// </summary>
        static void Consider(List<OreFind> found, Vector3 at, Vector3 pos, ItemDrop ore)
        {
            if (ore == null || found.Count >= 60 || !OreKnown(ore))
            {
                return;
            }
            if ((at - pos).sqrMagnitude > _oreReach * _oreReach)
            {
                return;
            }
            foreach (OreFind find in found)
            {
                if (find.Item == ore && Vector3.Distance(find.Pos, pos) < 6f)
                {
                    return;
                }
            }
            OreFind added = new OreFind();
            added.Item = ore;
            added.Pos = pos;
            found.Add(added);
        }

        /// <summary>
        /// Returns the first drop in the table that IsOre accepts, so a table with several ores
        /// reports only the earliest one.
        /// </summary>
        static ItemDrop Ore(DropTable table)
        {
            if (table == null || table.m_drops == null)
            {
                return null;
            }
            foreach (DropTable.DropData drop in table.m_drops)
            {
                ItemDrop item = drop.m_item != null ? drop.m_item.GetComponent<ItemDrop>() : null;
                if (IsOre(item))
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Ore is any prefab whose name contains "Ore" or "Scrap", matched case-sensitively.
        /// </summary>
        static bool IsOre(ItemDrop item)
        {
            if (item == null)
            {
                return false;
            }
            string name = item.gameObject.name;
            return name.IndexOf("Ore", StringComparison.Ordinal) >= 0 || name.IndexOf("Scrap", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Removes every ore, dungeon and chest pin and clears the timer, so Update stops checking
        /// for expiry.
        /// </summary>
        static void ClearOre()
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
        /// Stops the scout: removes enemy pins, zeroes _scoutUntil and puts Hugin back. Ore pins
        /// are left to their own timer.
        /// </summary>
        static void EndScout()
        {
            ClearPins();
            _scoutUntil = 0f;
            Shoulder.HuginAway = false;
        }

        static void ClearPins()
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
        /// Ready and Spend share one condition. Short-circuiting means no power is spent while the
        /// light is cooling down.
        /// </summary>
        static void LightAbility(Player p)
        {
            if (!Ready(p, "light", Lang.T("Хугін ще шукає світляка")) || !Power.Spend(p, false, Power.LightCost * GiftUp.CostMul("light")))
            {
                return;
            }
            Cooldown("light");
            RavenLight.Start(p);
            RavenLight.Publish(p);
            Animate(p, "toast");
            // Returning when the roll is at or above LightTalkChance leaves the light on but says
            // nothing.
            if (UnityEngine.Random.value >= LightTalkChance)
            {
                return;
            }
            string line = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, false, "light") : null;
            Speak(p, false, string.IsNullOrEmpty(line) ? Lang.T("Тримай світло. Тепер хоч видно, куди ти вступаєш.") : line);
        }

        /// <summary>
        /// Refuses while a leap is still active, then checks cooldown and power before starting, so
        /// a refusal never costs power.
        /// </summary>
        static void LeapAbility(Player p)
        {
            if (Leap.On(p))
            {
                RavenMsg.Center(p, Lang.T("Злет Хугіна ще діє: стрибай"), 1);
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
            Leap.Start(p);
            LeapFx.Feathers(p);
            Animate(p, "cheer");
            string line = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, false, "leap") : null;
            Speak(p, false, string.IsNullOrEmpty(line) ? Lang.T("Стрибай, поки закляття тримає. І стеж за часом.") : line);
        }

        static void ShadowAbility(Player p)
        {
            if (Shadow.On(p))
            {
                RavenMsg.Center(p, Lang.T("Ти вже в тіні"), 1);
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
            Shadow.Start(p);
            string line = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, false, "shadow") : null;
            Speak(p, false, string.IsNullOrEmpty(line) ? Lang.T("Тепер тебе ніхто не бачить. Заходь зі спини.") : line);
        }

        /// <summary>
        /// Dome.Refused runs before the cooldown check. The dome is raised with Hugin's shown trust
        /// level, or 1 without the item.
        /// </summary>
        static void DomeAbility(Player p, ItemDrop.ItemData hugin)
        {
            string refused = Dome.Refused(p);
            if (refused != null)
            {
                RavenMsg.Center(p, refused, 1);
                return;
            }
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
        /// Refuses while the Fury effect is already on the player. The gesture and power animation
        /// play only when animations are on and the player is neither attacking nor drawing a bow.
        /// Otherwise only the Fury effects play.
        /// </summary>
        static void FuryAbility(Player p)
        {
            if (p.GetSEMan().HaveStatusEffect(Fury.Hash))
            {
                RavenMsg.Center(p, Lang.T("Лють уже палає"), 1);
                return;
            }
            if (!Ready(p, "fury", Lang.T("Мунін ще не охолов")) || !Power.Spend(p, true, Power.FuryCost * GiftUp.CostMul("fury")))
            {
                return;
            }
            Cooldown("fury");
            Fury.Start(p);
            Fury.Publish(p);
            Fury.PlaySound(p);
            if (Animations && !p.InAttack() && !p.IsDrawingBow())
            {
                Fury.Gesture();
                Animate(p, "gpower");
            }
            else
            {
                Fury.PlayFx(p);
            }
            string line = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, true, "fury") : null;
            Speak(p, true, string.IsNullOrEmpty(line) ? Lang.T("РУБАЙ ЇХ, СУКА!") : line);
        }

        /// <summary>
        /// Refuses while the Wings effect is already on the player, then checks cooldown and power
        /// in one short-circuit.
        /// </summary>
        static void WingsAbility(Player p)
        {
            if (p.GetSEMan().HaveStatusEffect(Wings.Hash))
            {
                RavenMsg.Center(p, Lang.T("Попутний вітер уже несе тебе"), 1);
                return;
            }
            if (!Ready(p, "wings", Lang.T("Мунін ще не відсапався")) || !Power.Spend(p, true, Power.WingsCost * GiftUp.CostMul("wings")))
            {
                return;
            }
            Cooldown("wings");
            Wings.Start(p);
            WingsFx.Burst(p);
            WingsFx.Publish(p);
            Animate(p, "challenge");
            string line = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, true, "wings") : null;
            Speak(p, true, string.IsNullOrEmpty(line) ? Lang.T("НОГИ В РУКИ, СУКА!") : line);
        }

        /// <summary>
        /// Refuses while healing is already on, and also when health is within 0.5 of the maximum.
        /// Example: 99.6 of 100 is refused, 99.4 is allowed.
        /// </summary>
        static void HealAbility(Player p)
        {
            if (p.GetSEMan().HaveStatusEffect(RavenHeal.Hash))
            {
                RavenMsg.Center(p, Lang.T("Мунін уже тебе латає"), 1);
                return;
            }
            if (p.GetHealth() >= p.GetMaxHealth() - 0.5f)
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
            Cooldown("heal");
            RavenHeal.Start(p);
            ShoulderLife.Hug(p);
            Animate(p, "equip_hip");
            string line = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, true, "heal") : null;
            Speak(p, true, string.IsNullOrEmpty(line) ? Lang.T("ЖРИ, НЕ ЗДИХАЙ МЕНІ ТУТ!") : line);
        }

        /// <summary>
        /// The first non-null text wins, so an OdinWings block hides any Beast block.
        /// </summary>
        internal static string GiftBlock(RavenAbility ability)
        {
            return OdinWings.Blocks(ability) ?? Beast.Blocks(ability);
        }

        /// <summary>
        /// Beast.Refused runs first, then the cooldown check, then power.
        /// </summary>
        static void BeastAbility(Player p)
        {
            string refused = Beast.Refused(p);
            if (refused != null)
            {
                RavenMsg.Center(p, refused, 1);
                return;
            }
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
            string line = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, true, "beast") : null;
            Speak(p, true, string.IsNullOrEmpty(line) ? Lang.T("ПРОКИДАЙСЯ, ЗВІРЕ! РВИ ЇХ!") : line);
        }

        /// <summary>
        /// Targets are chosen by Hugin's trust level (1 without the item) before power is spent. A
        /// null target list shows the reason and costs nothing.
        /// </summary>
        static void DecoyAbility(Player p, ItemDrop.ItemData hugin)
        {
            string refused = Decoy.Refused(p);
            if (refused != null)
            {
                RavenMsg.Center(p, refused, 1);
                return;
            }
            if (!Ready(p, "hdecoy", Lang.T("Хугін ще не придумав нової витівки")))
            {
                return;
            }
            string why;
            List<Character> targets = Decoy.Targets(p, hugin != null ? Trust.Level(hugin) : 1, out why);
            if (targets == null)
            {
                RavenMsg.Center(p, why, 1);
                return;
            }
            if (!Power.Spend(p, false, Power.DecoyCost * GiftUp.CostMul("hdecoy")))
            {
                return;
            }
            Cooldown("hdecoy");
            Decoy.Begin(p, targets);
            string line = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, false, "hdecoy") : null;
            Speak(p, false, string.IsNullOrEmpty(line) ? Lang.T("Гей, бовдуре! Сюди дивись!") : line);
        }

        /// <summary>
        /// OdinWings.Refused runs first, then the cooldown check, then power.
        /// </summary>
        static void FlightAbility(Player p)
        {
            string refused = OdinWings.Refused(p);
            if (refused != null)
            {
                RavenMsg.Center(p, refused, 1);
                return;
            }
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

        /// <summary>
        /// Only one ward at a time. It is raised with Munin's trust level, or 1 without the item.
        /// </summary>
        static void WardAbility(Player p, ItemDrop.ItemData munin)
        {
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
            Ward.Raise(p, munin != null ? Trust.Level(munin) : 1);
            Animate(p, "challenge");
            string line = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, true, "ward") : null;
            Speak(p, true, string.IsNullOrEmpty(line) ? Lang.T("СТОЮ ПЕРЕД ТОБОЮ! ХАЙ ТІЛЬКИ СПРОБУЮТЬ!") : line);
        }

        /// <summary>
        /// Knocks a target back with a HitData that carries push force but no damage values. The
        /// direction is flattened and tilted up with y 0.3, then normalised. Example: (3, 0, 4)
        /// becomes about (0.599, 0.060, 0.799).
        /// </summary>
        static void Push(Player p, Character target, Vector3 direction)
        {
            HitData hit = new HitData();
            hit.m_point = target.GetCenterPoint();
            hit.m_dir = new Vector3(direction.x, 0.3f, direction.z).normalized;
            hit.m_pushForce = 80f;
            hit.m_skill = Skills.SkillType.None;
            hit.m_skillRaiseAmount = -2f;
            hit.SetAttacker(p);
            target.Damage(hit);
        }

        /// <summary>
        /// Checks cooldown and power, then shows itself (Shadow.Reveal), staggers every hostile
        /// within reach, pushes non-bosses when the facet is on, and frightens every non-boss it
        /// reached. Bosses are staggered and counted but never pushed or frightened.
        /// </summary>
        static void Scream(Player p)
        {
            if (!Ready(p, "scream", Lang.T("Мунін ще хрипить після крику")) || !Power.Spend(p, true, Power.ScreamCost * GiftUp.CostMul("scream")))
            {
                return;
            }
            Cooldown("scream");
            Animate(p, "roar");
            ScreamFx.Play(p);
            Shadow.Reveal(p, false);
            int hit = 0;
            List<Character> frightened = new List<Character>();
            foreach (Character enemy in Character.GetAllCharacters())
            {
                if (enemy == null || enemy.IsPlayer() || enemy.IsDead() || enemy.IsTamed() || !BaseAI.IsEnemy(p, enemy))
                {
                    continue;
                }
                Vector3 offset = enemy.transform.position - p.transform.position;
                // Reach is the base radius times trust, gear and GiftUp scream power. If Trust.Mul
                // returned 1.25 and the others 1, then 6 × 1.25 gives 7.5.
                if (offset.magnitude > ScreamRadius * Trust.Mul(true, 0.05f) * GearFx.ScreamMul() * GiftUp.Power("scream"))
                {
                    continue;
                }
                enemy.Stagger(offset.normalized);
                if (!enemy.IsBoss() && Facets.On("scream"))
                {
                    Push(p, enemy, offset);
                }
                if (!enemy.IsBoss())
                {
                    frightened.Add(enemy);
                }
                hit++;
            }
            Fear.Frighten(p.transform.position, frightened);
            string line = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, true, "scream") : null;
            Speak(p, true, string.IsNullOrEmpty(line) ? Lang.T("ГЕТЬ, СУКИ!") : line);
            // The note appears only when nothing was in reach. Bosses count as hits here.
            if (hit == 0)
            {
                p.Message(MessageHud.MessageType.TopLeft, Lang.T("Мунін накричав на порожнечу"), 0, null, false);
            }
        }
    }
}
