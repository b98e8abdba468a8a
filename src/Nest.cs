using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace WeldaVex
{
    // The ravens sometimes bring news: a follower at the nest may be called to Odin.
    // Two phases:
    //   1) calling — the ravens caw at the nest until Odin decides whether to answer;
    //   2) Odin comes — a glow shimmers over the nest; the player accepts or declines.
    // An accepted call sends one raven away for 3–5 min; it comes back with an errand.
    //
    // How often Odin comes depends on the gifts laid in the bowl (see Gifted / Chance).
    // Each decline or refusal gives the player a pause — the day length times the
    // raven's level band, 7% shorter per band.
    internal static class Nest
    {
        internal const string Why = "errand";
        internal const string NextKey = "RavenWatch_nestNext";
        internal const string OdinKey = "RavenWatch_odin";
        internal const string GiftsKey = "RavenWatch_odinGifts";
        internal const string CutKey = "RavenWatch_nestCut";
        internal const string FromKey = "RavenWatch_nestFrom";

        internal static float AwayMin = 180f, AwayMax = 300f;  // the flight to Odin: 3–5 min
        internal static float UseRange = 6f;
        internal static float MinWait = 10f;
        internal static float WaitMin = 10f, WaitMax = 60f;
        internal static float BaseChance = 0.6f, GiftChance = 0.35f, FullGifts = 100f;
        internal static float BossMinutes = 10f, SagaMinutes = 5f, RequestMinutes = 3f;
        internal static readonly string[] Omens = Lang.Keys(
            "Знаки мовчать. Одін ще не дивиться в бік твого гнізда.",
            "Вітер ледь ворухнув пір'я в гнізді: Одін, може, й почує.",
            "Ворони неспокійні, дзьобами до неба — Одін прислухається.",
            "Дари в чаші ледь теплі: Одін прихильний до тебе.",
            "Чаша мовби жевріє: Одін чекає на твій поклик.");

        static NestView _at;
        static NestView _glowOn;
        static float _session, _last;
        static bool _toldCame;

        static float DayLen
        {
            // The day length never goes below 60 s. Without an environment it falls back to 1800
            // s.
            get { return EnvMan.instance != null ? Mathf.Max(60f, EnvMan.instance.m_dayLengthSec) : 1800f; }
        }

        // Level band of a raven (1..7) → how much the day pause shortens: 7% per band.
        internal static float PauseMul(int level) { return 1f - 0.07f * Mathf.Clamp(level - 1, 0, 6); }

        static void SetPause(Player p, float seconds)
        {
            WorldTime.SetHere(p.m_customData, NextKey, seconds);
            // Stores "cut;cap" as "0;" plus half the new pause, so feeding can win back at most
            // FeedCutShare of it. Example: a 1800 s pause writes "0;900".
            p.m_customData[CutKey] = "0;" + (seconds * FeedCutShare).ToString("0", CultureInfo.InvariantCulture);
        }

        // The higher band of the worn ravens.
        static float DayPause()
        {
            // Uses the higher level of the two worn ravens, so a better raven on either shoulder
            // shortens the pause. Example: a 1800 s day at band 7 gives 1800 × 0.58 = 1044 s.
            return DayLen * PauseMul(Mathf.Max(Trust.LevelWorn(false), Trust.LevelWorn(true)));
        }

        // Feeding: at the nest the ravens eat the donated food and the pause gets shorter.
        // The savings depend on the food class (FeedMinutes), and all feeding together can
        // win back up to FeedCutShare of the pause.
        internal static float FeedCutShare = 0.5f;
        internal static float[] FeedMinutes = new float[] { 1f, 1f, 1.5f, 2f, 3f, 4f };

        internal static void FedHere(Player p, bool munin, Trust.Food food)
        {
            // Without a running pause there is nothing to shorten, and the stored cut record is
            // left alone.
            if (p == null || food == null || CooldownLeft(p) <= 0f) return;
            float cut, cap;
            CutOf(p, out cut, out cap);
            // The food class is clamped into the table, so an out-of-range class uses the first or
            // last entry.
            float give = FeedMinutes[Mathf.Clamp(food.Class, 0, FeedMinutes.Length - 1)] * 60f;
            // The saving is the smaller of the food's minutes and what is still open under the
            // cap. Example: class 3 gives 120 s; with cut 850 and cap 900, only 50 s remain.
            float room = Mathf.Min(give, cap - cut);
            if (room < 1f) { p.Message(MessageHud.MessageType.Center, Lang.T("Одіна годуванням уже не квапиш: чекай свого часу.")); return; }
            float short_ = Hasten(p, room);
            if (short_ <= 0f) return;                       // pause unchanged — this food gives nothing
            // Only the saving that Hasten really applied is added to the cut. The cap is written
            // back unchanged.
            p.m_customData[CutKey] = (cut + short_).ToString("0", CultureInfo.InvariantCulture) + ";" +
                cap.ToString("0", CultureInfo.InvariantCulture);
            p.Message(MessageHud.MessageType.Center, Lang.F("{0} наївся в гнізді: Одін озветься на {1} раніше.",
                Plugin.RavenName(munin), RavenAbilities.Span(short_)));
        }
        // How much is left on the feeding: the saving that went through, and the cap itself.
        // A pause without a record is capped at its share of what is left.
        internal static float FeedCutLeft(Player p) { float cut, cap; CutOf(p, out cut, out cap); return Mathf.Max(0f, cap - cut); }
        static void CutOf(Player p, out float cut, out float cap)
        {
            cut = 0f;
            cap = 0f;
            if (p == null) return;
            string raw;
            if (p.m_customData.TryGetValue(CutKey, out raw))
            {
                string[] parts = raw.Split(';');
                if (parts.Length == 2)
                {
                    cut = Errands.F(parts[0], 0f);
                    cap = Errands.F(parts[1], 0f);
                    return;
                }
            }
            // When no "cut;cap" record exists, the cap is taken from whatever pause is left now.
            // The saving so far counts as zero.
            cap = CooldownLeft(p) * FeedCutShare;
        }

        internal static string HasteHelp(Player p)
        {
            float feed = FeedCutLeft(p);
            return Lang.F(
                "• нагодуй воронів у гнізді: що ситніша їжа, то більше ({0})\n" +
                "• переможи боса: −{1} хв\n• бій як у сагах (★★★★★): −{2} хв\n• виконай прохання ворона: −{3} хв\n" +
                "• що вища довіра, то коротша пауза",
                feed >= 1f ? Lang.F("ще до {0}", RavenAbilities.Span(feed)) : Lang.T("на цю паузу вже досить"),
                R(BossMinutes), R(SagaMinutes), R(RequestMinutes));
        }
        static string R(float v) { return Mathf.RoundToInt(v).ToString(); }

        // A deed worth telling Odin about: the next Odin visit to this player comes sooner.
        internal static void Deed(Player p, float minutes, string what)
        {
            // Deeds only count for the local player. Zero or negative minutes do nothing.
            if (p == null || p != Player.m_localPlayer || minutes <= 0f) return;
            float cut = Hasten(p, minutes * 60f);
            if (cut > 0f)
                p.Message(MessageHud.MessageType.Center, Lang.F("Одін бачив {0}: наступне доручення на {1} раніше.",
                    what, RavenAbilities.Span(cut)));
        }

        // Take seconds off whatever pause is running. Returns how much actually went.
        static float Hasten(Player p, float seconds)
        {
            float left = CooldownLeft(p);
            if (left <= 0f || seconds <= 0f) return 0f;
            // A cut never goes past what is left, so the returned value is the actual saving and
            // can be smaller than asked.
            float cut = Mathf.Min(left, seconds);
            // When less than one second would remain, the pause is cleared rather than left with a
            // sub-second tail.
            if (left - cut < 1f) WorldTime.ClearHere(p.m_customData, NextKey);
            else WorldTime.SetHere(p.m_customData, NextKey, left - cut);
            Errands.Version++;
            return cut;
        }

        internal static float CooldownLeft(Player p) { return p == null ? 0f : WorldTime.LeftHere(p.m_customData, NextKey); }

        // A raven that already set off for Odin is waiting for an answer — no new calls until then.
        internal static bool Flying(out bool munin, out float left)
        {
            munin = false; left = 0f;
            // Checks Hugin (false) first, so if both were flying the Hugin one is reported.
            foreach (bool m in new[] { false, true })
            {
                ItemDrop.ItemData w = Trust.Worn(m);
                // Only a raven away for this nest's reason, with time still left, counts as flying
                // to Odin. Other trips are ignored.
                if (w == null || Trust.AwayWhy(w) != Why || Trust.AwayLeft(w) <= 0f) continue;
                munin = m;
                left = Trust.AwayLeft(w);
                return true;
            }
            return false;
        }

        internal static string Blocked(Player p)
        {
            if (p == null) return Lang.T("Нема гравця.");
            // The order decides which reason the player sees: an open errand comes first, then a
            // raven in flight, then the day pause.
            if (Errands.Of(p) != null) return Lang.T("У тебе вже є доручення. Нове — коли виконаєш або відмовишся.");
            bool munin; float left;
            if (Flying(out munin, out left))
                return Lang.F("{0} в Одіна. Повернеться за {1} — з дорученням.",
                    Plugin.RavenName(munin), RavenAbilities.Span(left));
            float cool = CooldownLeft(p);
            if (cool > 0f) return Lang.F("Одін сьогодні вже дав доручення. Наступне — за {0}.", RavenAbilities.Span(cool));
            return null;
        }


        // ---- the call state on the player ----
        class Call
        {
            public float Need;      // how long the ravens caw at the nest before Odin decides
            public float Sat;       // how long the called one actually sat there
            public bool Called;     // the ravens for Odin were sent
            public bool Came;       // Odin decided: takes the ravens
        }

        static Call Read(Player p)
        {
            Call c = new Call();
            string raw;
            if (p == null || !p.m_customData.TryGetValue(OdinKey, out raw)) return c;
            foreach (string kv in raw.Split(';'))
            {
                int i = kv.IndexOf('=');
                if (i <= 0) continue;
                string k = kv.Substring(0, i);
                string v = kv.Substring(i + 1);
                if (k == "need") c.Need = Errands.F(v, 0f);
                else if (k == "sat") c.Sat = Errands.F(v, 0f);
                else if (k == "came") c.Came = v == "1";
                else if (k == "call") c.Called = v == "1";
            }
            // Without an active call, any stored "came" or "sat" value is dropped. A stale came
            // flag can therefore never open the glow.
            if (!c.Called) { c.Came = false; c.Sat = 0f; }
            // Clamping keeps a damaged or edited record from making the wait longer than WaitMax.
            c.Need = Mathf.Clamp(c.Need, 0f, WaitMax);
            c.Sat = Mathf.Max(0f, c.Sat);
            return c;
        }

        static void Write(Player p, Call c)
        {
            // The written keys match the ones Read parses. "call" and "came" are written only when
            // true, and a missing key reads as false.
            p.m_customData[OdinKey] =
                (c.Called ? "call=1;" : "") +
                "need=" + c.Need.ToString("0.#", CultureInfo.InvariantCulture) +
                ";sat=" + c.Sat.ToString("0.#", CultureInfo.InvariantCulture) +
                (c.Came ? ";came=1" : "");
        }

        // Odin decided to come.
        internal static bool Came(Player p) { return Read(p).Came; }
        // The ravens are calling Odin.
        internal static bool Called(Player p) { return Read(p).Called; }

        // Odin is more likely to answer a player who gave gifts: 0.6 without
        // gifts, up to 0.95 with a full bowl.
        internal static float Chance(Player p)
        {
            // The gift share is clamped to 0..1, and FullGifts below 1 is treated as 1 so the
            // division stays safe. Example: 50 of 100 gifts gives 0.6 + 0.35 × 0.5 = 0.775.
            return Mathf.Clamp01(BaseChance + GiftChance * Mathf.Clamp01(Gifts(p) / Mathf.Max(1f, FullGifts)));
        }

        // Fresh gifts: what the bowl has earned and hasn't used yet.
        internal static float Gifts(Player p)
        {
            string raw;
            return p != null && p.m_customData.TryGetValue(GiftsKey, out raw)
                ? Mathf.Max(0f, Errands.F(raw, 0f)) : 0f;
        }

        internal static void Gifted(Player p, float points)
        {
            if (p == null || points <= 0f) return;
            // Gifts pile up to at most FullGifts. Zero or negative points are ignored.
            p.m_customData[GiftsKey] = Mathf.Min(FullGifts, Gifts(p) + points).ToString("0.##", CultureInfo.InvariantCulture);
        }

        internal static int OmenLevel(Player p)
        {
            // Maps the chance back to the 0..1 gift share and floors the divisor at 0.01. Example:
            // 0.775 gives t = 0.5, which is omen level 3.
            float t = Mathf.Clamp01((Chance(p) - BaseChance) / Mathf.Max(0.01f, GiftChance));
            // The thresholds divide the share into five bands matching the five Omens entries, in
            // order.
            return t < 0.05f ? 1 : t < 0.35f ? 2 : t < 0.65f ? 3 : t < 0.95f ? 4 : 5;
        }
        internal static string Omen(Player p) { return Lang.T(Omens[OmenLevel(p) - 1]); }

        // Send the ravens to call Odin from the nest you're standing at: he decides after a while.
        internal static string Summon(Player p, NestView v)
        {
            string blocked = Blocked(p);
            if (blocked != null) return blocked;
            if (v == null || !v.Valid) return Lang.T("Гнізда тут нема.");
            if (MineIn(p, v).Count == 0) return Lang.T("Твоїх воронів у гнізді нема.");

            Call c = Read(p);
            // A second summon while a call is active is refused, so Need and Sat are not rerolled
            // mid-wait.
            if (c.Called)
                return c.Came ? Lang.T("Одін уже прийшов.") : Lang.T("Ворони вже кличуть Одіна.");
            c.Called = true;
            c.Came = false;
            c.Sat = 0f;
            // The maximum never drops below WaitMin, so Random.Range always gets an ordered pair.
            c.Need = UnityEngine.Random.Range(WaitMin, Mathf.Max(WaitMin, WaitMax));
            Write(p, c);
            v.Caw();                // the ravens at the nest caw — a sign that Odin heard
            Errands.Version++;
            Errands.Log(p.GetPlayerName() + " called Odin from the nest (answer after " +
                Mathf.RoundToInt(c.Need) + " s, chance " + Mathf.RoundToInt(Chance(p) * 100f) + "%)");
            return null;
        }

        // Odin didn't answer the ravens or was sent off: a full day's pause, the call is dropped.
        static void NotToday(Player p)
        {
            // The pause is set before the call record is removed, so Blocked at once reports the
            // cooldown.
            SetPause(p, DayPause());
            p.m_customData.Remove(OdinKey);
            SetGlow(p, null);
            _session = 0f;
            _toldCame = false;
            Errands.Version++;
        }

        // The player rejects Odin's call: trust with the ravens doesn't change, but the pause starts.
        internal static string Decline(Player p)
        {
            if (p == null) return Lang.T("Нема гравця.");
            if (!Read(p).Came) return Lang.T("Одін ще не прийшов. Ворони чекають.");
            NotToday(p);
            Errands.Log(p.GetPlayerName() + " declined Odin's will at the nest");
            return null;
        }

        // At this nest mine of a kind: exactly one (its own), or both ravens at once.
        internal static List<bool> MineIn(Player p, NestView v)
        {
            return SeatZone.Mine(p, v != null && v.Valid ? v.Perch : null);
        }

        // ---- the summon marker ----

        // is any nest within range of the player
        internal static bool Near(Player p, float within)
        {
            if (p == null) return false;
            foreach (NestView v in NestView.All)
                if (v != null && v.Valid && Vector3.Distance(v.transform.position, p.transform.position) <= within)
                    return true;
            return false;
        }

        // the nest the player is standing at (one with their own ravens at it)
        internal static NestView Where(Player p)
        {
            foreach (NestView v in NestView.All)
                if (v != null && v.Valid && MineIn(p, v).Count > 0) return v;
            return null;
        }

        internal static void Tick()
        {
            Player p = Player.m_localPlayer;
            if (p == null) { _at = null; _glowOn = null; return; }

            float now = Time.time;
            // The first tick adds no time, and each step is capped at 2 s. A long hitch or pause
            // can't fill the wait all at once.
            float dt = _last > 0f ? Mathf.Clamp(now - _last, 0f, 2f) : 0f;
            _last = now;

            NestView v = Where(p);
            // Walking to another nest, or away from all nests, resets this visit's session and the
            // "came" notice. Sat stored on the player is kept.
            if (v != _at)
            {
                _at = v;
                _session = 0f;
                _toldCame = false;
            }

            bool overHere = false;
            // Nothing progresses while something blocks a call, such as an open errand, a flight
            // or a pause.
            Call c = v != null && Blocked(p) == null ? Read(p) : null;
            if (c != null && c.Called)
            {
                _session += dt;
                // Rerolls the wait when it is zero or missing, for example a record written by the
                // "come" command.
                if (c.Need <= 0f) c.Need = UnityEngine.Random.Range(WaitMin, Mathf.Max(WaitMin, WaitMax));
                if (!c.Came)
                {
                    c.Sat += dt;
                    if (c.Sat >= c.Need)
                    {
                        float want = Chance(p);
                        // Random.value is drawn once, when the wait ends. Failing it ends the call
                        // with a full day pause, while the gifts are kept.
                        if (UnityEngine.Random.value >= want)
                        {
                            // Odin doesn't answer the ravens today: a day's pause, the call is lost
                            Errands.Log("Odin did not answer " + p.GetPlayerName() + " today (chance was " +
                                Mathf.RoundToInt(want * 100f) + "%)");
                            NotToday(p);
                            RavenMsg.Center(p, Lang.T(
                                "Ворони кликали й кликали, та Одін сьогодні не озвався. Спробуй завтра — а дари в чаші не пропадуть."));
                            RavenFx.Play("sfx_raven_kaw", v.Seat, Quaternion.identity);
                            // Returns before Write so the record NotToday removed is not written
                            // back.
                            return;
                        }
                        c.Came = true;
                        // Gifts are used up only when Odin actually comes.
                        p.m_customData.Remove(GiftsKey);
                        Favour.Version++;
                        Errands.Log("Odin came to " + p.GetPlayerName() + " after " + Mathf.RoundToInt(c.Sat) +
                            " s of the ravens calling (chance " + Mathf.RoundToInt(want * 100f) + "%)");
                    }
                }
                Write(p, c);
                // The glow and the notice need both that Odin came and that at least MinWait was
                // spent at this nest in this session.
                overHere = c.Came && _session >= MinWait;
                if (overHere && !_toldCame)
                {
                    _toldCame = true;
                    RavenMsg.Center(p, Lang.T("Над гніздом золоте сяйво: Одін змилувався. Зазирни в чашу гнізда."));
                    RavenFx.Play("sfx_raven_kaw", v.Seat, Quaternion.identity);
                }
            }
            SetGlow(p, overHere ? v : null);
        }

        // The shimmer shows only while the player stands at the nest Odin came to.
        static void SetGlow(Player p, NestView v)
        {
            // Does nothing when the target hasn't changed, so the glow message and Version bump
            // happen only on a change.
            if (_glowOn == v) return;
            // Turns off the old nest's glow only if that nest is still valid.
            if (_glowOn != null && _glowOn.Valid) _glowOn.SendGlow(p.GetPlayerID(), false);
            _glowOn = v;
            if (v != null) v.SendGlow(p.GetPlayerID(), true);
            Errands.Version++;
        }

        internal static bool OdinOver(NestView v) { return v != null && _glowOn == v; }
        internal static float Waited { get { return _session; } }

        // The player lets a raven go to Odin: with both at the nest, Favour decides which one flies.
        // The pause follows the band of the one that flies.
        internal static string Accept(Player p, NestView v)
        {
            string blocked = Blocked(p);
            if (blocked != null) return blocked;
            if (v == null || !v.Valid) return Lang.T("Гнізда тут нема.");
            if (!OdinOver(v)) return Lang.T("Одін ще не прийшов. Ворони чекають.");
            List<bool> mine = MineIn(p, v);
            if (mine.Count == 0) return Lang.T("Твоїх воронів у гнізді нема.");
            // With one own raven at the nest, that one flies. With both, Munin flies with
            // probability Favour.MuninChance.
            bool munin = mine.Count == 1 ? mine[0] : UnityEngine.Random.value < Favour.MuninChance(p);

            ItemDrop.ItemData raven = Perches.MineOn(p, v.Perch, munin);
            if (raven == null) return Lang.T("Твоїх воронів у гнізді нема.");
            float away = UnityEngine.Random.Range(AwayMin, Mathf.Max(AwayMin, AwayMax));
            Trust.SendAway(raven, away, Why);
            // This pause follows the flying raven's own level, not the higher worn one, unlike
            // declines and refusals.
            SetPause(p, DayLen * PauseMul(Trust.Level(raven)));   // the next Odin call not before a day's pause
            p.m_customData.Remove(OdinKey);
            // Saves the nest's x/z position so later code can find where the errand started.
            p.m_customData[FromKey] = ErrandSteps.Pt(v.transform.position.x) + "/" + ErrandSteps.Pt(v.transform.position.z);
            SetGlow(p, null);
            _session = 0f;
            _toldCame = false;
            v.Cloud();              // the ravens at the nest fall away too: they left for Odin
            Perches.ToOdin(p, raven, munin, Lang.F("{0} злетів у хмари до Одіна. Повернеться на плече за {1} — з дорученням.",
                Plugin.RavenName(munin), RavenAbilities.Span(away)));
            Errands.Version++;
            // Log who flew and how long each raven is away.
            ItemDrop.ItemData other = Trust.Worn(munin);
            Errands.Log((munin ? "Munin" : "Hugin") + " flew up to Odin from the nest for " +
                Mathf.RoundToInt(away) + " s (after: away " + Mathf.RoundToInt(Trust.AwayLeft(raven)) +
                " s, why «" + Trust.AwayWhy(raven) + "», the worn one is it: " + ReferenceEquals(other, raven) +
                (other != null && !ReferenceEquals(other, raven) ? ", the worn one's away " + Mathf.RoundToInt(Trust.AwayLeft(other)) + " s" : "") + ")");
            return null;
        }

        // ---- the ravens' return from Odin ----

        internal static void Back(Player p, bool munin, ItemDrop.ItemData item)
        {
            if (p == null) return;
            Errands.Version++;
            if (Errands.Of(p) != null)
            {
                RavenMsg.Center(p, Lang.F("{0} повернувся від Одіна. Доручення в тебе вже є.", Plugin.RavenName(munin)));
                return;
            }
            RuneBook.Data book = RuneBook.Of(p);
            float goldChance = RuneBook.GoldChance(book.Opened);
            int goldCount = book.Gold;
            foreach (bool m in new[] { false, true })
            {
                ItemDrop.ItemData w = Trust.Worn(m);
                if (w != null && !Trust.Stranger(w, p)) goldCount += GiftUp.Used(w);
            }
            // Once ten golden runes have ever been reached, counting ones used on worn ravens that
            // aren't strangers, no golden errand is offered.
            if (Mathf.Max(book.GoldEver, goldCount) >= 10) goldChance = 0f;
            // Trust in Odin raises the chance of a golden rune (zero only stays zero)
            if (goldChance > 0f) goldChance = Mathf.Clamp01(goldChance + Favour.GoldBonus(p));

            ErrandDef def = goldChance > 0f && UnityEngine.Random.value < goldChance
                ? Errands.Pick(p, munin, true, item) : null;
            // If a golden pick fails or isn't rolled, a normal errand is tried.
            if (def == null) def = Errands.Pick(p, munin, false, item);
            if (def == null)
            {
                // With no errand to give, the pause is cleared so the player can call again right
                // away.
                WorldTime.ClearHere(p.m_customData, NextKey);
                RavenMsg.Center(p, Lang.F(
                    "{0} повернувся від Одіна ні з чим: цього разу Одін мовчить. Посади воронів у гніздо ще раз.",
                    Plugin.RavenName(munin)));
                return;
            }
            Action<string> tell = delegate(string w)
            {
                Player q = Player.m_localPlayer;
                if (q == null) return;
                // Every message from giving the errand also clears the pause, including an error
                // message.
                WorldTime.ClearHere(q.m_customData, NextKey);
                Errands.Version++;
                RavenMsg.Center(q, w);
            };
            string err = Errands.Give(p, def, munin, tell, item);
            if (err != null) tell(err);
        }

        // The player gives up the run Odin gave them: a full pause.
        internal static void Refuse(Player p)
        {
            if (p == null || Errands.Of(p) == null) return;
            ErrandTalk.Refuse(Errands.Of(p).Munin);
            Errands.Drop(p);
            // A refusal only ever lengthens the pause up to a full day. It never shortens a longer
            // one that is already running.
            if (CooldownLeft(p) < DayPause()) SetPause(p, DayPause());
            Errands.Version++;
        }

        // The player hands over what Odin's run calls for.
        internal static string HandIn(Player p)
        {
            return Errands.HandIn(p);
        }

        internal static bool AsksToHandIn(Player p)
        {
            ErrandRun r = Errands.Of(p);
            return r != null && r.Current != null && r.Current.TakesHandIn;
        }

        // ---- dev: raven nest back | ready | come ----
        // back — the flying raven returns in a second; ready — daytime pause off;
        // come — skip the wait, next shimmer is due
        internal static string Cmd(Player p, string[] a)
        {
            if (p == null) return "Нема гравця.";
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
                Call c = Read(p);
                c.Called = true;
                c.Came = true;
                // Need is kept at least 1 so the tick doesn't reroll it. Odin is already marked as
                // come, so only MinWait at the nest is still needed.
                c.Need = Mathf.Max(c.Need, 1f);
                Write(p, c);
                return "Одін прийде, щойно ворони посидять у гнізді " + Mathf.RoundToInt(MinWait) + " с.";
            }
            Call cl = Read(p);
            string blocked = Blocked(p);
            return Status(p) +
                "\nшанс " + Mathf.RoundToInt(Chance(p) * 100f) + "% (свіжі дари " + Mathf.RoundToInt(Gifts(p)) +
                "/" + Mathf.RoundToInt(FullGifts) + "), знак " + OmenLevel(p) + "/5" +
                (cl.Called ? ", ворони кличуть" : "") +
                "\nчекання: " + Mathf.RoundToInt(cl.Sat) + "/" + Mathf.RoundToInt(cl.Need) + " с" +
                (cl.Came ? ", Одін прийшов" : "") +
                (blocked != null ? "\n" + blocked : "") +
                "\nraven nest back | ready | come";
        }

        internal static string Status(Player p)
        {
            bool munin; float left;
            if (Flying(out munin, out left))
                return Lang.F("{0} в Одіна, ще {1}", Plugin.RavenName(munin), RavenAbilities.Span(left));
            ErrandRun r = Errands.Of(p);
            if (r != null) return r.Def == null ? Lang.T("Доручення з іншої версії мода")
                : Lang.F("Доручення: «{0}»", Lang.T(r.Def.Name));
            float cool = CooldownLeft(p);
            if (cool > 0f) return Lang.F("Наступне доручення — за {0}", RavenAbilities.Span(cool));
            if (Called(p))
                return Came(p) ? Lang.T("Одін над гніздом") : Lang.T("Ворони кличуть Одіна");
            if (!Trial.HasRaven(p) && !Trial.Running(p))
                return Lang.T("Ворона в тебе нема — свій знайде тебе сам, а чужого продає Хальдор");
            return Lang.T("Посади воронів у гніздо, поклади дари в чашу й поклич Одіна");
        }
    }
}
