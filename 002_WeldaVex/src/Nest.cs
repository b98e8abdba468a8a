/*
 * Runs the raven-nest ritual, in which the player's ravens call Odin and one of them flies off to
 * bring back an errand. All lasting progress lives in the player's m_customData under three keys:
 * a day-long cooldown, the call state that Read and Write round-trip, and gift points that raise
 * the answer chance. Summon starts a call. Tick runs each frame for the local player, adds up
 * waiting time at the nest and rolls whether Odin comes. Once the nest glows, Accept sends a raven
 * away, and Back later turns its return into an errand. The static fields hold only per-session
 * state for the local player, such as which nest glows.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    internal static class Nest
    {
        /// <summary>
        /// Away reason stamped on a raven sent by Accept; Flying matches on it to tell these
        /// flights apart from other absences.
        /// </summary>
        internal const string Why = "errand";
        internal const string NextKey = "RavenWatch_nestNext";
        internal const string OdinKey = "RavenWatch_odin";
        internal const string GiftsKey = "RavenWatch_odinGifts";

        /// <summary>
        /// Nest the local player was at on the last Tick; a change resets the session.
        /// </summary>
        private static NestView _at;
        /// <summary>
        /// Nest currently told to glow; OdinOver and Accept treat it as the sign that Odin is
        /// present.
        /// </summary>
        private static NestView _glowOn;
        /// <summary>
        /// Seconds spent at the current nest while a call is active; cleared on nest change, in
        /// NotToday and in Accept.
        /// </summary>
        private static float _session;
        /// <summary>
        /// Time.time of the previous Tick, 0 until the first one, so the first frame adds no
        /// waiting.
        /// </summary>
        private static float _last;
        /// <summary>
        /// Limits the arrival message and caw to once per session.
        /// </summary>
        private static bool _toldCame;

        private static float DayLen
        {
            // Day length in seconds from EnvMan, floored at 60, or 1800 when EnvMan is absent;
            // used as the cooldown after an attempt ends.
            get { return EnvMan.instance != null ? Mathf.Max(60f, (float)EnvMan.instance.m_dayLengthSec) : 1800f; }
        }

        internal static float CooldownLeft(Player p)
        {
            return p != null ? WorldTime.LeftHere(p.m_customData, NextKey) : 0f;
        }

        internal static bool Flying(out bool munin, out float left)
        {
            munin = false; left = 0f;
            // Checks Hugin (false) first, then Munin; only a worn raven away for this ritual's
            // reason with time left counts, and the first match wins.
            foreach (bool m in new[] { false, true })
            {
                ItemDrop.ItemData it = Trust.Worn(m);
                if (it != null && Trust.AwayWhy(it) == Why && Trust.AwayLeft(it) > 0f)
                { munin = m; left = Trust.AwayLeft(it); return true; }
            }
            return false;
        }

        /// <summary>
        /// Returns a localized reason the ritual can't go on, or null; the checks run in the order
        /// missing player, existing errand, raven in flight, cooldown, so only the first that
        /// applies is reported.
        /// </summary>
        internal static string Blocked(Player p)
        {
            if (p == null) return Lang.T("Нема гравця.");
            if (Errands.Of(p) != null) return Lang.T("У тебе вже є доручення. Нове — коли виконаєш або відмовишся.");
            bool munin; float left;
            if (Flying(out munin, out left))
                return Lang.F("{0} у Одіна. Повернеться за {1} — з дорученням.", Plugin.RavenName(munin), RavenAbilities.Span(left));
            float cd = CooldownLeft(p);
            if (cd > 0f) return Lang.F("Одін сьогодні вже дав доручення. Наступне — за {0}.", RavenAbilities.Span(cd));
            return null;
        }

        /// <summary>
        /// Parses the OdinKey string back into a Call; parts without '=' or with an empty key are
        /// skipped and unknown keys are ignored, so a missing entry leaves that field at its
        /// default.
        /// </summary>
        private static Call Read(Player p)
        {
            Call c = new Call();
            string raw;
            if (p == null || !p.m_customData.TryGetValue(OdinKey, out raw)) return c;
            foreach (string part in raw.Split(';'))
            {
                int eq = part.IndexOf('=');
                if (eq <= 0) continue;
                string k = part.Substring(0, eq), val = part.Substring(eq + 1);
                if (k == "need") c.Need = Errands.F(val, 0f);
                else if (k == "sat") c.Sat = Errands.F(val, 0f);
                else if (k == "came") c.Came = val == "1";
                else if (k == "call") c.Called = val == "1";
            }
            // A stored state not marked as called counts as fresh: Came and Sat are dropped, so
            // Came can only be true together with Called.
            if (!c.Called) { c.Came = false; c.Sat = 0f; }
            // Need stays within 0..WaitMax; a 0 makes Tick reroll it.
            c.Need = Mathf.Clamp(c.Need, 0f, WaitMax);
            c.Sat = Mathf.Max(0f, c.Sat);
            return c;
        }

        private static void Write(Player p, Call c)
        {
            // Numbers are written with one decimal and invariant culture, so the text doesn't
            // depend on the machine's culture; e.g. called, Need 23.46, Sat 5 gives
            // "call=1;need=23.5;sat=5". Flags are written only when true, which matches Read's
            // defaults.
            p.m_customData[OdinKey] = (c.Called ? "call=1;" : "")
                + "need=" + c.Need.ToString("0.#", CultureInfo.InvariantCulture)
                + ";sat=" + c.Sat.ToString("0.#", CultureInfo.InvariantCulture)
                + (c.Came ? ";came=1" : "");
        }

        internal static bool Came(Player p) { return Read(p).Came; }
        internal static bool Called(Player p) { return Read(p).Called; }

        internal static float Chance(Player p)
        {
            // Base chance plus a share of GiftChance in proportion to gifts over FullGifts: with
            // the defaults, 50 points give 0.6 + 0.35 × 0.5 = 0.775, and 100 or more give 0.95.
            return Mathf.Clamp01(BaseChance + GiftChance * Mathf.Clamp01(Gifts(p) / Mathf.Max(1f, FullGifts)));
        }

        internal static float Gifts(Player p)
        {
            string raw;
            if (p == null || !p.m_customData.TryGetValue(GiftsKey, out raw)) return 0f;
            return Mathf.Max(0f, Errands.F(raw, 0f));
        }

        internal static void Gifted(Player p, float points)
        {
            if (p == null || points <= 0f) return;
            // Adds points but caps the stored total at FullGifts, so gifts beyond the cap add
            // nothing.
            p.m_customData[GiftsKey] = Mathf.Min(FullGifts, Gifts(p) + points).ToString("0.##", CultureInfo.InvariantCulture);
        }

        internal static int OmenLevel(Player p)
        {
            // t gets the gift share back from Chance: 0.775 gives t = 0.5 and level 3; no gifts
            // give level 1 and a full cup gives level 5.
            float t = Mathf.Clamp01((Chance(p) - BaseChance) / Mathf.Max(0.01f, GiftChance));
            if (t < 0.05f) return 1;
            if (t < 0.35f) return 2;
            if (t < 0.65f) return 3;
            if (t < 0.95f) return 4;
            return 5;
        }

        internal static string Omen(Player p)
        {
            // Levels 1..5 index Omens 0..4, so Omens must keep five entries.
            return Lang.T(Omens[OmenLevel(p) - 1]);
        }

        /// <summary>
        /// Starts a call. After the Blocked and nest checks it refuses a repeat while a call
        /// exists. Otherwise it stores a fresh Call whose random wait, which Tick counts down, lies
        /// between WaitMin and WaitMax seconds; WaitMax is raised to WaitMin if smaller.
        /// </summary>
        internal static string Summon(Player p, NestView v)
        {
            string block = Blocked(p);
            if (block != null) return block;
            if (v == null || !v.Valid) return Lang.T("Гнізда тут нема.");
            if (MineIn(p, v).Count == 0) return Lang.T("Твоїх воронів у гнізді нема.");
            Call c = Read(p);
            if (c.Called) return c.Came ? Lang.T("Одін уже прийшов.") : Lang.T("Ворони вже кличуть Одіна.");
            c.Called = true; c.Came = false; c.Sat = 0f;
            c.Need = UnityEngine.Random.Range(WaitMin, Mathf.Max(WaitMin, WaitMax));
            Write(p, c);
            v.Caw();
            Errands.Version++;
            Errands.Log(p.GetPlayerName() + " called Odin from the nest (answer after " + Mathf.RoundToInt(c.Need)
                + " s, chance " + Mathf.RoundToInt(Chance(p) * 100f) + "%)");
            return null;
        }

        /// <summary>
        /// Ends the day's attempt: starts a full-day cooldown, discards the call state, removes the
        /// glow and resets the session, so the next call starts from nothing.
        /// </summary>
        private static void NotToday(Player p)
        {
            WorldTime.SetHere(p.m_customData, NextKey, DayLen);
            p.m_customData.Remove(OdinKey);
            SetGlow(p, null);
            _session = 0f; _toldCame = false;
            Errands.Version++;
        }

        internal static string Decline(Player p)
        {
            if (p == null) return Lang.T("Нема гравця.");
            // Declining works only once Odin has come, and it costs the same day-long cooldown as
            // an unanswered call.
            if (!Read(p).Came) return Lang.T("Одін ще не прийшов. Ворони чекають.");
            NotToday(p);
            Errands.Log(p.GetPlayerName() + " declined Odin's will at the nest");
            return null;
        }

        internal static List<bool> MineIn(Player p, NestView v)
        {
            // An invalid nest passes a null perch.
            return SeatZone.Mine(p, v != null && v.Valid ? v.Perch : null);
        }

        internal static NestView Where(Player p)
        {
            // Returns the first valid nest, in NestView.All order, that holds at least one of the
            // player's ravens.
            foreach (NestView v in NestView.All)
                if (v != null && v.Valid && MineIn(p, v).Count > 0) return v;
            return null;
        }

        /// <summary>
        /// Per-frame driver for the local player. It works on the call only while the player's
        /// ravens sit in a nest and Blocked finds nothing, so leaving the nest pauses Sat without
        /// losing it.
        /// </summary>
        internal static void Tick()
        {
            Player p = Player.m_localPlayer;
            if (p == null) { _at = null; _glowOn = null; return; }
            // The frame gap is capped at 2 s, so a 10 s hitch counts as only 2 s of calling.
            float now = Time.time;
            float dt = _last > 0f ? Mathf.Clamp(now - _last, 0f, 2f) : 0f;   // н/д — не «чекання»
            _last = now;

            NestView near = Where(p);
            // Moving to another nest, or away, resets the session clock and the arrival notice, so
            // the glow needs MinWait new seconds at the new nest.
            if (near != _at)
            { _at = near; _session = 0f; _toldCame = false; }

            bool friday = false;
            Call c = near != null && Blocked(p) == null ? Read(p) : null;
            if (c != null && c.Called)
            {
                _session += dt;
                // A Need of 0, from a missing or zero entry, is rerolled here instead of letting
                // Odin arrive at once.
                if (c.Need <= 0f) c.Need = UnityEngine.Random.Range(WaitMin, Mathf.Max(WaitMin, WaitMax));
                if (!c.Came)
                {
                    c.Sat += dt;
                    // Once Sat reaches Need the outcome is rolled: a roll at or above Chance means
                    // Odin stays silent and the day is spent, and a lower roll means he comes;
                    // e.g. with Chance 0.775, rolls from 0.775 up fail.
                    if (c.Sat >= c.Need)
                    {
                        float chance = Chance(p);
                        if (UnityEngine.Random.value >= chance)   // Одін не прийшов сьогодні
                        {
                            Errands.Log("Odin did not answer " + p.GetPlayerName() + " today (chance was "
                                + Mathf.RoundToInt(chance * 100f) + "%)");
                            NotToday(p);
                            RavenMsg.Center(p, Lang.T("Ворони кликали й кликали, та Одін сьогодні не озвався. Спробуй завтра — а дари в чаші не пропадуть."), 1);
                            RavenFx.Play("sfx_raven_kaw", near.Seat, Quaternion.identity);
                            return;
                        }
                        c.Came = true;
                        // Gifts are used up only on success; a failed roll leaves them for the
                        // next attempt.
                        p.m_customData.Remove(GiftsKey);          // дари витрачені
                        Favour.Version++;
                        Errands.Log("Odin came to " + p.GetPlayerName() + " after " + Mathf.RoundToInt(c.Sat)
                            + " s of the ravens calling (chance " + Mathf.RoundToInt(chance * 100f) + "%)");
                    }
                }
                // Stored every frame while called, so the added Sat and any rerolled Need are kept
                // in the player's data.
                Write(p, c);
                friday = c.Came;
            }

            // The glow needs both Odin's arrival and MinWait seconds of this session. With Need 10
            // and MinWait 10, both hold on the same frame, but after walking away and back the
            // player waits another 10 s.
            bool glow = friday && _session >= MinWait;
            if (glow && !_toldCame)
            {
                _toldCame = true;
                RavenMsg.Center(p, Lang.T("Над гніздом золоте сяйво: Одін змилувався. Зазирни в чашу гнізда."), 1);
                RavenFx.Play("sfx_raven_kaw", near.Seat, Quaternion.identity);
            }
            SetGlow(p, glow ? near : null);
        }

        /// <summary>
        /// Moves the glow between nests: turns off the old one if it is still valid, turns on the
        /// new one under the player's ID, and bumps Errands.Version only when something changed.
        /// </summary>
        private static void SetGlow(Player p, NestView v)
        {
            if (_glowOn == v) return;
            if (_glowOn != null && _glowOn.Valid) _glowOn.SendGlow(p.GetPlayerID(), false);
            _glowOn = v;
            if (v != null) v.SendGlow(p.GetPlayerID(), true);
            Errands.Version++;
        }
        internal static bool OdinOver(NestView v)
        {
            return v != null && _glowOn == v;
        }
        internal static float Waited { get { return _session; } }   // скільки вже кличуть

        private sealed class Call { public float Need, Sat; public bool Called, Came; }
        internal static string Accept(Player p, NestView v)
        {
            string block = Blocked(p);
            if (block != null) return block;
            if (v == null || !v.Valid) return Lang.T("Гнізда тут нема.");
            // Presence is judged by the glow, not by the stored Came flag, so Accept also needs
            // the MinWait session time.
            if (!OdinOver(v)) return Lang.T("Одін ще не прийшов. Ворони чекають.");
            List<bool> here = MineIn(p, v);
            if (here.Count == 0) return Lang.T("Твоїх воронів у гнізді нема.");
            // here holds one flag per raven present, true for Munin; with both present, Munin goes
            // with probability Favour.MuninChance.
            bool munin = here.Count == 1 ? here[0] : UnityEngine.Random.value < Favour.MuninChance(p);  // двоє → шанс
            ItemDrop.ItemData item = Perches.MineOn(p, v.Perch, munin);
            if (item == null) return Lang.T("Твоїх воронів у гнізді нема.");   // страховка: поруч, та не цей
            // Flight time is random between AwayMin and AwayMax seconds, 300 to 480 by default.
            float away = UnityEngine.Random.Range(AwayMin, Mathf.Max(AwayMin, AwayMax));
            // The away reason lets Flying and Blocked recognise this flight, and the day cooldown
            // starts right after; the give callback in Back clears it again.
            Trust.SendAway(item, away, Why);
            WorldTime.SetHere(p.m_customData, NextKey, DayLen);
            p.m_customData.Remove(OdinKey);
            SetGlow(p, null);
            _session = 0f;
            _toldCame = false;
            v.Cloud();
            Perches.ToOdin(p, item, munin, Lang.F("{0} злетів у хмари до Одіна. Повернеться на плече за {1} — з дорученням.",
                Plugin.RavenName(munin), RavenAbilities.Span(away)));

            Errands.Version++;
            ItemDrop.ItemData worn = Trust.Worn(munin);
            Errands.Log((munin ? "Munin" : "Hugin") + " flew up to Odin from the nest for " + Mathf.RoundToInt(away)
                + " s (after: away " + Mathf.RoundToInt(Trust.AwayLeft(item)) + " s, why «" + Trust.AwayWhy(item)
                + "», the worn one is it: " + ReferenceEquals(worn, item) + (worn != null && !ReferenceEquals(worn, item)
                    ? ", the worn one's away " + Mathf.RoundToInt(Trust.AwayLeft(worn)) + " s" : "") + ")");
            return null;
        }

        /// <summary>
        /// Turns a returning raven into an errand. If an errand is already active, nothing is
        /// picked. Otherwise a gold errand is tried with the rune book's chance plus Favour's
        /// bonus, with an ordinary one as fallback. If there is nothing to give, the cooldown is
        /// cleared so the player can call again.
        /// </summary>
        internal static void Back(Player p, bool munin, ItemDrop.ItemData item)
        {
            if (p == null) return;
            Errands.Version++;
            if (Errands.Of(p) != null)
            {
                RavenMsg.Center(p, Lang.F("{0} повернувся від Одіна. Доручення в тебе вже є.", Plugin.RavenName(munin)), 1);
                return;
            }
            float gold = RuneBook.GoldChance(RuneBook.Of(p).Opened);   // книга сама знає свої рівні
            // The bonus is added only when the book already allows gold, so favour alone never
            // enables gold errands.
            if (gold > 0f) gold = Mathf.Clamp01(gold + Favour.GoldBonus(p));   // ласка Одіна — до тих самих золотих
            ErrandDef def = gold > 0f && UnityEngine.Random.value < gold ? Errands.Pick(p, munin, true) : null;
            if (def == null) def = Errands.Pick(p, munin, false);
            if (def == null)
            {    // нема чого дати: денна пауза знімається
                WorldTime.ClearHere(p.m_customData, NextKey);
                RavenMsg.Center(p, Lang.F("{0} повернувся від Одіна ні з чим: цього разу Одін мовчить. Посади воронів у гніздо ще раз.",
                    Plugin.RavenName(munin)), 1);
                return;
            }
            // The callback reads the local player when it runs, then clears the cooldown and shows
            // the words.
            Action<string> give = delegate (string words)
            {
                Player q = Player.m_localPlayer;
                if (q == null) return;
                WorldTime.ClearHere(q.m_customData, NextKey);
                Errands.Version++;
                // Center а не Display
                RavenMsg.Center(q, words, 1);
            };
            string refused = Errands.Give(p, def, munin, give);
            // A refusal text from Give goes through the same callback, so the cooldown is cleared
            // in that case too.
            if (refused != null) give(refused);
        }

        // відмова від поточного доручення = відмова Одіну: довга перерва
        internal static void Refuse(Player p)
        {
            // Reads the errand's raven before Drop, then raises the cooldown to at least a day
            // without shortening a longer one.
            if (p == null || Errands.Of(p) == null) return;
            ErrandTalk.Refuse(Errands.Of(p).Munin);
            Errands.Drop(p);
            if (CooldownLeft(p) < DayLen)
                WorldTime.SetHere(p.m_customData, NextKey, DayLen);
            Errands.Version++;
        }

        internal static string HandIn(Player p)
        {
            return Errands.HandIn(p);
        }
        internal static bool AsksToHandIn(Player p)
        {
            ErrandRun e = Errands.Of(p);
            return e != null && e.Current is BringStep;
        }

        // ---- /raven nest ----
        internal static string Cmd(Player p, string[] a)
        {
            if (p == null) return "Нема гравця.";
            // Subcommands: back cuts the current flight to 1 s, ready clears the cooldown, and
            // come marks Odin as already arrived, so the glow follows after MinWait seconds at the
            // nest. Anything else prints status, chance, gifts, omen level and wait progress;
            // these texts don't go through Lang.
            string sub = a.Length > 1 ? a[1].ToLowerInvariant() : "";
            if (sub == "back")
            {
                bool munin; float left;
                if (!Flying(out munin, out left)) return "Жоден ворон зараз не летить до Одіна.";
                Trust.SendAway(Trust.Worn(munin), 1f, Why);
                return Plugin.RavenName(munin) + " повернеться за секунду.";
            }
            if (sub == "ready")
            {
                WorldTime.ClearHere(p.m_customData, NextKey);
                Errands.Version++;
                return "Одін може прийти знову (денна пауза знята).";
            }
            if (sub == "come")
            {
                Call force = Read(p);
                // Need is raised to at least 1 so Tick doesn't reroll it.
                force.Called = true; force.Came = true; force.Need = Mathf.Max(force.Need, 1f);
                Write(p, force);
                return "Одін прийде, щойно ворони посидять у гнізді " + Mathf.RoundToInt(MinWait) + " с.";
            }
            Call live = Read(p);
            string block = Blocked(p);
            return Status(p) + "\nшанс " + Mathf.RoundToInt(Chance(p) * 100f) + "% (свіжі дари " + Mathf.RoundToInt(Gifts(p))
                + "/" + Mathf.RoundToInt(FullGifts) + "), знак " + OmenLevel(p) + "/5" + (live.Called ? ", ворони кличуть" : "")
                + "\nчекання: " + Mathf.RoundToInt(live.Sat) + "/" + Mathf.RoundToInt(live.Need) + " с"
                + (live.Came ? ", Одін прийшов" : "") + (block != null ? "\n" + block : "") + "\nraven nest back | ready | come";
        }

        /// <summary>
        /// Returns one status line, checking in order: raven in flight, active errand, cooldown,
        /// call state, then guidance based on the trial.
        /// </summary>
        internal static string Status(Player p)
        {
            bool munin; float left;
            if (Flying(out munin, out left))
                return Lang.F("{0} у Одіна, ще {1}", Plugin.RavenName(munin), RavenAbilities.Span(left));
            ErrandRun er = Errands.Of(p);
            if (er != null) return er.Def == null
                ? Lang.T("Доручення з іншої версії мода")
                : Lang.F("Доручення: «{0}»", Lang.T(er.Def.Name));
            float cd = CooldownLeft(p);
            if (cd > 0f) return Lang.F("Наступне доручення — за {0}", RavenAbilities.Span(cd));
            if (Called(p)) return Came(p)
                ? Lang.T("Одін над гніздом")
                : Lang.T("Ворони кличуть Одіна");
            return Trial.HasRaven(p) || Trial.Running(p)
                ? Lang.T("Посади воронів у гніздо, поклади дари в чашу й поклич Одіна")
                : (Trial.Open(p)
                    ? Lang.T("Ворона в тебе ще нема — поклич Одіна: він дасть випробування")
                    : Lang.T("Ворона в тебе нема — його можна купити в Хальдора"));
        }

        /// <summary>
        /// Raven flight time in seconds.
        /// </summary>
        internal static float AwayMin = 300f, AwayMax = 480f, UseRange = 6f;
        /// <summary>
        /// Seconds the player must stay at the nest in one session before the glow appears.
        /// </summary>
        internal static float MinWait = 10f;
        internal static float WaitMin = 10f, WaitMax = 60f;  // через скільки кликання відповідає Одін (логується)
        internal static float BaseChance = 0.6f, GiftChance = 0.35f, FullGifts = 100f;   // шанс: оце певне + дари в чаші
        /// <summary>
        /// Five texts, one per OmenLevel.
        /// </summary>
        internal static readonly string[] Omens = Lang.Keys("Знаки мовчать. Одін ще не дивиться в бік твого гнізда.",
            "Вітер ледь ворухнув пір'я в гнізді: Одін, може, й почує.",
            "Ворони неспокійні, дзьобами до неба — Одін прислухається.",
            "Дари в чаші ледь теплі: Одін прихильний до тебе.",
            "Чаша мовби жевріє: Одін чекає на твій поклик.");
    }
}
