/*
 * Runs the local player's raven abilities. Use walks a fixed chain of checks: worn, arrived, busy,
 * scouting, dome, trust and quirks. It then hands off by ability id to a handler that checks the
 * cooldown, spends power, starts the cooldown and speaks a line. Cooldowns are kept in ReadyAt as
 * absolute Time.time values and mirrored as remaining seconds into the player's custom data, which
 * Left reads back the first time an id is asked for. Update ticks helpers every frame and runs a
 * heavier batch at most every half second. Scouting sends Hugin away until _scoutBackAt, pins
 * enemies, ore and dungeons on his return, and keeps enemy pins until _scoutUntil; speech goes
 * through Speak, which also broadcasts the line to nearby players.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using HarmonyLib;

namespace WeldaVex
{
    // Raven abilities: casting, cooldowns, the scouting flight with its map pins,
    // and the lines the ravens speak from the shoulder.
    internal static class RavenSkills
    {
        /// <summary>
        /// Name of the routed RPC that Register hooks to OnSay and Speak invokes; sender and
        /// receivers must use the same string.
        /// </summary>
        internal const string RpcSay = "RavenWatch_ShoulderSay";
        /// <summary>
        /// Lines spoken farther than this from the listener, measured to the position sent with the
        /// line, are dropped in OnSay.
        /// </summary>
        private const float HearRange = 100f;
        /// <summary>
        /// Prefix of the cooldown entries in the player's custom data; ForgetKeptCooldowns removes
        /// every key that starts with it, so no other entry may share it.
        /// </summary>
        private const string CooldownKey = "RavenWatch_cd_";
        internal const string ScoutSound = "sfx_seeker_overlay";
        /// <summary>
        /// Enemy, ore and dungeon pins all use this one pin type; Icon then swaps each pin's
        /// picture.
        /// </summary>
        private const Minimap.PinType ScoutPin = Minimap.PinType.Shout;
        /// <summary>
        /// Scout timeline: Hugin returns at _scoutBackAt, enemy pins end at _scoutUntil (0 means no
        /// scout running), _nextPins spaces enemy re-pinning one second apart, _nextSync gates
        /// Update's half-second batch, ore and dungeon pins are cleared at _orePinsUntil (0 means
        /// none), and _oreReach is the ore search radius that Consider reads.
        /// </summary>
        private static float _scoutUntil, _scoutBackAt, _nextPins, _nextSync, _orePinsUntil, _oreReach;
        private static Vector3 _scoutFrom;
        /// <summary>
        /// Reflection handle to the character's m_zanim field; Animate reads the animation sync
        /// object from it, and skips trigger gestures when the handle or the value is null.
        /// </summary>
        private static readonly FieldInfo ZAnim = AccessTools.Field(typeof(Character), "m_zanim");
        /// <summary>
        /// Absolute Time.time at which each ability id is ready again; entries missing here are
        /// filled on demand by Left from the saved remaining seconds.
        /// </summary>
        private static readonly Dictionary<string, float> ReadyAt = new Dictionary<string, float>();
        /// <summary>
        /// Zero lets the very next Update run the half-second batch instead of waiting for the
        /// timer.
        /// </summary>
        internal static void SyncSoon() { _nextSync = 0f; }
        /// <summary>
        /// Wipes the saved cooldown entries. Keys are collected first and removed afterwards, so
        /// the collection is not changed while it is being enumerated.
        /// </summary>
        private static void ForgetKeptCooldowns()
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.m_customData == null) return;
            var keys = new List<string>();
            foreach (string key in player.m_customData.Keys)
                if (key.StartsWith(CooldownKey, StringComparison.Ordinal)) keys.Add(key);
            foreach (string key in keys) player.m_customData.Remove(key);
        }
        /// <summary>
        /// Clears in-memory raven state across the helper systems. It empties ReadyAt but leaves
        /// the saved cooldown entries in custom data, so Left reloads the remaining times
        /// afterwards; ResetCooldowns is the call that wipes those as well.
        /// </summary>
        internal static void Reset()
        {
            ReadyAt.Clear();
            RavenAura.Reset();
            Satiety.Reset();
            RavenPouch.Reset();
            Fury.Reset();
            // Ends a running scout (enemy pins and the away flag); ClearOre below takes down the
            // ore and dungeon pins, which live on their own timer.
            EndScout();
            ClearOre();
            RavenLight.Reset();
            WingsFx.Reset();
            Fear.Reset();
            LastChance.Reset();
            Leap.Reset();
            Dome.Reset();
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
        /// Handles a press of an active ability. It returns silently for null, passive, no player,
        /// no plugin or a dead player; otherwise the first failing check shows a centre message and
        /// stops. The check order decides which reason the player sees.
        /// </summary>
        internal static void Use(RavenAbility a)
        {
            Player p = Player.m_localPlayer;
            Plugin plugin = Plugin.Instance;
            if (a == null || a.Passive || p == null || plugin == null || p.IsDead()) return;
            // Turning an already lit light off comes before every other check, so it works even
            // while Hugin is scouting, holding a dome or sulking, and it costs nothing.
            if (a.Id == "light" && RavenLight.On(p)) { RavenLight.Stop(p); return; }
            ItemDrop.ItemData huginWorn, muninWorn;
            RavenItem.Worn(p, out huginWorn, out muninWorn);
            // The item of the raven this ability belongs to, Munin's or Hugin's.
            ItemDrop.ItemData owned = a.Munin ? muninWorn : huginWorn;
            if (owned == null)
            {
                RavenMsg.Center(p, Plugin.RavenName(a.Munin) + " зараз не на тобі"); return;
            }
            // A raven that is worn but still flying in to the shoulder can't act yet.
            if (!Shoulder.Arrived(p, a.Munin))
            {
                RavenMsg.Center(p, Plugin.RavenName(a.Munin) + " ще летить до тебе"); return;
            }
            if (Strike.Busy(p, a.Munin))
            {
                RavenMsg.Center(p, Plugin.RavenName(a.Munin) + " в атаці — зараз повернеться"); return;
            }
            // Scouting and the dome block only Hugin's abilities; Munin's keep working meanwhile.
            if (!a.Munin && Scouting())
            { RavenMsg.Center(p, "Хугін на розвідці.\nПовернеться за " + RavenAbilities.Span(ScoutLeft()) + "."); return; }
            if (!a.Munin && Dome.Mine())
            {
                // While Hugin holds a dome, pressing the dome ability lowers it, with a gesture
                // and a line, and spends no power or cooldown; any other Hugin ability only gets
                // the hint on the next line.
                if (a.Id == "dome") { Dome.Lower(); Animate(p, "comehere"); DomeSay("dome_back", "Склав крила. Тепер знову разом."); return; }
                RavenMsg.Center(p, "Хугін тримає над тобою купол.\nНатисни «Під крилом» ще раз — і він повернеться."); return;
            }
            // Trust states in order: away first; then an inactive raven may still talk through
            // AsleepThought for the two thought abilities; then an active raven with the ability
            // still locked is told the unlock level; whatever remains is an inactive raven and
            // gets the wake hint.
            if (Trust.Away(a.Munin ? muninWorn : huginWorn))
            { RavenMsg.Center(p, Trust.AwayText(a.Munin, a.Munin ? muninWorn : huginWorn)); return; }
            if (!Trust.Active(a.Munin ? muninWorn : huginWorn) && (a.Id == "thought" || a.Id == "mthought"))
            { AsleepThought(p, a.Munin); return; }
            if (Trust.Active(a.Munin ? muninWorn : huginWorn) && !RavenAbilities.Unlocked(a))
            { RavenMsg.Center(p, a.Name + ": відкриється на " + RavenAbilities.UnlockLevel(a) + "-му рівні довіри"); return; }
            if (!Trust.Active(a.Munin ? muninWorn : huginWorn))
            {
                RavenMsg.Center(p, a.Munin
                    ? "Мунін спить і клав на тебе.\nНеси " + Trust.WakeText() + " до каменів."
                    : "Хугін спить і тебе не чує.\nПринеси " + Trust.WakeText() + " до каменів.");
                return;
            }
            // Quirks.Blocks returns a reason text, or null when nothing blocks. For scout, when
            // there is no Sulk reason behind the block, the raven also says a sleepy line.
            string sulk = Quirks.Blocks(p, a.Munin, a.Id);
            if (sulk != null)
            {
                RavenMsg.Center(p, sulk + ".");
                if (a.Id == "scout" && Quirks.Sulk(p, a.Munin) == null) Quirks.SaySleepy(p, a.Munin);
                return;
            }
            // Each handler checks its own cooldown, spends its own power and starts its own
            // cooldown; ids not listed here do nothing.
            switch (a.Id)
            {
                case "thought": Thought(plugin, p, false); break;
                case "mthought": Thought(plugin, p, true); break;
                case "scout": Scout(p); break;
                case "light": LightAbility(p); break;
                case "leap": LeapAbility(p); break;
                case "shadow": ShadowAbility(p); break;
                case "dome": DomeAbility(p, huginWorn); break;
                case "hstrike": StrikeAbility(p, false, huginWorn); break;
                case "mstrike": StrikeAbility(p, true, muninWorn); break;
                case "scream": Scream(p); break;
                case "fury": FuryAbility(p); break;
                case "wings": WingsAbility(p); break;
                case "heal": HealAbility(p); break;
                case "hflight":
                case "mberserk": RavenMsg.Center(p, a.Name + ": цей дар ще в роботі."); break;
                default: break;
            }
        }
        /// <summary>
        /// Card text for an ability: the first condition that applies wins, wrapped in rich-text
        /// colour tags. It checks much the same things as Use, so the card shows why a press would
        /// fail. Example: active and unlocked, no cooldown left, cost 4.6 rounded to 5 and 3 power
        /// available gives the price part with "(є 3)" followed by the shortage text.
        /// </summary>
        internal static string Status(RavenAbility a)
        {
            if (a.Id == "light" && RavenLight.On(Player.m_localPlayer))
                return "<color=#FFD54F><b>світляк світить · натисни, щоб погасити</b></color>";
            if (!a.Passive)
            {
                string sulk = Quirks.Blocks(Player.m_localPlayer, a.Munin, a.Id);
                if (sulk != null) return "<color=#FF5A5A><b>" + sulk + "</b></color>";
            }
            // Only a worn raven can be in flight to the shoulder, so an unworn one falls through
            // to the later checks.
            if (Trust.Worn(a.Munin) != null && !Shoulder.Arrived(Player.m_localPlayer, a.Munin))
                return "<color=#FF5A5A><b>летить до тебе</b></color>";
            ItemDrop.ItemData owned = Trust.Worn(a.Munin);
            if (Strike.Busy(Player.m_localPlayer, a.Munin))
                return "<color=#FF5A5A><b>в атаці · зараз повернеться</b></color>";
            if (!a.Munin && Scouting())
                return "<color=#FF5A5A><b>на розвідці · повернеться за " + RavenAbilities.Span(ScoutLeft()) + "</b></color>";
            if (!a.Munin && Dome.Mine())
                return a.Id == "dome"
                    ? "<color=#FFD54F><b>купол стоїть · натисни, щоб повернути Хугіна</b></color>"
                    : "<color=#FF5A5A><b>Хугін тримає купол</b></color>";
            // Stub abilities are labelled before the away, loyalty and trust states are looked at.
            if (RavenAbilities.Stub(a)) return "<color=#9a9a9a>ще в роботі</color>";
            if (owned != null && Trust.Away(owned))
                return "<color=#FF5A5A><b>" + (Perches.On(owned) ? "" : "відлетів, ") + Trust.BackIn(owned) + "</b></color>";
            // Loyal abilities show no power price, only their lock or their passive readiness.
            if (Loyal.Is(a))
            {
                if (!RavenAbilities.Unlocked(a)) return RavenAbilities.LockedText(a);
                return "без сили · " + RavenAbilities.PassiveReady(a);
            }
            if (a.Passive)
            {
                if (!RavenAbilities.Unlocked(a)) return RavenAbilities.LockedText(a);
                return "−" + Mathf.RoundToInt(a.Cost()) + " сили" + Satiety.CostNote(a.Munin)
                    + " (є " + Power.Current(a.Munin) + ") · " + RavenAbilities.PassiveReady(a);
            }
            bool thought = a.Id == "thought" || a.Id == "mthought";
            // A sleeping raven's thought runs on its own asleep cooldown id, so the readiness mark
            // reads Left of that id, not of the ability.
            if (owned != null && !Trust.Active(owned) && thought)
                return "без сили, ворон ще чужий · " + RavenAbilities.ReadyMark(Left(AsleepId(a.Munin)), "готовий");
            if (owned != null && !Trust.Active(owned))
                return "<color=#FF5A5A><b>" + (a.Munin ? "Мунін спить і клав на тебе — спершу обряд"
                    : "Хугін спить — дар відкриється після обряду") + "</b></color>";
            if (!RavenAbilities.Unlocked(a)) return RavenAbilities.LockedText(a);
            float left = Left(a.Id);
            string pay = "−" + Mathf.RoundToInt(a.Cost()) + " сили" + Satiety.CostNote(a.Munin)
                + " (є " + Power.Current(a.Munin) + ") · ";
            // The power shortage is shown only once the cooldown is over; while cooling, the ready
            // mark shows the time left. The cost is rounded the same way as in UsableNow and Dot,
            // so all three agree on whether power suffices.
            if (left <= 0f && Power.Current(a.Munin) < Mathf.RoundToInt(a.Cost()))
                return pay + "<color=#FF5A5A><b>" + (a.Munin
                    ? "бракує сили — йди когось убий"
                    : "бракує сили — дай Хугіну перепочити") + "</b></color>";
            return pay + RavenAbilities.ReadyMark(left, "готовий");
        }
        /// <summary>
        /// True only when a press would act right now. A lit light always counts as usable
        /// (pressing puts it out). While a dome is held only the dome counts. An inactive raven
        /// counts only for thought, once the asleep cooldown is over. Otherwise the ability must be
        /// unlocked, cooled down and affordable.
        /// </summary>
        internal static bool UsableNow(RavenAbility a)
        {
            if (a == null || a.Passive) return false;
            if (a.Id == "light" && RavenLight.On(Player.m_localPlayer)) return true;
            ItemDrop.ItemData owned = Trust.Worn(a.Munin);
            if (owned == null || Trust.Away(owned) || RavenAbilities.Stub(a)) return false;
            if (!Shoulder.Arrived(Player.m_localPlayer, a.Munin)) return false;
            if (Strike.Busy(Player.m_localPlayer, a.Munin)) return false;
            if (!a.Munin && Scouting()) return false;
            if (!a.Munin && Dome.Mine()) return a.Id == "dome";
            if (Quirks.Blocks(Player.m_localPlayer, a.Munin, a.Id) != null) return false;
            bool thought = a.Id == "thought" || a.Id == "mthought";
            if (!Trust.Active(owned)) return thought && Left(AsleepId(a.Munin)) <= 0f;
            return RavenAbilities.Unlocked(a) && Left(a.Id) <= 0f
                && Power.Current(a.Munin) >= Mathf.RoundToInt(a.Cost());
        }
        /// <summary>
        /// Why a raven is off the shoulder or busy: the first matching reason goes into why, and
        /// the result says whether there was one.
        /// </summary>
        internal static bool OffShoulder(Player p, bool munin, out string why)
        {
            why = null;
            if (p != null && Strike.Busy(p, munin)) why = "в атаці";
            else if (Orders.Busy(p, munin)) why = Orders.BusyText(p, munin);
            else if (!munin && Scouting())
                why = "на розвідці, ще " + RavenAbilities.Span(ScoutLeft());
            else if (!munin && Dome.Mine()) why = "тримає купол";
            return why != null;
        }
        // Hotbar readout state: the card already carries the ability name, so the dot
        // says only the state.
        internal const int DotNone = 0;   // can't be used however long you wait
        /// <summary>
        /// Dot readout values returned by Dot below.
        /// </summary>
        internal const int DotReady = 1;  // click now
        internal const int DotWait = 2;   // sent, on a cooldown, or busy — nothing to press
        internal const int DotWeak = 3;   // only strength is missing
        /// <summary>
        /// Picks the hotbar dot. Anything that waiting alone won't fix gives DotNone, a temporary
        /// hold gives DotWait, and DotWeak is given only once the cooldown is over and nothing but
        /// power is missing.
        /// </summary>
        internal static int Dot(RavenAbility a)
        {
            if (a == null || a.Passive || RavenAbilities.Stub(a)) return DotNone;
            if (a.Id == "light" && RavenLight.On(Player.m_localPlayer)) return DotReady;
            // A worn raven still flying in counts as waiting, even before trust, unlock or away
            // state are checked.
            if (Trust.Worn(a.Munin) != null && !Shoulder.Arrived(Player.m_localPlayer, a.Munin)) return DotWait;
            ItemDrop.ItemData owned = Trust.Worn(a.Munin);
            if (owned == null || Trust.Away(owned) || !Trust.Active(owned) || !RavenAbilities.Unlocked(a)) return DotNone;
            if (Strike.Busy(Player.m_localPlayer, a.Munin)) return DotWait;
            if (Quirks.Blocks(Player.m_localPlayer, a.Munin, a.Id) != null) return DotWait;
            if (!a.Munin && Scouting()) return DotWait;
            if (!a.Munin && Dome.Mine()) return a.Id == "dome" ? DotReady : DotWait;
            if (Left(a.Id) > 0f) return DotWait;
            if (Power.Current(a.Munin) >= Mathf.RoundToInt(a.Cost())) return DotReady;
            return DotWeak;
        }
        /// <summary>
        /// Unlike Reset, this also wipes the saved cooldown entries and the timers of other
        /// systems, so Left can no longer reload old remaining times from custom data.
        /// </summary>
        internal static void ResetCooldowns()
        {
            ReadyAt.Clear(); ForgetKeptCooldowns(); LastChance.ResetCooldown(); BloodFury.ResetCooldown();
            WeakPassive.ResetCooldown(); Trust.ResetFeeding(); Trust.ResetAway();
            RavenSeat.Reset(Player.m_localPlayer);
        }
        /// <summary>
        /// One entry per non-passive ability in RavenAbilities.All, followed by two passive
        /// statuses. Calling Left here also seeds a ReadyAt entry for every listed id.
        /// </summary>
        internal static string CooldownReport()
        {
            var parts = new List<string>();
            foreach (RavenAbility a in RavenAbilities.All)
            {
                if (a.Passive) continue;
                float left = Left(a.Id);
                parts.Add(a.Name + " " + (left <= 0f ? "готова" : RavenAbilities.Span(left)));
            }
            return "Перезарядки: " + string.Join(", ", parts.ToArray())
                + ". Останній шанс: " + LastChance.Status()
                + ". Кривава лють: " + BloodFury.Status();
        }
        internal static float LeftOf(string id) { return Left(id); }
        /// <summary>
        /// The first call for an id turns the saved remaining seconds into an absolute ready time
        /// and caches it; later calls use only the cache until ReadyAt is cleared. Negative saved
        /// values count as zero. The result goes negative once ready, so callers test &lt;= 0.
        /// Example: 120 saved, first asked at Time.time 500, gives a ready time of 620; at 560 Left
        /// returns 60.
        /// </summary>
        private static float Left(string id)
        {
            if (!ReadyAt.TryGetValue(id, out float ready))
            {
                Player player = Player.m_localPlayer;
                float saved = player != null ? WorldTime.Left(player.m_customData, CooldownKey + id) : 0f;
                ready = Time.time + Mathf.Max(0f, saved);
                ReadyAt[id] = ready;
            }
            return ready - Time.time;
        }
        /// <summary>
        /// Full cooldown length in seconds for an id. Thoughts are floored at 1 s before
        /// Trust.Sooner. The Lerp cases move from the base value toward its Top value with trust
        /// and are rounded by Trust.RoundTime. The strike and dome/heal cases also apply the Norov
        /// and GearFx multipliers. Unknown ids get 5 s.
        /// </summary>
        internal static float CooldownSeconds(string id)
        {
            switch (id)
            {
                case "thought": return Trust.Sooner(false, Mathf.Max(1f, ThoughtCooldown));
                case "mthought": return Trust.Sooner(true, Mathf.Max(1f, MuninThoughtCooldown));
                case "scout": return Trust.Sooner(false, ScoutCooldown);
                case "light": return Trust.Sooner(false, LightCooldown);
                case "leap": return Trust.RoundTime(Trust.Lerp(false, LeapCooldown, LeapCooldownTop));
                case "shadow": return Trust.RoundTime(Trust.Lerp(false, ShadowCooldown, ShadowCooldownTop));
                case "dome": return Trust.RoundTime(Trust.Lerp(false, DomeCooldown, DomeCooldownTop) * GearFx.GuardCooldownMul(false));
                case "hstrike": return Trust.Sooner(false, Strike.HuginCooldown * Norov.CooldownMul(Trust.Worn(false)) * GearFx.StrikeCooldownMul(Trust.Worn(false)));
                case "mstrike": return Trust.Sooner(true, Strike.MuninCooldown * Norov.CooldownMul(Trust.Worn(true)) * GearFx.StrikeCooldownMul(Trust.Worn(true)));
                case "scream": return Trust.RoundTime(Trust.Lerp(true, ScreamCooldown, ScreamCooldownTop));
                case "fury": return Trust.RoundTime(Trust.Lerp(true, FuryCooldown, FuryCooldownTop));
                case "wings": return Trust.RoundTime(Trust.Lerp(true, WingsCooldown, WingsCooldownTop));
                case "heal": return Trust.RoundTime(Trust.Lerp(true, HealCooldown, HealCooldownTop) * GearFx.GuardCooldownMul(true));
                default: return 5f;
            }
        }
        /// <summary>
        /// Pushes readiness back: the current remaining time (never below zero) plus the extra
        /// seconds, written to both the cache and the saved copy. Example: 30 s left plus 60 gives
        /// 90 s.
        /// </summary>
        internal static void Delay(string id, float seconds)
        {
            float remain = Mathf.Max(0f, Left(id)) + Mathf.Max(0f, seconds);
            ReadyAt[id] = Time.time + remain;
            Player player = Player.m_localPlayer;
            if (player != null) WorldTime.Set(player.m_customData, CooldownKey + id, remain);
        }
        /// <summary>
        /// Takes a share of the full cooldown off the time that remains. Share is clamped to 0..1
        /// and the full cooldown is at least 1 s; a result below zero means ready now. Example: 300
        /// s full, 200 s left, share 0.25 gives 200 − 75 = 125 s.
        /// </summary>
        internal static void LetOff(string id, float share)
        {
            float remain = Left(id) - Mathf.Max(1f, CooldownSeconds(id)) * Mathf.Clamp01(share);
            ReadyAt[id] = Time.time + Mathf.Max(0f, remain);
            Player player = Player.m_localPlayer;
            if (player != null) WorldTime.Set(player.m_customData, CooldownKey + id, Mathf.Max(0f, remain));
        }
        /// <summary>
        /// Starts the full cooldown, at least 1 s, and saves it so a reload keeps the remaining
        /// time.
        /// </summary>
        private static void Cooldown(string id)
        {
            float remain = Mathf.Max(1f, CooldownSeconds(id));
            ReadyAt[id] = Time.time + remain;
            Player player = Player.m_localPlayer;
            if (player != null) WorldTime.Set(player.m_customData, CooldownKey + id, remain);
        }

        /// <summary>
        /// Needs ZRoutedRpc.instance to exist, since it is dereferenced directly; the helper
        /// registrations follow the raven speech RPC.
        /// </summary>
        internal static void Register()
        {
            ZRoutedRpc.instance.Register<ZPackage>(RpcSay, OnSay);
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
            RavenAura.Register();
            Dome.Register();
            Strike.Register();
            Marks.Register();
        }
        /// <summary>
        /// Per-frame work. The ticks before the player check run even with no local player,
        /// including scout pins and ore expiry. Everything after it needs the player and the worn
        /// raven items.
        /// </summary>
        internal static void Update(Plugin plugin)
        {
            RavenItem.TickIcons();
            Shoulder.Tick();
            Slow.Frame();
            RavenLight.Tick();
            WingsFx.Tick();
            RavenBook.Update();
            RavenKeys.Update();
            DropLook.Tick();
            Shadow.TickOthers();
            Dome.Tick();
            Marks.Tick();
            // The scout tick runs only while a scout is in progress; ore pins expire on their own
            // clock, which can outlast the scout.
            if (_scoutUntil > 0f) TickScout();
            if (_orePinsUntil > 0f && Time.time >= _orePinsUntil) ClearOre();
            Player p = Player.m_localPlayer;
            if (p == null) return;
            Leap.Tick(p);
            Shadow.Tick(p);
            WeakPassive.Tick(p);
            ItemDrop.ItemData huginWorn, muninWorn;
            RavenItem.Worn(p, out huginWorn, out muninWorn);
            // The heavier batch runs at most every 0.5 s; SyncSoon and StrikeAbility zero the
            // timer to bring it forward to the next frame.
            if (Time.time >= _nextSync)
            {
                _nextSync = Time.time + 0.5f;
                RavenItem.KeepSingle(p);
                Perks.Sync(p);
                Power.Tick(p);
                Perks.ShoulderName(p);
                Strike.Watch(p);
                Perches.Tick(p);
                // Publishes whether each raven is present (worn and not away) and its shown trust
                // level, which is 0 when that raven isn't worn.
                Shoulder.Publish(p, huginWorn != null && !Trust.Away(huginWorn),
                    muninWorn != null && !Trust.Away(muninWorn),
                    huginWorn != null ? Trust.ShownLevel(false, huginWorn) : 0,
                    muninWorn != null ? Trust.ShownLevel(true, muninWorn) : 0);
                RavenLight.Publish(p);
                WingsFx.Publish(p);
                Shadow.Publish(p);
                Fury.Publish(p);
                Outfits.Publish(p, huginWorn, muninWorn);
                Norov.Publish(p, huginWorn, muninWorn);
                Voice.Publish(p, huginWorn, muninWorn);
                Gossip.Publish(p, huginWorn, muninWorn);
                RavenSeat.Tick(p);
                Loyal.Tick(p);
                RavenTalk.Tick(p);
                EmoteTalk.Tick(p);
                CrossTalk.Tick(p);
                Nicks.Tick(p);
                Trust.Tick(p);
                Backup.Tick(p);
                MuninDeeds.Tick(p);
                Cozy.Tick(p);
            }
        }
        /// <summary>
        /// Only reports: when the id is still cooling, it shows the wait and returns false without
        /// starting or charging anything.
        /// </summary>
        private static bool Ready(Player p, string id, string what)
        {
            float left = Left(id);
            if (left <= 0f) return true;
            RavenMsg.Center(p, what + ". Зачекай " + RavenAbilities.Span(left));
            return false;
        }
        // Ability gestures are visual-only.
        private static void Animate(Player p, string what)
        {
            // Three names are set as animator triggers on the synced animation, and only when not
            // attacking or drawing a bow; every other name is played as an emote, after marking
            // the next second as ours in EmoteTalk. Failures are logged, not thrown, so a broken
            // gesture never stops an ability that has already paid and started its cooldown.
            if (!Animations || p == null || string.IsNullOrEmpty(what)) return;
            try
            {
                if (what == "gpower" || what == "eat" || what == "equip_hip")
                {
                    ZSyncAnimation anim = ZAnim != null ? ZAnim.GetValue(p) as ZSyncAnimation : null;
                    if (anim != null && !p.InAttack() && !p.IsDrawingBow()) anim.SetTrigger(what);
                }
                else
                {
                    EmoteTalk.OursUntil = Time.time + 1f;
                    p.StartEmote(what);
                }
            }
            catch (Exception e) { if (Plugin.Instance != null) Plugin.Instance.Log("Raven ability gesture failed: " + e.Message); }
        }
        internal static void SayFromShoulder(Player p, bool munin, string line) { Speak(p, munin, line); }
        /// <summary>
        /// Map area Explore clears on a scout, moving from ScoutRevealRadius toward
        /// ScoutRevealRadiusTop with Hugin's trust.
        /// </summary>
        internal static float RevealRadius() { return Trust.Lerp(false, ScoutRevealRadius, ScoutRevealRadiusTop); }
        // How long to stay quiet for this line: the reading time, never less than 6 s.
        private static float SaySeconds(string line)
        { return Mathf.Max(Mathf.Clamp(4f + ((line != null ? line.Length : 0) / 20f), 6f, 18f), RavenSpeech.ReadSeconds(line)); }
        /// <summary>
        /// True while speech is quieted or a talk or cross-talk bubble is playing for this player.
        /// </summary>
        internal static bool Hushed(Player p)
        { return Cozy.Quieted || (p != null && (TalkBubble.Playing(p) || CrossBubble.Busy(p))); }
        // The fifty-fifty behind a passive remark, spoken centrally so every passive keeps the same chance.
        internal static bool PassiveSpeaks() { return UnityEngine.Random.value < PassiveTalkChance; }
        /// <summary>
        /// Needs both the away flag and a time before the return. Report clears the flag on return,
        /// so Scouting turns false while the pins stay up.
        /// </summary>
        internal static bool Scouting()
        { return Shoulder.HuginAway && Time.time < _scoutBackAt; }
        internal static float ScoutLeft()
        { return Mathf.Max(0f, _scoutBackAt - Time.time); }
        /// <summary>
        /// Order: already flying, refusal, cooldown, targets, timid refusal, then payment. The
        /// cooldown starts only after Spend succeeds, so a refused or unpaid strike costs nothing.
        /// A reason text from Targets is shown top-left but does not stop the launch.
        /// </summary>
        private static void StrikeAbility(Player p, bool munin, ItemDrop.ItemData item)
        {
            if (item == null) return;
            if (Strike.Busy(p, munin))
            { RavenMsg.Center(p, Plugin.RavenName(munin) + " ще в польоті"); return; }
            string refused = Strike.Refused(p);
            if (refused != null) { RavenMsg.Center(p, refused); return; }
            string id = munin ? "mstrike" : "hstrike";
            if (!Ready(p, id, munin ? "Мунін ще чистить кігті" : "Хугін ще переводить подих")) return;
            string why;
            var near = Strike.Targets(p, munin, Strike.RangeOf(item), out why);
            string timid = Quirks.TimidRefuses(p, munin, near);
            if (timid != null) { RavenMsg.Center(p, timid); return; }
            float pay = Strike.CostOf(munin, item);
            if (!Power.Spend(p, munin, pay)) return;
            Cooldown(id);
            if (why != null) p.Message(MessageHud.MessageType.TopLeft,
                Plugin.RavenName(munin) + ": " + why + (near.Count > 0 ? " · бере найближчу" : ""));
            Strike.Launch(p, munin, item, Power.Price(munin, pay), near);
            // Brings the next half-second batch forward, so Strike.Watch and the shoulder state
            // pick up the launch at once.
            _nextSync = 0f;
        }
        // The raven says what he meant, not which claw he did it with.
        internal static void StrikeSay(bool munin, string tag)
        {
            // Nothing is said when the composed line is empty; DomeSay, by contrast, falls back to
            // a fixed line.
            Player p = Player.m_localPlayer;
            if (p == null || Plugin.Instance == null) return;
            string line = Plugin.Instance.ComposeTagged(p, munin, tag);
            if (!string.IsNullOrEmpty(line)) Speak(p, munin, line);
        }
        // What the raven says up there, composed for the tag.
        // The hard-coded line only shows when nothing comes back.
        internal static void DomeSay(string tag, string fallback)
        {
            // Always speaks as Hugin.
            Player p = Player.m_localPlayer;
            if (p == null) return;
            string line = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, false, tag) : null;
            Speak(p, false, string.IsNullOrEmpty(line) ? fallback : line);
        }
        private static void Speak(Player p, bool munin, string line)
        {
            // Quiets this player's own chatter first, for the line's display time (SaySeconds: 4 s
            // plus one per 20 characters, held between 6 and 18, or the reading time if that is
            // longer). The grammar fix runs before both the local display and the broadcast, so
            // every listener gets the same text.
            Cozy.Quiet(SaySeconds(line));
            line = Grammar.Fix(line, p);
            Say(p, munin, line);
            Animator shoulderAnimator = Shoulder.LocalAnimator(munin);
            ShoulderLife.TalkOn(shoulderAnimator);
            ShoulderLife life = Shoulder.LocalLife(munin);
            // Wakes the shoulder bird for 4 s.
            if (life != null) life.Wake(4f);   // it is speaking to him, so he stirs and looks round
            if (ZRoutedRpc.instance == null) return;
            // The write order (name, position, raven flag, line) must match the read order in
            // OnSay.
            ZPackage pkg = new ZPackage();
            pkg.Write(p.GetPlayerName());
            pkg.Write(p.transform.position);
            pkg.Write(munin);
            pkg.Write(line);
            // Sent with target 0; OnSay skips the sender's own copy and drops listeners out of
            // range.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcSay, pkg);
        }

        private static void Say(Player who, bool munin, string line)
        {
            // Shows the line as the raven's shoulder bubble when RavenSpeech is on; otherwise as
            // chat NPC text above the player, titled with the raven's nickname in that raven's
            // colour.
            if (RavenSpeech.Enabled)
            {
                RavenSpeech.ShowShoulder(who, munin, SaySeconds(line), line); return;
            }
            if (Chat.instance == null) return;
            string color = munin ? "#C8102E" : "#FFC94A";
            Chat.instance.SetNpcText(who.gameObject, Vector3.up * 2.3f, 40f, SaySeconds(line), "<color=" + color + ">" + Nicks.Title(who, munin) + "</color>", line, false);
        }
        private static void OnSay(long sender, ZPackage pkg)
        {
            // Reads the fields in the order Speak wrote them.
            string who = pkg.ReadString();
            Vector3 pos = pkg.ReadVector3();
            bool munin = pkg.ReadBool();
            string line = pkg.ReadString();
            Player me = Player.m_localPlayer;
            // Drops the sender's own copy, and does nothing without a local player or a chat.
            if (me == null || sender == ZDOMan.GetSessionID() || Chat.instance == null) return;
            if (Vector3.Distance(me.transform.position, pos) > HearRange) return;
            // someone nearby is talking, so stay quiet for a moment
            if (Vector3.Distance(me.transform.position, pos) < 30f) Cozy.Quiet(SaySeconds(line));
            // Finds the speaking player by name among the others; the first match is used. If that
            // player is hidden by Shadow, the whole line is dropped: no bubble and no chat entry.
            Player owner = null;
            foreach (Player other in Player.GetAllPlayers())
            {
                if (other == null || other == me || other.GetPlayerName() != who) continue;
                if (Shadow.Flagged(other)) return;
                Say(other, munin, line);
                owner = other; break;
            }
            // The chat entry names the raven's nickname and the player when the speaker was found,
            // else the raven's default name and the sender's name; the chat's private hide timer
            // is then reset through Harmony's Traverse.
            string color = munin ? "#C8102E" : "#FFC94A";
            Chat.instance.AddString("<color=" + color + ">" +
                (owner != null ? Nicks.Name(owner, munin) + " (" + who + ")" : Plugin.RavenName(munin) + " → " + who) + "</color>",
                line, Talker.Type.Normal, false);
            Traverse.Create(Chat.instance).Field("m_hideTimer").SetValue(0f);
        }
        internal static bool UnderRoof(Player p)
        {
            // Counts as under a roof when inside an interior, in the Caves environment, or
            // sheltered inside a location whose name starts with TrollCave. Being sheltered
            // anywhere else does not count, so Scout still works from under an ordinary roof.
            if (p.InInterior()) return true;
            if (EnvMan.instance != null && EnvMan.instance.IsEnvironment("Caves")) return true;
            if (!p.InShelter()) return false;
            Location loc = Location.GetLocation(p.transform.position, true);
            return loc != null && loc.gameObject.name.StartsWith("TrollCave", StringComparison.Ordinal);
        }
        private static void Thought(Plugin plugin, Player p, bool munin)
        {
            // A ready AboutTalk shot supplies the line; otherwise the plugin composes one. An
            // empty line means no cost and no cooldown. After paying, if AboutTalk.Said has
            // already spoken, Speak and AfterThought are skipped, but the talk still counts toward
            // trust.
            string id = munin ? "mthought" : "thought";
            if (!Ready(p, id, munin ? "Мунін ще думає" : "Хугін ще думає")) return;
            AboutTalk.Shot about = AboutTalk.Try(p, munin);
            string line = about != null ? about.Line : plugin.ComposeThought(p, munin);
            if (string.IsNullOrEmpty(line)) return;
            if (!Power.Spend(p, munin, munin ? Power.MuninThoughtCost : Power.ThoughtCost)) return;
            Cooldown(id);
            if (AboutTalk.Said(p, munin, about)) { Trust.Talked(munin); return; }
            Speak(p, munin, line);
            RavenTalk.AfterThought(p, munin, line);
            Trust.Talked(munin);
        }
        private static string AsleepId(bool munin) { return munin ? "mthought_asleep" : "thought_asleep"; }
        /// <summary>
        /// Lets a raven that is not yet active answer a thought press. It costs no power, and its
        /// cooldown is set only in ReadyAt, not saved to custom data, so Reset or a reload clears
        /// it.
        /// </summary>
        private static void AsleepThought(Player p, bool munin)
        {
            string id = AsleepId(munin);
            if (!Ready(p, id, Plugin.RavenName(munin) + " тебе ігнорує")) return;
            ReadyAt[id] = Time.time + Mathf.Max(1f, AsleepThoughtCooldown);
            string line = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, munin, "asleep_talk") : null;
            Speak(p, munin, string.IsNullOrEmpty(line) ? (munin ? "Відвали." : "Відійди. Я тебе не знаю.") : line);
        }
        // Hugin "flies away" for ScoutAwaySeconds, then reports back and his pins stay
        // on the map for ScoutSeconds.

        private static readonly List<Minimap.PinData> Pins = new List<Minimap.PinData>();
        /// <summary>
        /// Enemy pins live in Pins and are rebuilt on every MarkEnemies. OrePins holds the ore pins
        /// and also the dungeon pins from MarkDungeons, so ClearOre removes both kinds together.
        /// </summary>
        private static readonly List<Minimap.PinData> OrePins = new List<Minimap.PinData>();
        internal static float ScoutDungeonRadius = 300f, ScoutDungeonRadiusTop = 450f; // dungeon pins around the scouting spot; 0 disables
        /// <summary>
        /// Dungeon search radius for a scout, moving from ScoutDungeonRadius toward its Top value
        /// with Hugin's trust.
        /// </summary>
        internal static float DungeonRadius() { return Trust.Lerp(false, ScoutDungeonRadius, ScoutDungeonRadiusTop); }
        // pin icons, remembered per creature name
        private static readonly Dictionary<string, Sprite> TrophyIcons = new Dictionary<string, Sprite>();
        /// <summary>
        /// Reflection handle to Minimap's Explore(Vector3, float); when it is null the scout
        /// reveals no map area but still pins.
        /// </summary>
        private static readonly MethodInfo Explore = AccessTools.Method(typeof(Minimap), "Explore", new Type[] { typeof(Vector3), typeof(float) });
        private static void Scout(Player p)
        {
            // Checks before payment: already scouting, under a roof, then cooldown. With no
            // minimap or a failed payment it stops silently. Any pins still up from an earlier
            // scout are cleared so they don't pile up.
            if (Scouting()) { RavenMsg.Center(p, "Хугін уже на розвідці"); return; }
            if (UnderRoof(p)) { RavenMsg.Center(p, "Тут, під землею, Хугіну нікуди злетіти.\nВийди під небо — тоді й розвідаємо."); return; }
            if (!Ready(p, "scout", "Хугін ще відпочиває після розвідки")) return;
            if (Minimap.instance == null || !Power.Spend(p, false, Power.ScoutCost)) return;
            if (_scoutUntil > 0f) EndScout();
            Cooldown("scout");
            Nicks.OnScout(p, false);
            // With the defaults, starting at t gives a return at t+12 and an end of enemy pinning
            // at t+42; the floors keep the flight at least 2 s and the pin phase at least 5 s.
            _scoutBackAt = Time.time + Mathf.Max(2f, ScoutAwaySeconds);
            _scoutUntil = _scoutBackAt + Mathf.Max(5f, ScoutSeconds);
            _scoutFrom = p.transform.position; _nextPins = 0f;
            // Power.Scouting is true only for the duration of the Explore call, and the finally
            // block resets it even if Explore throws.
            Power.Scouting = true;
            try { if (Explore != null) Explore.Invoke(Minimap.instance, new object[] { p.transform.position, RevealRadius() }); }
            catch (Exception e) { if (Plugin.Instance != null) Plugin.Instance.Log("Raven scouting could not clear the map: " + e.Message); }
            finally { Power.Scouting = false; }
            Animate(p, "point");
            string line = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, false, "scout") : null;
            Speak(p, false, string.IsNullOrEmpty(line) ? "Полетів дивитися. Дивись на мапу." : line);
            Orders.GiveWay(p, false, "лечу на розвідку");
            // The away flag is set last, after the departure line and the give-way order, so
            // Scouting and the shoulder checks turn on from here.
            Shoulder.HuginAway = true;
            SoundBack.PlayNamed(ScoutSound, p.transform, ScoutSoundDelay, ScoutSoundStretch);
            RavenMsg.Center(p, "Хугін полетів на розвідку. Дивись на мапу.");
        }

        private static void TickScout()
        {
            // Three phases. While the flag is set and the return time hasn't come, nothing
            // happens. On the first tick at or after the return, enemies, ore and dungeons are
            // marked and Report clears the flag. After that, enemy pins are refreshed once a
            // second until _scoutUntil ends the scout.
            if (Time.time >= _scoutUntil) { EndScout(); return; }
            if (Shoulder.HuginAway)
            {
                if (Time.time < _scoutBackAt) return;
                MarkEnemies();
                // Ore and dungeons are searched around the spot Hugin flew from; enemies around
                // wherever the player is now. MarkOre must run before MarkDungeons, because it
                // clears OrePins, which the dungeon pins go into.
                MarkOre(_scoutFrom); MarkDungeons(_scoutFrom);
                Report();
                return;
            }
            if (Time.time < _nextPins) return;
            MarkEnemies();
        }

        private static void MarkEnemies()
        {
            // Rebuilds the enemy pins from scratch. Reach is ScoutEnemyRadius times the trust and
            // Norov multipliers, compared against squared distance, so a reach of 100 tests
            // sqrMagnitude against 10000. Players, the dead, tamed creatures and non-enemies are
            // skipped.
            _nextPins = Time.time + 1f;
            ClearPins();
            Player p = Player.m_localPlayer;
            if (p == null || Minimap.instance == null) return;
            float reach = ScoutEnemyRadius * Trust.Mul(false, 0.05f) * Norov.ScoutMul(Trust.Worn(false));
            Vector3 me = p.transform.position;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsPlayer() || c.IsDead() || c.IsTamed()) continue;
                if ((c.transform.position - me).sqrMagnitude > reach * reach) continue;
                if (!BaseAI.IsEnemy(p, c)) continue;
                string name = Localization.instance != null ? Localization.instance.Localize(c.m_name) : c.m_name;
                // The boss prefix is what Report counts bosses by, so the two must stay in step;
                // boss pins are also animated.
                if (c.IsBoss()) name = "‼ " + name;
                Minimap.PinData pin = Minimap.instance.AddPin(c.transform.position, ScoutPin, name, false, false, 0L);
                Icon(pin, Trophy(c));
                if (c.IsBoss()) pin.m_animate = true;
                Pins.Add(pin);
            }
        }

        private static void Report()
        {
            // Runs once per scout, on the return tick. It clears the away flag, then reports the
            // enemy count (and whether a boss is among them) together with the ore and dungeon
            // summaries just built, both as speech and as a centre message.
            Shoulder.HuginAway = false; // back at the shoulder
            Player p = Player.m_localPlayer;
            if (p == null) return;
            int total = 0, boss = 0;
            foreach (Minimap.PinData pin in Pins)
            { if (pin == null) continue; total++; if (pin.m_name != null && pin.m_name.StartsWith("‼")) boss++; }
            string line = total == 0
                ? "Повернувся. Довкола тихо, можна дихати."
                : boss > 0 ? "Повернувся. Ворогів поруч — " + total + ", і серед них бос! Глянь на мапу."
                : "Повернувся. Ворогів поруч — " + total + ". Вони на мапі.";
            if (!string.IsNullOrEmpty(_oreSummary)) line += " Руда поруч: " + _oreSummary + ".";
            if (!string.IsNullOrEmpty(_dungeonSummary)) line += " І вхід під землю: " + _dungeonSummary + ".";
            Speak(p, false, line);
            RavenMsg.Center(p, (total == 0 ? "Хугін повернувся: довкола тихо." : "Хугін повернувся: ворогів поруч — " + total + ".")
                + (string.IsNullOrEmpty(_oreSummary) ? "" : "\nРуда поруч: " + _oreSummary + ".")
                + (string.IsNullOrEmpty(_dungeonSummary) ? "" : "\nПідземелля: " + _dungeonSummary + "."));
        }
        // A pin with a picture instead of the map's generic marker.
        internal static void Icon(Minimap.PinData pin, Sprite icon)
        {
            // Sets the pin's own icon and, when the pin is already drawn, its UI sprite too.
            if (pin == null || icon == null) return;
            pin.m_icon = icon;
            if (pin.m_iconElement != null) pin.m_iconElement.sprite = icon;
        }
        // The creature's own trophy, else a kindred creature's, else a generic enemy icon.
        internal static Sprite Trophy(Character c)
        {
            // Cached per creature m_name (null counts as empty), so creatures sharing a name share
            // an icon. It looks at drops first (the first drop of trophy type), then a kindred
            // trophy, then the generic enemy icon. Whatever comes out, null included, is cached
            // and never looked up again.
            string key = c.m_name ?? "";
            Sprite cached;
            if (TrophyIcons.TryGetValue(key, out cached)) return cached;
            Sprite icon = null;
            var drop = c.GetComponent<CharacterDrop>();
            if (drop != null && drop.m_drops != null)
                foreach (var d in drop.m_drops)
                {
                    var it = d.m_prefab != null ? d.m_prefab.GetComponent<ItemDrop>() : null;
                    if (it != null && it.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy)
                    { icon = it.m_itemData.GetIcon(); break; }
                }
            if (icon == null) icon = KinTrophy(Utils.GetPrefabName(c.gameObject));
            if (icon == null) icon = AbilityIcons.For("enemy", false);
            TrophyIcons[key] = icon;
            return icon;
        }

        // The trophy whose name shares the longest start with the prefab name,
        // at least four letters of it.
        private static Sprite KinTrophy(string prefab)
        {
            // Picks the trophy whose name, after its six-letter Trophy prefix, shares the longest
            // case-insensitive start with the prefab name. The strict > with a starting best of 3
            // needs at least four letters, and on a tie the first one found is kept. Example:
            // prefab Greydwarf_Elite against TrophyGreydwarf gives the stem greydwarf, 9 letters
            // in common, which wins.
            if (ObjectDB.instance == null || string.IsNullOrEmpty(prefab)) return null;
            string want = prefab.ToLowerInvariant();
            Sprite best = null; int bestMatch = 3;
            foreach (GameObject item in ObjectDB.instance.m_items)
            {
                ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
                if (drop == null || drop.m_itemData.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Trophy) continue;
                if (!item.name.StartsWith("Trophy")) continue;
                string stem = item.name.Substring(6).ToLowerInvariant();
                int n = 0;
                while (n < stem.Length && n < want.Length && stem[n] == want[n]) n++;
                if (n > bestMatch) { bestMatch = n; best = drop.m_itemData.GetIcon(); }
            }
            return best;
        }
        private static void MarkOre(Vector3 at)
        {
            // Replaces the previous ore pins and summary. Reach is ScoutOreRadius times the same
            // trust and Norov multipliers used for enemies. A radius of 0 or less leaves the scout
            // with no ore pins and an empty summary.
            ClearOre();
            _oreSummary = null;
            if (Minimap.instance == null || ScoutOreRadius <= 0f) return;
            var found = new List<OreFind>();
            _oreReach = ScoutOreRadius * Trust.Mul(false, 0.05f) * Norov.ScoutMul(Trust.Worn(false));
            try
            {
                // Three kinds of rock are searched, each by the first ore-like item in its drop
                // table; Consider applies the boss gate, the reach, the de-duplication and a cap
                // of 60 finds.
                foreach (var rock in UnityEngine.Object.FindObjectsByType<MineRock5>(FindObjectsSortMode.None))
                    Consider(found, at, rock.transform.position, Ore(rock.m_dropItems));
                foreach (var rock in UnityEngine.Object.FindObjectsByType<MineRock>(FindObjectsSortMode.None))
                    Consider(found, at, rock.transform.position, Ore(rock.m_dropItems));
                foreach (var drop in UnityEngine.Object.FindObjectsByType<DropOnDestroyed>(FindObjectsSortMode.None))
                    Consider(found, at, drop.transform.position, Ore(drop.m_dropWhenDestroyed));
            }
            catch (Exception e)
            { if (Plugin.Instance != null) Plugin.Instance.Log("Raven scouting could not look for ore: " + e.Message); }
            // one pin per deposit, not a crust of them
            var byName = new Dictionary<string, int>();
            var order = new List<string>();
            foreach (OreFind f in found)
            {
                string nm = Localization.instance != null ? Localization.instance.Localize(f.Item.m_itemData.m_shared.m_name) : f.Item.m_itemData.m_shared.m_name;
                Minimap.PinData pin = Minimap.instance.AddPin(f.Pos, ScoutPin, nm, false, false, 0L);
                Icon(pin, f.Item.m_itemData.GetIcon());
                OrePins.Add(pin);
                if (byName.ContainsKey(nm)) byName[nm]++;
                else { byName[nm] = 1; order.Add(nm); }
            }
            // Ore pins expire after ScoutOreMinutes, at least half a minute (default 5 minutes,
            // 300 s); the timer is set only when pins exist.
            if (OrePins.Count > 0) _orePinsUntil = Time.time + Mathf.Max(0.5f, ScoutOreMinutes) * 60f;
            var parts = new List<string>();
            // Summary in first-seen order, such as "name ×3, name ×1": the count is always shown
            // here, unlike the dungeon summary.
            foreach (string nm in order) parts.Add(nm.ToLowerInvariant() + " ×" + byName[nm]);
            _oreSummary = string.Join(", ", parts.ToArray());
            if (Plugin.Instance != null)
                Plugin.Instance.Log("Raven scouting: " + found.Count + " ore deposits marked"
                    + (found.Count > 0 ? " (" + _oreSummary + ")" : ""));
        }
        // A named pin on every dungeon entrance within reach of the scouting spot.
        private static void MarkDungeons(Vector3 at)
        {
            // Dungeon pins go into OrePins, so they share the ore expiry and are removed by
            // ClearOre. When no ore pins set the timer, the same expiry is started here.
            // Vector3.zero turns off the direction filter.
            _dungeonSummary = null;
            if (ScoutDungeonRadius <= 0f) return;
            _dungeonSummary = PinDungeons(at, DungeonRadius(), Vector3.zero, OrePins);
            if (_dungeonSummary == null) return;
            if (_orePinsUntil <= 0f) _orePinsUntil = Time.time + Mathf.Max(0.5f, ScoutOreMinutes) * 60f;
            if (Plugin.Instance != null)
                Plugin.Instance.Log("Raven scouting: dungeons marked (" + _dungeonSummary + ")");
        }
        // A non-zero `ahead` keeps only what lies ahead; pins land in `pins`.
        internal static string PinDungeons(Vector3 at, float radius, Vector3 ahead,
            List<Minimap.PinData> pins)
        {
            // Pins every location within radius of the point that has an interior or a generator
            // and returns the summary, or null when nothing matched or there is no minimap. With a
            // non-zero ahead, the unit direction to the location must have a dot product of at
            // least 0.3 with ahead; for a unit-length ahead that is a cone about 72° either side.
            // Names seen more than once get a count, such as "name ×2".
            if (Minimap.instance == null || radius <= 0f) return null;
            Dictionary<string, int> byName = null;
            List<string> order = null;
            try
            {
                foreach (Location loc in UnityEngine.Object.FindObjectsByType<Location>(FindObjectsSortMode.None))
                {
                    if (loc == null) continue;
                    if (!loc.m_hasInterior && loc.m_generator == null) continue;
                    Vector3 d = loc.transform.position - at;
                    if (d.sqrMagnitude > radius * radius) continue;
                    if (ahead != Vector3.zero && Vector3.Dot(d.normalized, ahead) < 0.3f) continue;
                    string name = DungeonName(loc.gameObject.name);
                    Minimap.PinData pin = Minimap.instance.AddPin(loc.transform.position, ScoutPin, name, false, false, 0L);
                    Icon(pin, DungeonIcon());
                    pins.Add(pin);
                    if (byName == null) { byName = new Dictionary<string, int>(); order = new List<string>(); }
                    if (byName.ContainsKey(name)) byName[name]++; else { byName[name] = 1; order.Add(name); }
                }
            }
            catch (Exception e)
            { if (Plugin.Instance != null) Plugin.Instance.Log("Raven scouting could not look for dungeons: " + e.Message); }
            if (byName == null) return null;
            var parts = new List<string>();
            foreach (string name in order) parts.Add(byName[name] > 1 ? name + " ×" + byName[name] : name);
            return string.Join(", ", parts.ToArray());
        }

        // Which dungeon a location is, by the start of its object name.
        private static readonly KeyValuePair<string, string>[] DungeonNames =
        {
            new KeyValuePair<string, string>("SunkenCrypt", "затоплений склеп"),
            new KeyValuePair<string, string>("Crypt", "поховальна камера"),
            new KeyValuePair<string, string>("TrollCave", "печера тролів"),
            new KeyValuePair<string, string>("MountainCave", "морозна печера"),
            new KeyValuePair<string, string>("Mistlands_DvergrTownEntrance", "заражена шахта"),
            new KeyValuePair<string, string>("Hildir", "схованка, яку шукає Гільдір"),
        };
        /// <summary>
        /// First prefix in DungeonNames that the object name starts with, ordinal; unmatched names
        /// get the generic word.
        /// </summary>
        private static string DungeonName(string objectName)
        {
            foreach (var kv in DungeonNames)
                if (objectName.StartsWith(kv.Key, StringComparison.Ordinal)) return kv.Value;
            return "підземелля";
        }
        private static Sprite _dungeonIcon;
        /// <summary>
        /// The CryptKey item's icon, cached once found; while it is null the lookup is retried on
        /// every call.
        /// </summary>
        private static Sprite DungeonIcon()
        {
            if (_dungeonIcon != null) return _dungeonIcon;
            GameObject key = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("CryptKey") : null;
            ItemDrop drop = key != null ? key.GetComponent<ItemDrop>() : null;
            _dungeonIcon = drop != null ? drop.m_itemData.GetIcon() : null;
            return _dungeonIcon;
        }
        // Ore that is not marked until the boss named here is down, keyed on the
        // start of the ore item's prefab name. Ore not listed is always marked.
        private static readonly KeyValuePair<string, string>[] OreBoss =
        {
            new KeyValuePair<string, string>("CopperOre", "defeated_gdking"),
            new KeyValuePair<string, string>("TinOre", "defeated_gdking"),
            new KeyValuePair<string, string>("IronScrap", "defeated_bonemass"),
            new KeyValuePair<string, string>("IronOre", "defeated_bonemass"),
            new KeyValuePair<string, string>("SilverOre", "defeated_dragon"),
            new KeyValuePair<string, string>("BlackMetalScrap", "defeated_goblinking"),
            new KeyValuePair<string, string>("CopperScrap", "defeated_queen"),
            new KeyValuePair<string, string>("Flametal", "defeated_fader"),
        };
        /// <summary>
        /// Ore is marked only once the boss keyed by its prefab-name prefix is beaten; the first
        /// matching prefix decides, and unlisted ore is always marked.
        /// </summary>
        private static bool OreKnown(ItemDrop ore)
        {
            string name = ore.gameObject.name;
            foreach (var kv in OreBoss)
                if (name.StartsWith(kv.Key, StringComparison.Ordinal)) return BossBeaten(kv.Value);
            return true;
        }
        private static bool BossBeaten(string key)
        {
            // Either the world's global key or the player's own unique key counts as beaten.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key)) return true;
            Player pl = Player.m_localPlayer;
            return pl != null && pl.HaveUniqueKey(key);
        }
        // remembered so the report can name what was marked
        private static string _oreSummary, _dungeonSummary;
        private static void Consider(List<OreFind> found, Vector3 at, Vector3 pos, ItemDrop ore)
        {
            // Checks in order: null or cap of 60 reached, boss gate, squared distance against
            // _oreReach (set by MarkOre before any call), then a duplicate test. The same item
            // found within 6 units of an earlier find is dropped, so two pieces of one rock 3
            // apart with the same ore make one pin.
            if (ore == null || found.Count >= 60) return;
            if (!OreKnown(ore)) return; // a pin nobody can act on yet
            if ((at - pos).sqrMagnitude > _oreReach * _oreReach) return;
            foreach (var f in found)
                if (f.Item == ore && Vector3.Distance(f.Pos, pos) < 6f) return; // same spot, same drop: one pin
            found.Add(new OreFind { Item = ore, Pos = pos });
        }
        /// <summary>
        /// One accepted ore find: the item that drops and where.
        /// </summary>
        private sealed class OreFind { public ItemDrop Item; public Vector3 Pos; }
        // The usual material: the first list entry that is actually ore.
        private static ItemDrop Ore(DropTable table)
        {
            // Returns the first entry of the drop table whose item passes IsOre; later entries are
            // ignored, as is a null table or list.
            if (table == null || table.m_drops == null) return null;
            foreach (DropTable.DropData d in table.m_drops)
            {
                ItemDrop it = d.m_item != null ? d.m_item.GetComponent<ItemDrop>() : null;
                if (IsOre(it)) return it;
            }
            return null;
        }
        private static bool IsOre(ItemDrop it)
        {
            // Ore-like means the item's object name contains Ore or Scrap, case-sensitive.
            if (it == null) return false;
            string n = it.gameObject.name;
            return n.IndexOf("Ore", StringComparison.Ordinal) >= 0 || n.IndexOf("Scrap", StringComparison.Ordinal) >= 0;
        }
        private static void ClearOre()
        {
            // Removes ore and dungeon pins alike and zeroes the expiry, so Update stops checking
            // it.
            if (Minimap.instance != null)
                foreach (Minimap.PinData pin in OrePins)
                    if (pin != null) Minimap.instance.RemovePin(pin);
            OrePins.Clear(); _orePinsUntil = 0f;
        }

        private static void EndScout()
        {
            // Ends only the enemy-pin side of a scout; ore and dungeon pins stay until their own
            // expiry. _scoutBackAt is left as it is, but Scouting turns false because the away
            // flag is cleared.
            ClearPins(); _scoutUntil = 0f;
            Shoulder.HuginAway = false;
        }
        private static void ClearPins()
        {
            if (Minimap.instance != null)
                foreach (Minimap.PinData pin in Pins)
                    if (pin != null) Minimap.instance.RemovePin(pin);
            Pins.Clear();
        }

        private static void LightAbility(Player p)
        {
            // The line is spoken only with LightTalkChance probability, rolled after the light is
            // already lit, paid for and on cooldown.
            if (!Ready(p, "light", "Хугін ще шукає світляка")) return;
            if (!Power.Spend(p, false, Power.LightCost)) return;
            Cooldown("light"); RavenLight.Start(p); RavenLight.Publish(p);
            Animate(p, "toast");
            if (UnityEngine.Random.value >= LightTalkChance) return;
            string line = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, false, "light") : null;
            Speak(p, false, string.IsNullOrEmpty(line) ? "Тримай світло. Тепер хоч видно, куди ти вступаєш." : line);
        }
        private static void LeapAbility(Player p)
        {
            // An active leap is refused before the cooldown is checked, so the player is told to
            // jump rather than to wait.
            if (Leap.On(p)) { RavenMsg.Center(p, "Злет Хугіна ще діє: стрибай"); return; }
            if (!Ready(p, "leap", "Хугін ще не готовий підкинути тебе")) return;
            if (!Power.Spend(p, false, Power.LeapCost)) return;
            Cooldown("leap"); Leap.Start(p);
            LeapFx.Feathers(p);
            Animate(p, "cheer");
            string line = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, false, "leap") : null;
            Speak(p, false, string.IsNullOrEmpty(line) ? "Стрибай, поки закляття тримає. І стеж за часом." : line);
        }
        private static void ShadowAbility(Player p)
        {
            if (Shadow.On(p)) { RavenMsg.Center(p, "Ти вже в тіні"); return; }
            if (!Ready(p, "shadow", "Хугін ще не готовий сховати тебе")) return;
            if (!Power.Spend(p, false, Power.ShadowCost)) return;
            Cooldown("shadow"); Shadow.Start(p);
            string line = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, false, "shadow") : null;
            Speak(p, false, string.IsNullOrEmpty(line) ? "Тепер тебе ніхто не бачить. Заходь зі спини." : line);
        }
        private static void DomeAbility(Player p, ItemDrop.ItemData hugin)
        {
            // Dome.Refused goes before the cooldown check. Without a Hugin item the dome is raised
            // at level 1, otherwise at Hugin's shown trust level.
            string why = Dome.Refused(p);
            if (why != null) { RavenMsg.Center(p, why); return; }
            if (!Ready(p, "dome", "Хугін ще не відпочив після купола")) return;
            if (!Power.Spend(p, false, Power.DomeCost)) return;
            Cooldown("dome");
            Dome.Raise(p, hugin != null ? Trust.ShownLevel(false, hugin) : 1);
            Animate(p, "cheer");
            string line = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, false, "dome") : null;
            Speak(p, false, string.IsNullOrEmpty(line) ? "Стань під крило. Хай чекають." : line);
        }
        private static void FuryAbility(Player p)
        {
            // An active Fury effect blocks a second cast before any cost. The animated gesture
            // plays only when animations are on and the player isn't attacking or drawing a bow;
            // otherwise only the effect plays.
            if (p.GetSEMan().HaveStatusEffect(Fury.Hash)) { RavenMsg.Center(p, "Лють уже палає"); return; }
            if (!Ready(p, "fury", "Мунін ще не охолов")) return;
            if (!Power.Spend(p, true, Power.FuryCost)) return;
            Cooldown("fury"); Fury.Start(p); Fury.Publish(p); Fury.PlaySound(p);
            if (Animations && !p.InAttack() && !p.IsDrawingBow())
            { Fury.Gesture(); Animate(p, "gpower"); } else Fury.PlayFx(p);
            string line = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, true, "fury") : null;
            Speak(p, true, string.IsNullOrEmpty(line) ? "РУБАЙ ЇХ, СУКА!" : line);
        }
        private static void WingsAbility(Player p)
        {
            // An active Wings effect blocks a second cast before the cooldown and the cost.
            if (p.GetSEMan().HaveStatusEffect(Wings.Hash)) { RavenMsg.Center(p, "Попутний вітер уже несе тебе"); return; }
            if (!Ready(p, "wings", "Мунін ще не відсапався")) return;
            if (!Power.Spend(p, true, Power.WingsCost)) return;
            Cooldown("wings"); Wings.Start(p); WingsFx.Burst(p); WingsFx.Publish(p);
            Animate(p, "challenge");
            string line = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, true, "wings") : null;
            Speak(p, true, string.IsNullOrEmpty(line) ? "НОГИ В РУКИ, СУКА!" : line);
        }
        // No-op when already healing or at full health — no charge, no sound.
        private static void HealAbility(Player p)
        {
            // Full health means within 0.5 of the maximum, so 99.6 of 100 already counts;
            // Grammar.Fix resolves the {…|…} choice for this player.
            if (p.GetSEMan().HaveStatusEffect(RavenHeal.Hash)) { RavenMsg.Center(p, "Мунін уже тебе латає"); return; }
            if (p.GetHealth() >= p.GetMaxHealth() - 0.5f) { RavenMsg.Center(p, Grammar.Fix("Ти й так {цілий|ціла}, нема чого латати", p)); return; }
            if (!Ready(p, "heal", "Мунін ще не зібрався з силами")) return;
            if (!Power.Spend(p, true, Power.HealCost)) return;
            Cooldown("heal"); RavenHeal.Start(p); ShoulderLife.Hug(p);
            Animate(p, "equip_hip");
            string line = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, true, "heal") : null;
            Speak(p, true, string.IsNullOrEmpty(line) ? "ЖРИ, НЕ ЗДИХАЙ МЕНІ ТУТ!" : line);
        }
        private static void Scream(Player p)
        {
            // Pays and starts the cooldown before looking for targets, so an empty scream still
            // costs. It also brings the player out of Shadow.
            if (!Ready(p, "scream", "Мунін ще хрипить після крику")) return;
            if (!Power.Spend(p, true, Power.ScreamCost)) return;
            Cooldown("scream"); Animate(p, "roar"); ScreamFx.Play(p);
            Shadow.Reveal(p, false);
            int hit = 0; var feared = new List<Character>();
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsPlayer() || c.IsDead() || c.IsTamed() || !BaseAI.IsEnemy(p, c)) continue;
                // Radius is ScreamRadius times the trust and gear multipliers. Every enemy in
                // range is staggered away from the player; bosses are staggered and counted but
                // not frightened.
                Vector3 toC = c.transform.position - p.transform.position;
                if (toC.magnitude > ScreamRadius * Trust.Mul(true, 0.05f) * GearFx.ScreamMul()) continue;
                c.Stagger(toC.normalized);
                if (!c.IsBoss()) feared.Add(c);
                hit++;
            }
            Fear.Frighten(p.transform.position, feared);
            string line = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, true, "scream") : null;
            Speak(p, true, string.IsNullOrEmpty(line) ? "ГЕТЬ, СУКИ!" : line);
            if (hit == 0) p.Message(MessageHud.MessageType.TopLeft, "Мунін накричав на порожнечу");
        }

        // Each raven on his own rhythm: base cooldowns and the values they reach at top trust.
        internal static float FuryCooldown = 2700f, FuryCooldownTop = 1500f;
        /// <summary>
        /// Cooldowns are in seconds; both thought cooldowns are floored at 1 s in CooldownSeconds.
        /// </summary>
        internal static float ThoughtCooldown = 5f, MuninThoughtCooldown = 5f;
        /// <summary>
        /// Scout settings: ScoutAwaySeconds is the flight time, ScoutSeconds how long enemy pins
        /// stay after the return, ScoutOreMinutes is in minutes, and the radii are in world units
        /// before the trust multipliers.
        /// </summary>
        internal static float ScoutCooldown = 300f, ScoutSeconds = 30f, ScoutAwaySeconds = 12f, ScoutRevealRadius = 300f, ScoutRevealRadiusTop = 450f, ScoutOreRadius = 100f, ScoutOreMinutes = 5f, ScoutEnemyRadius = 100f;
        /// <summary>
        /// Each Top value is where the cooldown arrives at top trust through Trust.Lerp;
        /// ScreamRadius is the base reach before its multipliers.
        /// </summary>
        internal static float ScreamCooldown = 2400f, ScreamCooldownTop = 1500f, ScreamRadius = 6f;
        internal static float LightCooldown = 300f, WingsCooldown = 1200f, WingsCooldownTop = 600f;
        internal static float LeapCooldown = 1800f, LeapCooldownTop = 1440f;
        internal static float ShadowCooldown = 2400f, ShadowCooldownTop = 1200f;
        internal static float DomeCooldown = 600f, DomeCooldownTop = 420f;
        internal static float HealCooldown = 1800f, HealCooldownTop = 600f;
        internal static float PassiveTalkChance = 0.50f; // independent fifty-fifty behind each passive-bonus speech
        internal static float LightTalkChance = 0.50f;   // independent fifty-fifty behind his light line
        /// <summary>
        /// Asleep thought cooldown in seconds, floored at 1 s in AsleepThought.
        /// </summary>
        internal static float AsleepThoughtCooldown = 10f;
        /// <summary>
        /// Delay and stretch passed to SoundBack.PlayNamed for the scout departure sound.
        /// </summary>
        internal static float ScoutSoundDelay = 1f, ScoutSoundStretch = 1.4f;
        /// <summary>
        /// False turns off every gesture in Animate and sends Fury down its effect-only branch.
        /// </summary>
        internal static bool Animations = true;
    }
}
