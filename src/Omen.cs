using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx;
using UnityEngine;

namespace WeldaVex
{
    // Hugin's morning reading. Once a day, with a chance that grows with the ring's settled trust, the raven looks at the day
    // ahead and tells the local weather and whether a raid is coming (as the server answers). Sometimes he also sees a bad
    // omen (dying before the next dawn costs the ravens less trust) or grants a boon to one bar until the next morning.
    // At sea he warns of serpents close by and of the wind about to turn. For a price in power the raid can be turned aside
    // for some days, or called right now.
    internal static class Omen
    {
        private const string DayKey = "RavenWatch_omenDay";   // world UID + ":" + day number, already looked at
        private const string BadKey = "RavenWatch_badOmen";   // world-second the bad omen ends
        private const string TurnKey = "RavenWatch_omenTurned"; // cooldown for turning the raid away
        internal const string BadName = "RavenWatch_BadOmen";
        private const string BoonKey = "RavenWatch_omenBoon";     // world-second the boon ends
        private const string BoonKindKey = "RavenWatch_omenBoonKind"; // which thing it grants, picked fresh each time, shown on the icon
        internal const string BoonName = "RavenWatch_OmenBoon";   // the boon's status effect — lasts until the next morning, shows on the HUD
        // What the reading told, kept for the evening book; stored per day, so a new day forgets it.
        private const string TodayKey = "RavenWatch_omenToday";   // day + verdict + the rest
        private const string TodayQuiet = "quiet";                 // Hugin held his tongue that day
        private const string TodayNothing = "nothing";             // all quiet — nothing to tell that day
        private const string TodaySaid = "said";                  // a reading the realm spoke
        private const char Sep = '\x1f';
        private static SE_Stats _boon;
        private static float _boonLookAt;
        private static SE_Stats _bad;
        private static float _nextLook;
        private static float _nextSea;

        internal static bool Enabled = true;
        internal static int UnlockLevel = 5;
        internal static float ChanceFirst = 30f;
        internal static float ChanceTop = 40f;
        internal static float BoonChance = 50f;
        internal static float BoonAmount = 20f;
        internal static float BadChance = 20f;
        internal static float BadDeathMul = 0.5f;
        internal static float DeflectCost = 40f;
        internal static float DeflectDays = 3f;
        internal static float CardSeconds = 45f;
        internal static bool AtSea = true;
        internal static float SerpentRange = 150f;
        private static float _boonSayAt = -1f;
        private static int _boonSay = -1;
        private static float _awakeSince = -1f;
        private static float _badSayAt = -1f;
        private static float _windSaidFor = -1f;
        private static float _seaSaidAt = -100f;
        private static readonly HashSet<ZDOID> Serpents = new HashSet<ZDOID>();
        private static float _munSummonAt = -1f;

        internal static bool Is(RavenAbility a) { return a != null && a.Id == "homen"; }

        // Shown in the Calling tooltip: the chance right now, and whether he's here to be asked at all.
        internal static float ChanceNow() { return Trust.LerpFrom(false, UnlockLevel, ChanceFirst, ChanceTop); }

        internal static string ReadyText()
        {
            if (!Enabled) return Lang.T("<color=#9a9a9a>вимкнено в налаштуваннях</color>");
            Player p = Player.m_localPlayer;
            string s = Lang.F("<color=#FFD54F><b>уранці з шансом {0}%</b></color>", RavenAbilities.R(ChanceNow()));
            float carries = p != null ? WorldTime.Left(p.m_customData, TurnKey) : 0f;
            if (carries > 0f)
                s += Lang.F(" · <color=#FF5A5A>відвести набіг — за {0}</color>", RavenAbilities.Clock(carries));
            return s;
        }

        // A ring worn, active and settled at the unlock level, the raven back on the shoulder, the player alive and not a
        // stranger to the ring.
        private static bool Ready(Player p)
        {
            if (!Enabled || p == null || p != Player.m_localPlayer || p.IsDead()) return false;
            ItemDrop.ItemData ring = Trust.Worn(false);
            return ring != null && Trust.Active(ring) && !Trust.Away(ring) && !Trust.Stranger(ring, p)
                && Trust.SettledLevel(ring) >= UnlockLevel && Shoulder.Arrived(p, false);
        }

        internal static void Tick(Player p)
        {
            OmenFate.Tick();
            OmenFate.TickGrown();
            if (p == null || p != Player.m_localPlayer) return;

            // delayed words for the bad omen and the boon, and the status icons kept up
            if (_badSayAt > 0f && Time.time >= _badSayAt) { _badSayAt = -1f; Say(p, "omen_bad"); }
            if (_boonSayAt > 0f && Time.time >= _boonSayAt) { _boonSayAt = -1f; Say(p, BoonTag(_boonSay)); }
            if (Time.time >= _boonLookAt) { _boonLookAt = Time.time + 5f; KeepBoonIcon(p); }

            if (Time.time < _nextLook) return;
            _nextLook = Time.time + 1f;
            Sea(p);

            EnvMan em = EnvMan.instance;
            if (em == null || ZNet.instance == null || p.IsDead() || p.InBed() || em.IsTimeSkipping())
            { _awakeSince = -1f; return; }
            // only while going about the day: awake and not mid-skip for a few seconds — otherwise the reading would fire
            // right while waking up from the bed.
            if (_awakeSince < 0f) { _awakeSince = Time.time; return; }
            // The six-second wait restarts whenever the player is dead, in bed or skipping time,
            // so waking from sleep never triggers the reading at once.
            if (Time.time - _awakeSince < 6f) return;

            // only a little while after the morning start, so the raven only looks at THIS morning's weather
            double t = ZNet.instance.GetTimeSeconds();
            // World time modulo the day length gives the fraction of the day, e.g. 2160 s into a
            // 1800 s day is 360 s, so 0.2. The reading fires only between 0.15 and 0.40.
            float dayFrac = (float)(t % em.m_dayLengthSec) / em.m_dayLengthSec;
            if (dayFrac < 0.15f || dayFrac > 0.40f) return;

            string today = ZNet.instance.GetWorldUID() + ":" + em.GetDay();
            // The mark holds the world UID as well as the day number, so day 12 in one world does
            // not block day 12 in another.
            if (p.m_customData.TryGetValue(DayKey, out string seen) && seen == today) return;
            if (!Ready(p)) return; // not "today has passed" but "today hasn't arrived yet": ring off / not settled / raven not there / dead — the daily bit is set only at the one point where he actually comes on air

            // The day is marked as seen before the chance roll and before the server answers. A
            // silent roll or a failed answer still uses up today's reading.
            p.m_customData[DayKey] = today;

            // Range(0, 100) is compared with a percentage. A ChanceNow of 30 means a roll below 30
            // speaks.
            if (UnityEngine.Random.Range(0f, 100f) >= ChanceNow()) // he just holds his tongue — but it still counts as today's look, and is told in the evening
            { Keep(p, TodayQuiet); Log("morning: Hugin keeps quiet"); return; }

            // the bad omen is rolled now, before the server answers about the raid
            bool bad = UnityEngine.Random.Range(0f, 100f) < BadChance;
            // Speak runs only when the server answers, and it checks Ready again, because the ring
            // or the raven can be gone by then.
            OmenFate.Ask(a => Speak(p, a, bad));
        }

        // The reading proper: weather and the raid, as the server answers and only as much as there is to tell, and the day's
        // omens on top of it.
        private static void Speak(Player p, OmenFate.Answer a, bool bad)
        {
            // the player is no longer ready by the time the answer came: today passes in silence
            if (p == null || p != Player.m_localPlayer || !Ready(p)) return;

            string land;
            string sky = Forecast(p, out land);
            string skyLine = sky != null ? Lang.F("{0} {1}", land, sky) : null;
            // As used here, answer state 1 means no raid before the next morning and state 2 means
            // a raid is coming. Any other state, or no answer at all, only affects the log line.
            bool inCave = a != null && a.State == 2, clear = a != null && a.State == 1;
            // With no raid news, no sky and no bad omen, the day is kept as "nothing", and no caw,
            // boon or card follows.
            if (!inCave && !clear && skyLine == null && !bad)
            { Keep(p, TodayNothing); Log("morning: nothing to foretell here"); return; }

            string rayToken = null;
            // This first call only fills the shown name for Keep. RaidToken is called again below
            // for the spoken token.
            if (inCave) RaidToken(a.Event, out rayToken); // the shown name of the raid, kept for the evening book

            // The raid is stored as an absolute world second, now plus a.Left, so the evening book
            // can count down from it later. A clear morning stores 0.
            Keep(p, TodaySaid, rayToken, inCave ? ZNet.instance.GetTimeSeconds() + a.Left : 0, skyLine, clear, bad);
            ScreamFx.CawAll(p, false, 1.25f, 0.6f);
            Nicks.OnOmen(p);
            if (bad) Bad(p);
            // The boon's words are delayed more after a bad omen, 18 s against 9 s, so they come
            // after the bad omen's words, which wait 9 s.
            if (UnityEngine.Random.Range(0f, 100f) < BoonChance) Boon(p, bad ? 18f : 9f); // said apart from the evil: the evil first, the good a few seconds later
            if (inCave)
            {
                string when = When(a.Left);
                string creature = RaidToken(a.Event, out string shown);
                string said = Line(p, a.Grown ? "omen_grown" : "omen_raid", "when", when, "raid", creature);
                if (said != null) RavenSkills.SayFromShoulder(p, false, said);
                RavenBook.ShowOmen(a, said, shown, when, skyLine, bad); // the same words on the card: who, when, and the sky
                Log("morning: raid " + a.Event + (a.Grown ? " (grown)" : "") + " in " + Mathf.RoundToInt(a.Left) + " s");
                return;
            }
            string sayWeather = sky != null ? Line(p, "omen_weather", "land", land, "weather", sky) : null;
            if (sayWeather == null && clear) sayWeather = Line(p, "omen_calm");
            if (sayWeather != null) RavenSkills.SayFromShoulder(p, false, sayWeather);

            StringBuilder note = new StringBuilder(Lang.T("Віщування Хугіна"));
            if (skyLine != null) note.Append('\n').Append(Lang.F("Небо: {0}.", skyLine));
            if (clear) note.Append('\n').Append(Lang.T("Набігу до наступного ранку не буде."));
            if (bad) note.Append('\n').Append(Lang.T("Недобрий знак: загинеш до ранку — ворони втратять менше довіри."));
            RavenMsg.Center(p, note.ToString());
            Log("morning: " + (a == null ? "no word from the server" : a.State == 1 ? "calm" : a.State == 3 ? "a raid is on" : "raids off") + (skyLine != null ? ", weather " + skyLine : ""));
        }

        // The day both sides talk about. null while there's no world yet.
        private static string Today()
        {
            EnvMan em = EnvMan.instance;
            return em != null && ZNet.instance != null ? ZNet.instance.GetWorldUID() + ":" + em.GetDay() : null;
        }

        // What was perceived this morning, for the evening. raid is the raid's shown name, raidAt its world-clock moment — both
        // empty for a clear morning; sky is the weather line the raven named (may be empty).
        private static void Keep(Player p, string state, string raid = null, double raidAt = 0, string sky = null, bool calm = false, bool bad = false)
        {
            string today = Today();
            if (p == null || today == null) return;
            // The fields are joined with the unit separator so that commas or colons in the sky
            // line cannot split them. TodayText expects exactly seven fields in this order: day,
            // state, raid, raidAt, sky, calm, bad.
            p.m_customData[TodayKey] = string.Join(Sep.ToString(), today, state, raid ?? "",
                raidAt.ToString("R", CultureInfo.InvariantCulture), sky ?? "", calm ? "1" : "0", bad ? "1" : "0");
        }

        // "Сьогоднішнє віщування" for the evening book: the reading of this very morning, read back, or — before the morning came —
        // that Hugin hasn't looked yet. Empty before a world is entered.
        internal static string TodayText(Player p)
        {
            string today = Today();
            if (p == null || today == null) return "";

            string title = Lang.F("<color=#FFD54F><b>{0}</b></color>", Lang.T("Сьогоднішнє віщування"));
            string[] f = p.m_customData.TryGetValue(TodayKey, out string raw) ? raw.Split(Sep) : null;
            // A missing, short or yesterday's record is treated as "no reading yet", so a new day
            // forgets the old one without anything being cleared.
            if (f == null || f.Length < 7 || f[0] != today)
            {
                // past the morning window without a reading: he didn't come today
                bool morningHasPassed = p.m_customData.TryGetValue(DayKey, out string seen) && seen == today;
                EnvMan em = EnvMan.instance;
                // This uses EnvMan and ZNet without null checks. It relies on Today() having
                // returned non-null just above, which requires both to exist.
                float frac = (float)(ZNet.instance.GetTimeSeconds() % em.m_dayLengthSec) / em.m_dayLengthSec;
                // The day counts as passed if it was already marked as seen, or if the time is
                // past the 0.40 end of the morning window.
                return title + "\n" + (morningHasPassed || frac > 0.40f
                    ? Lang.T("Сьогодні його не було.")
                    : Lang.T("Ще попереду: Хугін віщує вранці."));
            }
            if (f[1] == TodayQuiet) return title + "\n" + Lang.T("Хугін сьогодні змовчав.");
            if (f[1] == TodayNothing) return title + "\n" + Lang.T("Хугіну сьогодні нічого віщувати.");

            StringBuilder sb = new StringBuilder(title);
            if (f[2].Length > 0 && double.TryParse(f[3], NumberStyles.Float, CultureInfo.InvariantCulture, out double at))
            {
                float left = (float)(at - ZNet.instance.GetTimeSeconds()); // once the moment has passed there's no countdown left
                sb.Append('\n').Append(left > 0f
                    ? Lang.F("Набіг: {0} — {1}.", f[2], When(left))
                    : Lang.F("Набіг: {0} — його час уже настав.", f[2]));
            }
            if (f[4].Length > 0) sb.Append('\n').Append(Lang.F("Небо: {0}.", f[4]));
            if (f[5] == "1") sb.Append('\n').Append(Lang.T("Набігу до наступного ранку не буде."));
            // The stored flag says the omen was seen. It is shown only while its timer still runs,
            // so after dying or after the next dawn it drops off.
            if (f[6] == "1" && WorldTime.LeftHere(p.m_customData, BadKey) > 0f) sb.Append('\n').Append(Lang.T("Недобрий знак: загинеш до ранку — ворони втратять менше довіри."));
            if (WorldTime.LeftHere(p.m_customData, BoonKey) > 0f)
                sb.Append('\n').Append(Lang.F("Дар Хугіна до ранку: +{0} {1}", RavenAbilities.R(BoonAmount), BoonWhat(BoonKind(p))));
            return sb.ToString();
        }

        // The bad omen: lasts until the next dawn (at least a minute), shown as a status effect and said a few seconds later.
        private static void Bad(Player p)
        {
            EnvMan em = EnvMan.instance;
            if (em == null) return;
            // The effect ends at the start of the next day's morning. The floor of 60 s covers a
            // reading given after that moment has already been reached.
            double morning = em.GetMorningStartSec(em.GetDay() + 1);
            float secs = Mathf.Max(60f, (float)(morning - ZNet.instance.GetTimeSeconds()));
            // The end time is kept in the player's custom data, so it outlives the status effect.
            // KeepBoonIcon puts the icon back from it.
            WorldTime.SetHere(p.m_customData, BadKey, secs);
            ShowBad(p, secs);

            _badSayAt = Time.time + 9f; // said after the forecast, like the boon
        }

        private static void ShowBad(Player p, float secs)
        {
            SE_Stats se = RavenFx.Template(ref _bad, BadName);
            se.m_name = Lang.W("Недобрий знак");
            se.m_tooltip = Lang.T("Хугін бачив недобрий знак. Загинеш до наступного ранку — ворони втратять менше довіри.");
            se.m_icon = AbilityIcons.ForEffect("homen", false);
            se.m_ttl = secs;
            p.GetSEMan().AddStatusEffect(se, true);
        }

        // Gift kinds and their words, shared by the morning message, the HUD tooltip and the evening book.
        private static string BoonTag(int kind)
        {
            // The index is clamped so that the -1 that _boonSay starts as cannot index outside the
            // three tags.
            return BoonTags[Mathf.Clamp(kind, 0, 2)];
        }

        private static string BoonWhat(int kind)
        {
            switch (kind) { case 2: return Lang.T("ейтиру"); case 1: return Lang.T("витривалості"); default: return Lang.T("здоров'я"); }
        }

        // The lucky morning: a little more of one bar until the next dawn, out loud the moment it's poured.
        private static void Boon(Player p, float sayAfter)
        {
            EnvMan em = EnvMan.instance;
            if (em == null || ZNet.instance == null) return;
            double morning = em.GetMorningStartSec(em.GetDay() + 1);
            float secs = Mathf.Max(60f, (float)(morning - ZNet.instance.GetTimeSeconds()));
            // Range with int arguments excludes the upper bound, so kind is 0, 1 or 2. These map
            // to health, stamina and eitr in AddBoon and BoonWhat.
            int kind = UnityEngine.Random.Range(0, 3);
            WorldTime.SetHere(p.m_customData, BoonKey, secs);
            // The kind is stored next to the end time, so AddBoon and the restored icon pick the
            // same bar after a reload.
            p.m_customData[BoonKindKey] = kind.ToString();
            ShowBoon(p, kind, secs);
            p.Message(MessageHud.MessageType.Center, Lang.F("Дар Хугіна до ранку: +{0} {1}", RavenAbilities.R(BoonAmount), BoonWhat(kind)));

            _boonSay = kind;
            _boonSayAt = Time.time + sayAfter;
            Log("morning: the day's gift, +" + BoonAmount + " " + BoonTag(kind));
        }

        private static void ShowBoon(Player p, int kind, float secs)
        {
            SE_Stats se = RavenFx.Template(ref _boon, BoonName);
            se.m_name = Lang.W("Дар віщування");
            se.m_tooltip = Lang.F("Хугін вивіщував тобі дар: +{0} {1} до наступного ранку.", RavenAbilities.R(BoonAmount), BoonWhat(kind));
            se.m_icon = AbilityIcons.ForEffect("homen", false);
            se.m_ttl = secs;
            p.GetSEMan().AddStatusEffect(se, true);
        }

        // Re-shown every few seconds while a gift is still running — the icon reads its kind and the clock out of this very player.
        private static void KeepBoonIcon(Player p)
        {
            if (p.IsDead()) return;
            float left = WorldTime.LeftHere(p.m_customData, BoonKey);
            // The icon is re-added only when it is missing, for example after death or a reload,
            // and it gets the time that is actually left rather than a full day.
            if (left > 0f && !p.GetSEMan().HaveStatusEffect(BoonName.GetStableHashCode()))
                ShowBoon(p, BoonKind(p), left);
            // the bad omen — the same shape
            left = WorldTime.LeftHere(p.m_customData, BadKey);
            if (left > 0f && !p.GetSEMan().HaveStatusEffect(BadName.GetStableHashCode()))
                ShowBad(p, left);
        }

        private static int BoonKind(Player p)
        {
            // Missing or unreadable data falls back to kind 0, health. Out-of-range numbers are
            // clamped into 0..2.
            return p.m_customData.TryGetValue(BoonKindKey, out string s) && int.TryParse(s, out int k) ? Mathf.Clamp(k, 0, 2) : 0;
        }

        // The boon's share of the bars, for a player who has it.
        internal static void AddBoon(Player p, ref float hp, ref float stamina, ref float eitr)
        {
            if (p == null || p != Player.m_localPlayer || p.m_customData == null) return;
            // Only an unexpired boon adds anything. The stored kind alone grants nothing.
            if (WorldTime.LeftHere(p.m_customData, BoonKey) <= 0f) return;
            switch (BoonKind(p))
            {
                case 0: hp += BoonAmount; break;
                case 1: stamina += BoonAmount; break;
                default: eitr += BoonAmount; break;
            }
        }

        // The bad omen's weight on the trust lost at death, 1 when there's none.
        internal static float DeathMul()
        {
            Player p = Player.m_localPlayer;
            // A multiplier of 1 leaves the death penalty as it is. The default 0.5 halves it while
            // the bad omen runs.
            return p != null && WorldTime.LeftHere(p.m_customData, BadKey) > 0f ? BadDeathMul : 1f;
        }

        // Why turning the raid away can't start now, or "" when it can.
        internal static string WhyNotTurn(OmenFate.Answer a)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return Lang.T("нема кому");
            // a raid that was already turned once can't be turned again
            if (a.Grown) return Lang.T("двічі долю не відведеш");
            float carries = WorldTime.Left(p.m_customData, TurnKey);
            if (carries > 0f) return Lang.F("знову зможе за {0}", RavenAbilities.Clock(carries));
            float cost = TurnCost();
            // Power is compared with the rounded cost, so a cost of 39.6 needs 40 power.
            return Power.Current(false) < Mathf.Round(cost) ? Lang.F("бракує сили Хугіна: треба {0}", Mathf.RoundToInt(cost)) : "";
        }

        // What turning the raid away costs right now.
        internal static float TurnCost()
        {
            // The base cost is scaled by the satiety multiplier, so the shown price changes with
            // it.
            return DeflectCost * Satiety.CostMul(false);
        }

        // Turns the raid away for a steep chunk of power, then waits DeflectDays before it can be done again.
        internal static void Turn()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            // the cooldown and the price are known here already, before the server is asked
            if (WorldTime.Left(p.m_customData, TurnKey) > 0f || Power.Current(false) < Mathf.Round(TurnCost()))
            { RavenMsg.Center(p, Lang.F("Хугін не зміг: {0}", Lang.T("бракує сили або ще рано"))); return; }
            OmenFate.Do(1, (ok, why) =>
            {
                if (!ok) { RavenMsg.Center(p, Lang.F("Хугін не зміг: {0}", Why(why))); return; }
                Power.Spend(p, false, DeflectCost);
                // The cooldown is DeflectDays whole days. Without EnvMan, 1800 s stands in for one
                // day.
                WorldTime.Set(p.m_customData, TurnKey, DeflectDays * (EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800f));
                ScreamFx.CawAll(p, false, 1.1f, 0.8f);
                Say(p, "omen_deflect");
                RavenMsg.Center(p, Lang.T("Набіг відведено на добу.\nВін повернеться — і буде злішим."));
                Log("raid turned aside");
            });
        }

        // Asks the server to start the raid right now.
        internal static void Summon()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            OmenFate.Do(2, (ok, why) =>
            {
                if (!ok) { RavenMsg.Center(p, Lang.F("Не вийшло накликати: {0}", Why(why))); return; }
                ScreamFx.CawAll(p, false, 0.95f, 1f);
                Say(p, "omen_summon");
                // Only the time is set here. TickLate says the line once that time has passed and
                // then resets it to -1.
                _munSummonAt = Time.time + 5f; // the other raven answers a beat later, without a caw (TickLate)
                Log("raid called now");
            });
        }

        // The second raven's word after a summoning, a few seconds later, only when his ring is worn, active and he is here.
        internal static void TickLate(Player p)
        {
            if (_munSummonAt < 0f || Time.time < _munSummonAt || p == null) return;
            _munSummonAt = -1f;
            ItemDrop.ItemData ring = Trust.Worn(true);
            // Munin's own ring is checked, not Hugin's, so his line needs his ring worn and
            // active.
            if (ring == null || !Trust.Active(ring) || Trust.Away(ring)) return;
            string line = Line(p, true, "omen_summon");
            if (line != null) RavenSkills.SayFromShoulder(p, true, line);
        }

        private static readonly string[] TowardSrc = Lang.Keys(new[]
        {
            "на північ", "на північний схід", "на схід", "на південний схід",
            "на південь", "на південний захід", "на захід", "на північний захід",
        });
        private static readonly string[] BoonTags = new[] { "omen_boon_hp", "omen_boon_stamina", "omen_boon_eitr" };

        // The refusal text for the server's answer codes.
        internal static string Why(string code)
        {
            switch (code)
            {
                case "nobase": return Lang.T("накликати можна лише біля своєї бази");
                case "land": return Lang.T("цей набіг сюди не дійде — не та земля");
                case "keys": return Lang.T("цей набіг тобі ще не судився");
                case "inside": return Lang.T("під землею його не накличеш");
                case "busy": return Lang.T("напад уже йде");
                case "twice": return Lang.T("двічі долю не відведеш");
                case "none": return Lang.T("віщування вже не діє");
                case "noplayer": return Lang.T("сервер тебе ще не бачить");
                default: return Lang.T("без RavenWatch на сервері Хугін не впливає на набіги");
            }
        }

        // When, in words ("тonight", "tomorrow morning"…): the part of the day the moment falls in, and whether it's
        // already tomorrow. Under two minutes it's just "от-от".
        internal static string When(float left)
        {
            EnvMan em = EnvMan.instance;
            if (em == null || ZNet.instance == null) return Lang.T("скоро");
            double now = ZNet.instance.GetTimeSeconds();
            double at = now + left;
            // The fraction is taken at the raid's moment, not now. Before 0.15 the raid falls at
            // night, even on a later day.
            float frac = (float)(at % em.m_dayLengthSec) / em.m_dayLengthSec;
            bool atDay = em.GetDay(at) > em.GetDay(now);
            // The checks are in order: under two minutes comes first, then early night, then
            // anything on a later day, then the parts of today.
            if (left < 120f) return Lang.T("от-от");
            if (frac < 0.15f) return Lang.T("цієї ночі");
            if (atDay) return frac < 0.30f ? Lang.T("завтра вранці") : Lang.T("завтра");
            if (frac < 0.30f) return Lang.T("цього ранку");
            if (frac < 0.60f) return Lang.T("сьогодні вдень");
            if (frac < 0.85f) return Lang.T("надвечір");
            return Lang.T("цієї ночі");
        }

        // The token of the first non-boss creature in the event's spawn list, or "" when the event isn't found.
        // `shown` gets that creature's localized name, joined with the event's start message when it has a readable one.
        private static string RaidToken(string name, out string shown)
        {
            shown = name;
            RandEventSystem re = RandEventSystem.instance;
            if (re == null) return "";
            foreach (RandomEvent ev in re.m_events)
            {
                if (ev == null || ev.m_name != name) continue;
                string token = "";
                foreach (SpawnSystem.SpawnData sd in ev.m_spawn)
                {
                    Character c = sd != null && sd.m_prefab != null ? sd.m_prefab.GetComponent<Character>() : null;
                    // Bosses are skipped, so the token and name come from the first ordinary
                    // creature in the raid.
                    if (c == null || c.IsBoss()) continue;
                    token = HitInfo.Token(c);
                    shown = Lang.Game(c.m_name); // the game's own name for the creature
                    break;
                }
                string start = !string.IsNullOrEmpty(ev.m_startMessage) ? Lang.Game(ev.m_startMessage) : "";
                // Start messages beginning with "[" are left out of the shown name.
                if (!string.IsNullOrEmpty(start) && !start.StartsWith("["))
                    shown = string.IsNullOrEmpty(shown) || shown == name ? start : shown + " — «" + start + "»";
                return token;
            }
            return "";
        }

        // A composed line for a tag, with key/value pairs as extra words; `raid` names a creature by its token.
        private static string Line(Player p, string tag, params string[] values) { return Line(p, false, tag, values); }

        private static string Line(Player p, bool munin, string tag, params string[] values)
        {
            if (Plugin.Instance == null) return null;
            // Composer.Extra is shared, so it is cleared before filling and again in finally.
            // Otherwise words from one line would leak into the next.
            Composer.Extra.Clear();
            try
            {
                // The values come in key/value pairs. A trailing odd value is ignored, and empty
                // values are skipped so a template does not get a blank.
                for (int i = 0; i + 1 < values.Length; i += 2)
                {
                    if (values[i] == "raid") { if (!string.IsNullOrEmpty(values[i + 1])) Composer.ExtraCreature("raid", values[i + 1]); }
                    else if (!string.IsNullOrEmpty(values[i + 1])) Composer.Extra[values[i]] = values[i + 1];
                }
                string msg = Plugin.Instance.ComposeTagged(p, munin, tag);
                return string.IsNullOrEmpty(msg) ? null : msg;
            }
            finally { Composer.Extra.Clear(); }
        }

        private static void Say(Player p, string tag)
        {
            if (!Ready(p)) return;
            string line = Line(p, tag);
            if (line != null) RavenSkills.SayFromShoulder(p, false, line);
        }

        /// <summary>The day's outlook at the player's position: the environment periods from now to a day ahead, each put into
        /// its part of the day (the strongest weather of a part wins), collapsed into runs of the same sky; with a single sky,
        /// "увесь день …". `land` gets the biome's name for the wording. null when nothing can be read.</summary>
        internal static string Forecast(Player p, out string land)
        {
            land = "";
            EnvMan em = EnvMan.instance;
            // Above 3000 m the forecast gives up.
            if (em == null || ZNet.instance == null || WorldGenerator.instance == null || p == null || p.transform.position.y > 3000f) return null;
            Vector3 at = p.transform.position;

            // Both durations are floored at 1 to guard the divisions and the modulo below.
            long period = Math.Max(1, em.m_environmentDuration);
            long dayLen = Math.Max(1, em.m_dayLengthSec);
            double t0 = ZNet.instance.GetTimeSeconds(); // earlier parts of the day belong to the past
            // start is the period now running and end is the period one day length ahead, so the
            // forecast covers the next day length.
            long start = (long)(t0 / period), end = (long)((t0 + dayLen) / period);

            // the day cut into four parts; each period counts for the part its start (or now) falls in
            string[] words = new string[4];
            int[] ranks = new int[4];
            List<int> heard = new List<int>(); // parts in the order first written
            // The loop stops after 200 periods, so a very short environment duration cannot make
            // the loop run for long.
            for (long period2 = start; period2 <= end && period2 - start < 200; period2++)
            {
                // The period now running counts from the present moment, because its start lies in
                // the past.
                double mid = Math.Max(t0, period2 * (double)period);
                int part = Part((float)(mid % dayLen) / dayLen);
                if (!Weather(EnvAt(em, period2, at), out string word, out int rank)) continue;
                // The first weather seen in a part sets its word. A later period in the same part
                // replaces it only with a higher rank, e.g. rain (4) then storm (6) in the
                // afternoon gives storm.
                if (!heard.Contains(part)) { heard.Add(part); words[part] = word; ranks[part] = rank; }
                else if (rank > ranks[part]) { words[part] = word; ranks[part] = rank; }
            }
            if (heard.Count == 0) return null;

            List<string> runs = new List<string>();
            int i = 0;
            bool same = true;
            for (int k = 1; k < heard.Count; k++) if (words[heard[k]] != words[heard[0]]) same = false;
            land = Composer.BiomeName(Biome(at), true);
            if (same) return Lang.F("увесь день {0}", words[heard[0]]);
            // Runs of neighbouring parts with the same word are joined using the first and last
            // part's names. Three parts give "зранку і надвечір ясно".
            while (i < heard.Count)
            {
                int j = i;
                while (j + 1 < heard.Count && words[heard[j + 1]] == words[heard[i]]) j++;
                // "зранку і вдень ясно"
                string span = PartName(heard[i]);
                if (j > i) span = Lang.F("{0} і {1}", span, PartName(heard[j]));
                runs.Add(span + " " + words[heard[i]]);
                i = j + 1;
            }
            return string.Join(", ", runs.ToArray());
        }

        private static Heightmap.Biome Biome(Vector3 at)
        {
            return WorldGenerator.instance.GetBiome(at);
        }

        private static int Part(float frac)
        {
            // The same limits as When and the morning window: night is below 0.15 or from 0.85 on,
            // morning is up to 0.30, day up to 0.60, evening up to 0.85.
            if (frac < 0.15f || frac >= 0.85f) return 3; // night
            return frac < 0.30f ? 0 : frac < 0.60f ? 1 : 2;
        }

        private static string PartName(int part)
        {
            switch (part) { case 1: return Lang.T("вдень"); case 2: return Lang.T("надвечір"); case 0: return Lang.T("зранку"); default: return Lang.T("уночі"); }
        }

        // The environment drawn for a period: a weighted pick seeded with the period number, then the Ashlands / Deep North
        // override entries where they apply. The global random state is restored afterwards. Null when no list is available.
        private static EnvSetup EnvAt(EnvMan em, long period, Vector3 at)
        {
            List<EnvEntry> list;
            try
            {
                list = em.GetAvailableEnvironments(WorldGenerator.instance.GetBiomeSector(at, false));
                if (list == null || list.Count == 0) return null;
                list = new List<EnvEntry>(list); // a copy, so the game's own list is left alone
            }
            catch (Exception) { return null; }

            bool ashlands = WorldGenerator.IsAshlands(at.x, at.z), deepNorth = WorldGenerator.IsDeepnorth(at.x, at.z);
            // The global random state is saved, seeded with the period number for a repeatable
            // pick, then restored in finally so the game's own random draws are not shifted.
            UnityEngine.Random.State was = UnityEngine.Random.state;
            EnvSetup pick = null;
            try
            {
                UnityEngine.Random.InitState((int)period);
                float total = 0f;
                // Override entries carry no weight in the normal draw. They only replace the pick
                // afterwards.
                foreach (EnvEntry e in list) if (!e.m_ashlandsOverride && !e.m_deepnorthOverride) total += e.m_weight;
                float roll = UnityEngine.Random.Range(0f, total), acc = 0f;
                foreach (EnvEntry e in list)
                {
                    if (e.m_ashlandsOverride || e.m_deepnorthOverride) continue;
                    acc += e.m_weight;
                    // A cumulative weight that reaches the roll wins. With weights 1 and 3 and a
                    // roll of 2.5, the second entry is picked.
                    if (acc >= roll) { pick = e.m_env; break; }
                }
                // If rounding left nothing picked, the last entry is used, unless it is an
                // override.
                if (pick == null) { EnvEntry last = list[list.Count - 1]; if (!last.m_ashlandsOverride && !last.m_deepnorthOverride) pick = last.m_env; }
                foreach (EnvEntry e in list) // the latest matching override entry wins
                {
                    if (e.m_ashlandsOverride && ashlands) pick = e.m_env;
                    if (e.m_deepnorthOverride && deepNorth) pick = e.m_env;
                }
            }
            finally { UnityEngine.Random.state = was; }
            return pick;
        }

        // The weather word for an environment and its rank: storms highest, clear lowest. false when there's no environment.
        private static bool Weather(EnvSetup e, out string word, out int rank)
        {
            word = null; rank = 0;
            if (e == null || string.IsNullOrEmpty(e.m_name)) return false;
            // The order of the tests matters. "snowstorm" must hit before "storm" and "snow", and
            // "lightrain" before "rain", because the tests are substring matches.
            string n = e.m_name.ToLowerInvariant();
            if (n.Contains("snowstorm") || n.Contains("blizzard")) { word = Lang.T("завірюха"); rank = 6; }
            else if (n.Contains("thunder") || n == "nofogts" || n.Contains("storm")) { word = Lang.T("гроза"); rank = 6; }
            else if (n.Contains("ash") && (n.Contains("rain") || n.Contains("cinder"))) { word = Lang.T("попіл з неба"); rank = 5; }
            else if (n.Contains("snow")) { word = Lang.T("сніг"); rank = 4; }
            else if (n.Contains("lightrain")) { word = Lang.T("мряка"); rank = 3; }
            else if (n.Contains("rain") || e.m_isWet) { word = Lang.T("дощ"); rank = 4; }
            else if (n.Contains("mist") || n.Contains("fog")) { word = Lang.T("туман"); rank = 2; }
            else if (n.Contains("dark")) { word = Lang.T("морок"); rank = 2; }
            else { word = Lang.T("ясно"); rank = 1; }
            return true;
        }

        // At sea, on a ship: a serpent nearby first, otherwise a coming turn of the wind — at most one word every two minutes.
        private static void Sea(Player p)
        {
            if (!AtSea || Time.time < _nextSea) return;
            _nextSea = Time.time + 3f;
            Ship ship = ShipPlay.ShipOf(p);
            // The three-second poll is separate from the two-minute silence after any sea warning.
            if (ship == null || !Ready(p) || Time.time - _seaSaidAt < 120f) return;
            if (Serpent(p)) return; // he says what hunts first, and not twice at once
            Wind(p, ship);
        }

        // A living serpent within range: once per serpent, with a look at it, a caw and a warning.
        private static bool Serpent(Player p)
        {
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead() || Utils.GetPrefabName(c.gameObject) != "Serpent") continue;
                if (Vector3.Distance(c.transform.position, p.transform.position) > SerpentRange) continue;
                ZNetView view = c.GetComponent<ZNetView>();
                // HashSet.Add returns false for a serpent already announced, so each serpent is
                // warned about once. Over 64 entries the set is wiped, and old serpents could be
                // announced again.
                if (view == null || !view.IsValid() || !Serpents.Add(view.GetZDO().m_uid)) continue;
                if (Serpents.Count > 64) Serpents.Clear(); // keep the remembered set small
                _seaSaidAt = Time.time;
                PerkFx.LookAtFor(false, c.transform, 3f); // the raven looks at the serpent for a few seconds
                ScreamFx.CawAll(p, false, 1.3f, 0.8f);
                string line = Line(p, "omen_serpent");
                RavenSkills.SayFromShoulder(p, false, line ?? Lang.T("У цих водах змій. Я його чую."));
                Log("a serpent near the ship");
                return true;
            }
            return false;
        }

        // The wind: between 15 and 90 seconds before the next wind period, if the new direction differs enough, once per change.
        private static void Wind(Player p, Ship ship)
        {
            EnvMan em = EnvMan.instance;
            if (em == null || ZNet.instance == null || ship.IsWindControllActive()) return;
            long period = Math.Max(1, WindPeriod(em)); // a guard on the division
            double t = ZNet.instance.GetTimeSeconds();
            // nextStart is the next multiple of the wind period. With a 125 s period at t = 1000,
            // that is 1125, 125 s away, so no warning yet.
            long nextStart = ((long)(t / period) + 1) * period;
            double toNextChange = nextStart - t;
            if (toNextChange < 15 || toNextChange > 90) return;
            // One warning at most per coming change, even if the random roll below stops it.
            if (nextStart == _windSaidFor) return;
            _windSaidFor = nextStart;

            EnvSetup env = em.GetCurrentEnvironment();
            if (env == null) return;
            float curPower, nextPower;
            Vector3 cur = WindAt(em, (long)t, env, out curPower);
            // The sample is taken one second after the boundary, so it falls inside the new
            // period.
            Vector3 next = WindAt(em, nextStart + 1, env, out nextPower);
            // only a clear turn is worth a word, and not every time
            if (Vector3.Angle(cur, next) < 60f || UnityEngine.Random.value > 0.6f) return;

            string where = Lang.F("{0}, {1}", Toward(next), WindWord(nextPower));
            _seaSaidAt = Time.time;
            string line = Line(p, "omen_wind", "wind", where, "soon", RavenAbilities.SpokenSpan((float)toNextChange));
            RavenSkills.SayFromShoulder(p, false, line ?? Lang.F("Скоро вітер поверне: дутиме {0}.", where));
            Log("the wind turns in " + Mathf.RoundToInt((float)toNextChange) + " s: " + where);
        }

        private static long WindPeriod(EnvMan em)
        {
            return em.m_windPeriodDuration;
        }

        // The wind at second t: four octaves of seeded randomness for direction and strength, the strength mapped into the
        // environment's wind range. The global random state is restored afterwards.
        private static Vector3 WindAt(EnvMan em, long t, EnvSetup env, out float power)
        {
            long period = Math.Max(1, WindPeriod(em)); // a guard on the division
            UnityEngine.Random.State was = UnityEngine.Random.state;
            float angle = 0f, r = 0.5f;
            try
            {
                int[] divs = { 1, 2, 4, 8 };
                for (int i = 0; i < divs.Length; i++)
                {
                    // Each octave seeds on t divided by a quarter, half and so on of the period,
                    // so finer octaves change more often within the period.
                    UnityEngine.Random.InitState((int)(t / Math.Max(1, period / divs[i])));
                    angle += UnityEngine.Random.value * (Mathf.PI * 2f / divs[i]);
                    // r starts at 0.5 and each octave adds a value in -0.5/d..+0.5/d, so r stays
                    // within 0..1 before the lerp.
                    r += -0.5f / divs[i] + UnityEngine.Random.value / divs[i];
                }
            }
            finally { UnityEngine.Random.state = was; }
            power = Mathf.Clamp(Mathf.Lerp(env.m_windMin, env.m_windMax, r), 0.05f, 1f);
            return new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
        }

        // The compass direction the wind blows towards, in eight sectors.
        private static string Toward(Vector3 dir)
        {
            float deg = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
            // The angle is put into 0..360 and rounded to the nearest 45-degree sector. 350°
            // rounds to 8, which wraps to north.
            return Lang.T(TowardSrc[Mathf.RoundToInt((deg + 360f) % 360f / 45f) % 8]);
        }

        private static string WindWord(float power)
        {
            if (power < 0.3f) return Lang.T("слабкий");
            if (power < 0.6f) return Lang.T("рівний");
            if (power < 0.85f) return Lang.T("сильний");
            return Lang.T("шквальний");
        }

        // a reset of all pending clocks and remembered state, e.g. on a new session
        internal static void Reset()
        {
            _awakeSince = -1f;
            _badSayAt = -1f;
            _boonSayAt = -1f;
            _munSummonAt = -1f;
            _windSaidFor = -1f;
            Serpents.Clear();
            // Persisted timers in custom data (omen, boon, cooldown) are left alone. Only session
            // clocks and caches are cleared.
            OmenFate.Reset();
            RavenBook.HideOmen(); // the card of the last session isn't shown again
        }

        // Console test: runs the reading right now, regardless of the morning and the daily mark.
        internal static string Test(Player p)
        {
            if (p == null || p.IsDead()) return Lang.T("Персонаж мертвий.");
            if (!Ready(p)) return Lang.T("Хугін не віщує: його нема на плечі, він відлетів або довіра замала.");
            // The test bypasses the morning window and does not touch the daily mark or the chance
            // roll, but Speak still rewrites today's record.
            OmenFate.Ask(a => Speak(p, a, UnityEngine.Random.Range(0f, 100f) < BadChance));
            return Lang.T("Хугін віщує (відповідь сервера — за мить).");
        }

        private static void Log(string s) { if (Plugin.Instance != null) Plugin.Instance.Log("Omen: " + s); }
    }
}
