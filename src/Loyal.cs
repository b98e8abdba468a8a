/*
 * Decides at the local player's death whether each worn raven stays equipped, and stages the
 * bird's return after respawn. Stays rolls a level-scaled chance, marks the item's custom data,
 * and records which bird stayed (false for Hugin, true for Munin) for one player ID. Tick must be
 * called repeatedly. After NoticeAfter seconds of life it plays a kaw, shows a centre message and
 * adds a 30-second status effect for each remembered bird still worn. Once the birds have landed
 * and LineAfterLanding more seconds pass, they speak. When both stayed, Munin's line waits four
 * seconds and is delivered by TickLate.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    internal static class Loyal
    {
        private const string StayedKey = "RavenWatch_stayed";

        internal static bool Enabled = true;
        /// <summary>
        /// Chance applies at UnlockLevel and ChanceTop at Trust.MaxLevel; ChanceOf interpolates
        /// between them.
        /// </summary>
        internal static float Chance = 0.3f, ChanceTop = 0.6f;   // at UnlockLevel and at max level
        internal static int UnlockLevel = 3;
        /// <summary>
        /// Stays adds a flag only if it is absent, so the list holds at most one false and one
        /// true.
        /// </summary>
        private static readonly List<bool> Stayed = new List<bool>();   // pending stay-flights
        /// <summary>
        /// Compared with GetPlayerID in Stays and Tick; a different ID discards the pending flags.
        /// </summary>
        private static long _stayedFor;                          // who those flights belong to
        internal static float NoticeAfter = 4f;                  // seconds of life before the flutter + line
        internal static float LineAfterLanding = 2.5f;           // patience — the cry comes after he's down

        // chance that a keeper's raven stays after their death, on their current level
        internal static float ChanceOf(ItemDrop.ItemData raven)
        {
            // A positive Trust.LevelAs overrides the raven's own level; with no item the level
            // falls back to 1.
            int lvl = Trust.LevelAs > 0 ? Trust.LevelAs : (raven != null ? Trust.Level(raven) : 1);
            // The span is at least 1, so there is no division by zero when MaxLevel is not above
            // UnlockLevel. If MaxLevel were 7, the span is 4 and level 5 gives t = 0.5, a chance
            // of 0.45. Any level at or below 3 clamps to Chance.
            int span = Mathf.Max(1, Trust.MaxLevel - UnlockLevel);
            return Mathf.Lerp(Chance, ChanceTop, Mathf.Clamp01((float)(lvl - UnlockLevel) / span));
        }

        // Ironwatch + Observant already keep the gear in the corpse — then the raven stays by right
        internal static bool WorldKeeps()
        {
            // Returns false when there is no zone system or no key set, and true if either key is
            // present.
            ZoneSystem z = ZoneSystem.instance;
            return z != null && z.m_globalKeysEnums != null &&
                   (z.m_globalKeysEnums.Contains(GlobalKeys.IronWatch) ||
                    z.m_globalKeysEnums.Contains(GlobalKeys.Observant));
        }
        /// <summary>
        /// A value of -1 means the post-respawn countdown has not started.
        /// </summary>
        private static float _aliveSince = -1f;
        private static float _satAt = -1f;     // when the bird reached his perch; the line waits for this
        private static bool _noticed;
        /// <summary>
        /// These flags fix which birds are announced in the current sequence; they are set when the
        /// notice fires.
        /// </summary>
        private static bool _hugin, _munin;
        /// <summary>
        /// The time Munin's deferred line is due, or -1 when none is pending.
        /// </summary>
        private static float _muninAt = -1f;

        /// <summary>
        /// Status-effect templates are filled lazily through RavenFx.Template and reused by later
        /// Mark calls.
        /// </summary>
        private static SE_Stats _markH, _markM;     // «Вірність Хугіна» / «Впертість Муніна»

        // death without a gate (the game clears a gate before dying) must not leave the mark
        internal static void Forget(Player p)
        {
            if (p == null) return;
            // The mark is cleared from carried items and shelved ravens alike.
            foreach (ItemDrop.ItemData i in p.GetInventory().GetAllItems())
                if (i.m_customData != null) i.m_customData.Remove(StayedKey);
            foreach (ItemDrop.ItemData i in RavenSeat.Shelved(p))
                if (i.m_customData != null) i.m_customData.Remove(StayedKey);
        }

        // off the shoulder alone is not a break — he may only be eating
        internal static void Mark(ItemDrop.ItemData item)
        {
            // Only the key's presence matters, since TakeStayed tests whether it was removed.
            if (item != null && item.m_customData != null) item.m_customData[StayedKey] = "1";
        }

        internal static bool TakeStayed(ItemDrop.ItemData item)
        {
            // Dictionary.Remove returns true only if the key existed, so the mark is consumed and
            // a second call returns false.
            return item != null && item.m_customData != null && item.m_customData.Remove(StayedKey);
        }

        internal static bool Is(RavenAbility a)
        {
            return a != null && (a.Id == "hloyal" || a.Id == "mloyal");
        }

        /// <summary>Called from the death patch: true means this raven stays behind (do not unequip).</summary>
        internal static bool Stays(Player p, ItemDrop.ItemData item)
        {
            bool munin;
            // Only the local player's own raven items qualify; the out flag tells Hugin (false)
            // from Munin (true).
            if (!Enabled || p == null || p != Player.m_localPlayer || !RavenItem.IsRaven(item, out munin)) return false;   // own bird only
            if (Trust.Away(item) || Trust.Stranger(item, p)) return false;                // the stranger's parting gift never becomes «your raven»
            if (Trust.SettledLevel(item) < UnlockLevel) return false;   // below the threshold
            // The chance is ChanceOf adjusted by GearFx.LoyalChance, scaled by the breed
            // multiplier and capped at 1.
            if (UnityEngine.Random.value >= Mathf.Min(1f, GearFx.LoyalChance(item, ChanceOf(item)) * BreedTraits.LoyalMulOf(item))) return false;
            Mark(item);
            // A stay still pending for another player ID is discarded before this one is recorded.
            if (_stayedFor != p.GetPlayerID()) Stayed.Clear();
            _stayedFor = p.GetPlayerID();
            if (!Stayed.Contains(munin)) Stayed.Add(munin);
            if (Plugin.Instance != null) Plugin.Instance.Log(Plugin.RavenName(munin) + " stays on the shoulder after the death");
            return true;
        }

        internal static void Tick(Player p)
        {
            // TickLate runs first, so a deferred Munin line is still delivered after Stayed has
            // been cleared and the early return below fires.
            TickLate(p);
            // An empty list or a dead player resets the clock, so the countdown restarts from the
            // next respawn.
            if (Stayed.Count == 0 || p == null || p.IsDead()) { _aliveSince = -1f; return; }
            if (p.GetPlayerID() != _stayedFor) { Stayed.Clear(); _aliveSince = -1f; return; }
            // The first live tick only starts the clock and resets the notice and landing state.
            if (_aliveSince < 0f) { _aliveSince = UnityEngine.Time.time; _noticed = false; _satAt = -1f; return; }
            float alive = UnityEngine.Time.time - _aliveSince;
            if (!_noticed)
            {
                if (alive < NoticeAfter) return;
                _noticed = true;
                ItemDrop.ItemData hg, mn;
                RavenItem.Worn(p, out hg, out mn);
                // A remembered bird is announced only if it is currently worn.
                _hugin = Stayed.Contains(false) && hg != null;
                _munin = Stayed.Contains(true) && mn != null;
                if (!_hugin && !_munin)
                {
                    Stayed.Clear();      // a shelved bird shouts for himself
                    return;
                }
                RavenFx.Play("sfx_raven_kaw", p.transform.position + UnityEngine.Vector3.up * 4f, Quaternion.identity);
                RavenMsg.Center(p,
                    _hugin && _munin ? Lang.T("Вірність і Впертість!\nХугін і Мунін не пішли в могилу — летять до тебе.") :
                    (_hugin ? Lang.T("Вірність!\nХугін не пішов у могилу — летить до тебе.") : Lang.T("Впертість!\nМунін не пішов у могилу — летить до тебе.")),
                    1);
                if (_hugin) Mark(p, false);
                if (_munin) Mark(p, true);
                return;
            }
            // the line waits until he is actually sitting on the shoulder
            if ((_hugin && !Shoulder.Arrived(p, false)) || (_munin && !Shoulder.Arrived(p, true))) { _satAt = -1f; return; }
            if (_satAt < 0f) { _satAt = UnityEngine.Time.time; return; }
            if (UnityEngine.Time.time - _satAt < LineAfterLanding) return;
            // Clearing Stayed ends the sequence, so later Ticks return at the empty-list check.
            Stayed.Clear();
            if (_hugin) Say(p, false);
            if (_munin)
            {
                // never the two in the same breath: Munin waits until the kaw has died away
                if (_hugin) { _muninAt = UnityEngine.Time.time + 4f; return; }
                Say(p, true);
            }
        }

        internal static void TickLate(Player p)
        {
            // While the player is dead the deferred line stays pending and is not dropped.
            if (_muninAt < 0f || UnityEngine.Time.time < _muninAt || p == null || p.IsDead()) return;
            _muninAt = -1f;
            Say(p, true);
        }

        /// <summary>
        /// Seeds the same state without a death. It respawns the chosen shoulder birds and
        /// backdates _aliveSince by NoticeAfter, so the next Tick fires the notice at once.
        /// </summary>
        internal static string Test(Player p, bool hugin, bool munin)
        {
            if (p == null || p.IsDead()) return Lang.T("Персонаж мертвий.");
            ItemDrop.ItemData hg, mn;
            RavenItem.Worn(p, out hg, out mn);
            hugin = hugin && hg != null;
            munin = munin && mn != null;
            if (!hugin && !munin) return Lang.T("Потрібного ворона нема на плечі.");
            Stayed.Clear();
            if (hugin) { Stayed.Add(false); Shoulder.Respawn(p, false); }
            if (munin) { Stayed.Add(true); Shoulder.Respawn(p, true); }
            _stayedFor = p.GetPlayerID();
            _aliveSince = UnityEngine.Time.time - NoticeAfter;
            _noticed = false; _satAt = -1f;
            return hugin && munin ? Lang.T("Обидва прилітають, як після смерті.")
                                  : Lang.F("{0} прилітає, як після смерті.", hugin ? Lang.T("Хугін") : Lang.T("Мунін"));
        }

        /// <summary>
        /// The cached template has its name, tooltip and icon reassigned on each call before it is
        /// applied for 30 seconds.
        /// </summary>
        private static void Mark(Player p, bool munin)
        {
            SE_Stats t = munin ? RavenFx.Template<SE_Stats>(ref _markM, "RavenWatch_LoyalM")
                               : RavenFx.Template<SE_Stats>(ref _markH, "RavenWatch_LoyalH");
            t.m_name = munin ? Lang.W("Впертість Муніна") : Lang.W("Вірність Хугіна");
            t.m_tooltip = munin ? Lang.T("Мунін вчепився в плече й не пішов у могилу.") : Lang.T("Хугін не покинув тебе й не пішов у могилу.");
            t.m_icon = AbilityIcons.ForEffect(munin ? "mloyal" : "hloyal", munin);
            t.m_ttl = 30f;
            p.GetSEMan().AddStatusEffect(t, true);
        }

        private static void Say(Player p, bool munin)
        {
            // A composed "loyal" line is preferred; the fixed lines are used when it is null or
            // empty.
            string line = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, munin, "loyal") : null;
            RavenSkills.SayFromShoulder(p, munin, !String.IsNullOrEmpty(line) ? line :
                (munin ? Lang.T("{Думав|Думала}, позбудешся мене? Не дочекаєшся.") : Lang.T("Я тут. Я нікуди не йшов.")));
        }

        /// <summary>
        /// Checks run in order: disabled, then world keeps gear, then the percentage computed the
        /// same way as the roll in Stays, using the worn bird.
        /// </summary>
        internal static string ReadyText(bool munin)
        {
            if (!Enabled) return Lang.T("<color=#9a9a9a>вимкнено в налаштуваннях</color>");
            if (WorldKeeps()) return Lang.T("<color=#9a9a9a>у цьому світі спорядження й так лишається після смерті</color>");
            return Lang.F("<color=#FFD54F><b>шанс {0}%</b></color>", RavenAbilities.R(Mathf.Min(1f, GearFx.LoyalChance(Trust.Worn(munin), ChanceOf(Trust.Worn(munin))) * BreedTraits.LoyalMulOf(Trust.Worn(munin))) * 100f));
        }
    }
}
