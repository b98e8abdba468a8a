/*
 * When the local player drinks, each worn raven may sip and turn tipsy for a while. Per-raven
 * state lives in parallel arrays, with index 0 for Hugin and 1 for Munin. Sip starts a spell and
 * Publish packs both end times into one long on the player's ZDO, so Of can read any player's
 * raven. Tick runs at most every 0.25 s: it ends spells, triggers hiccups, mutters and a single
 * circling flight, and resets everything when the local player changes. Slur alters chat lines
 * while Tipsy holds, and MeadPatterns supplies the lines said.
 */
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Mead. When the player drinks, a worn raven may take a sip and stays tipsy
    /// for a while: he hiccups, mutters, slurs chat lines and flies a short circle.
    /// </summary>
    internal static class Mead
    {
        internal static float Seconds = 60f;      // how long the tipsy spell lasts
        internal static float FadeSeconds = 8f;   // the last stretch before sobering up
        internal static float ChanceH = 0.25f;    // odds of a sip, per drink
        /// <summary>
        /// Munin's odds. Both chances are multiplied by Thirst, so a Hugin with Thirst 1.5 sips at
        /// 0.25 × 1.5 = 0.375.
        /// </summary>
        internal static float ChanceM = 0.5f;
        internal static float GapMinutes = 15f;   // a raven doesn't refill straight away
        /// <summary>
        /// Seconds after a sip, plus any stagger delay, before the raven flies its circle.
        /// </summary>
        internal static float CircleAfter = 3f;
        /// <summary>
        /// Circle requests the flight for this long plus 5 s, and Tick ends it once this time has
        /// passed.
        /// </summary>
        internal static float CircleSeconds = 18f;
        internal static float SwayMetres = 1.4f;
        internal static float RollDegrees = 16f;
        /// <summary>
        /// Range in seconds between drunk mutters.
        /// </summary>
        internal static float SayMin = 12f, SayMax = 22f;
        /// <summary>
        /// Odds handed to PerkFx.Say for each drunk mutter.
        /// </summary>
        internal static float SayChance = 0.6f;
        /// <summary>
        /// Range in seconds between hiccups.
        /// </summary>
        internal static float HiccupMin = 6f, HiccupMax = 14f;
        internal static float SlurChance = 0.45f; // a chat line getting a hiccup

        internal const int NickAt = 10;

        /// <summary>
        /// ZDO key under which Publish stores the packed end times that Of reads.
        /// </summary>
        internal const string NetKey = "RavenWatch_Mead";

        /// <summary>
        /// Local Time.time at which each raven sobers; 0 means not tipsy.
        /// </summary>
        private static readonly float[] Until = new float[2];
        /// <summary>
        /// End of the refill gap in Time.time; -1 means no gap is running.
        /// </summary>
        private static readonly float[] GapUntil = { -1f, -1f };
        private static readonly float[] NextSay = new float[2];
        private static readonly float[] NextHic = new float[2];
        /// <summary>
        /// Pending circle start and running circle end; -1 means none.
        /// </summary>
        private static readonly float[] CircleAt = { -1f, -1f };
        private static readonly float[] CircleEnd = { -1f, -1f };
        /// <summary>
        /// Backup id of the raven that sipped, so Tick can tell when another raven is worn.
        /// </summary>
        private static readonly string[] Who = { "", "" };
        /// <summary>
        /// Player id Tick last saw, used to spot a change of body.
        /// </summary>
        private static long _player;
        /// <summary>
        /// Time.time before which Tick does nothing.
        /// </summary>
        private static float _look;

        /// <summary>Willier ravens pour more; tempered ones weigh the cup.</summary>
        private static float Thirst(ItemDrop.ItemData item)
        {
            // Ravens without a character, or with an unlisted one, get the neutral 1.
            var c = Norov.CharOf(item);
            if (c == null) return 1f;
            switch (c.Id)
            {
                case "sweettooth": return 1.5f;
                case "bold": case "fidget": case "loud": return 1.4f;
                case "grumpy": return 1.3f;
                case "wanderer": case "curious": case "showoff": case "thief": return 1.2f;
                case "calm": case "tender": case "timid": case "picky": return 0.6f;
                case "homebody": case "watchful": case "proud": case "sleepy": return 0.8f;
                default: return 1f;
            }
        }

        /// <summary>The player just drank. Both ravens rise for the ale.</summary>
        internal static void Drank(Player p)
        {
            // Only the living local player sets off sips.
            if (p == null || p != Player.m_localPlayer || p.IsDead()) return;
            // Hugin tries first. If he sipped, Munin's reactions are staggered by 1.5 s.
            bool a = Sip(p, false, 0f);
            Sip(p, true, a ? 1.5f : 0f);
        }

        /// <summary>raven mead [m] - one sip now, for testing. Force skips luck.</summary>
        internal static string Cmd(Player p, string[] a)
        {
            // A second argument of "m" or "munin" picks Munin; anything else picks Hugin. Force
            // skips the gap and the luck roll.
            bool munin = a.Length > 1 && (a[1] == "m" || a[1] == "munin");
            if (!Sip(p, munin, 0f, true))
                return "raven mead: no " + Plugin.RavenName(munin) + " on you or by you";
            return Plugin.RavenName(munin) + " sipped: tipsy for "
                + Mathf.RoundToInt(Seconds) + " s";
        }

        private static bool Sip(Player p, bool munin, float later, bool force = false)
        {
            int i = munin ? 1 : 0;
            // Outside a forced sip, a raven inside its refill gap never sips.
            if (!force && Time.time < GapUntil[i]) return false;

            var item = Trust.Worn(munin);
            // The raven must be worn, active, not away and not a stranger to this player, with a
            // shoulder life, and it must be on the shoulder.
            if (item == null || !Trust.Active(item) || Trust.Away(item)
                || Trust.Stranger(item, p)) return false;
            var life = Shoulder.LifeOf(p, munin);
            if (life == null || RavenSkills.OffShoulder(p, munin, out _)) return false;
            // Example: a calm Hugin gets 0.25 × 0.6 = 0.15, so Random.value must come in under
            // 0.15.
            if (!force && Random.value >= (munin ? ChanceM : ChanceH) * Thirst(item))
                return false;

            // The gap and the spell both start now; the stagger delay only shifts reactions.
            GapUntil[i] = Time.time + GapMinutes * 60f;
            Until[i] = Time.time + Seconds;
            // Who is set before Publish; Tick later compares it with the worn raven.
            Who[i] = Backup.Id(item) ?? "";
            Publish(p);
            // Forced sips leave nicknames and habits untouched.
            if (!force) { Nicks.Add(item, "sips", 1); Habits.Sipped(item); }
            RavenJournal.Note(p, item, "sipped your mead");
            if (life.SitNew) life.SitDirectorNow.React(life, "Витирає дзьоб",
                1.2f + later);
            PerkFx.Say(munin, "mead_sip", 0.8f);
            PlayerReact.Sipped(p, munin, later);

            // First mutter comes 8–14 s after the delay and first hiccup 4–8 s after it, so
            // hiccups usually come first.
            NextSay[i] = Time.time + later + Random.Range(8f, 14f);
            NextHic[i] = Time.time + later + Random.Range(4f, 8f);
            CircleAt[i] = Time.time + CircleAfter + later;
            return true;
        }

        private static void Publish(Player p)
        {
            var z = NetFlag.Zdo(p, true);
            if (z == null) return;
            var now = WorldTime.Now;
            // Local end times are moved onto the WorldTime clock and truncated to an unsigned
            // 32-bit value, or 0 when sober. Example: now 5000.7 with 42 s left gives 5042.
            // Casting through uint keeps Hugin's half from sign-extending into Munin's high 32
            // bits.
            long hugin = (uint)(Until[0] > Time.time
                ? (int)(uint)(now + (Until[0] - Time.time)) : 0);
            long munin = (uint)(Until[1] > Time.time
                ? (int)(uint)(now + (Until[1] - Time.time)) : 0);
            z.Set(NetKey, hugin | (munin << 32));
        }

        /// <summary>How drunk a worn raven is: 1, fading to 0.</summary>
        internal static float Of(Player owner, bool munin)
        {
            var z = owner != null ? NetFlag.Zdo(owner, false) : null;
            if (z == null) return 0f;
            long packed = z.GetLong(NetKey, 0L);
            if (packed == 0) return 0f;
            // Selects Munin's high half or Hugin's low half and masks off the other.
            double end = (packed >> (munin ? 32 : 0)) & 0xFFFFFFFFu;
            double left = end - WorldTime.Now;
            // Ends more than Seconds + 5 ahead are ignored. The value stays 1 until the last
            // FadeSeconds, then falls linearly: 4 s left gives 0.5.
            if (left <= 0 || left > Seconds + 5f) return 0f;
            return Mathf.Clamp01((float)left / FadeSeconds);
        }

        /// <summary>True while the local raven is tipsy.</summary>
        internal static bool Tipsy(bool munin)
            => Until[munin ? 1 : 0] > Time.time;

        /// <summary>
        /// Breaks a chat line with a hiccup while the raven is tipsy. Lines with
        /// markup are left alone.
        /// </summary>
        internal static string Slur(Player p, bool munin, string line)
        {
            // The line stays unchanged when the speaker isn't local, the raven is sober, the line
            // is empty or has a '<', or the SlurChance roll fails.
            if (p != Player.m_localPlayer || !Tipsy(munin) || string.IsNullOrEmpty(line)
                || line.IndexOf('<') >= 0 || Random.value >= SlurChance) return line;
            int first = line.IndexOf(' '), last = line.LastIndexOf(' ');
            // Lines with no space, or whose first space opens the line, get the hiccup appended.
            if (first <= 0) return line + " " + Lang.T("Ик.");
            // A random start between the first and last space, then the next space from there. The
            // search can't run past the last space, so cut is always found. Example: "ab cd ef"
            // has first 2 and last 5; a start of 3 gives cut 5.
            int cut = line.IndexOf(' ', Random.Range(first, last + 1));
            string ik = Lang.T("ик") + "… ";
            // After punctuation the hiccup goes in after the space; after a letter or digit an
            // ellipsis is added first.
            return !char.IsLetterOrDigit(line[cut - 1])
                ? line.Substring(0, cut + 1) + ik + line.Substring(cut + 1)
                : line.Substring(0, cut) + "… " + ik + line.Substring(cut + 1);
        }

        internal static void Tick()
        {
            if (Time.time < _look) return;
            _look = Time.time + 0.25f;
            var p = Player.m_localPlayer;
            if (p == null) return;
            // A new player id zeroes all spells without a sober line or Publish, and skips this
            // tick.
            if (p.GetPlayerID() != _player)
            {
                _player = p.GetPlayerID();
                for (int i = 0; i < 2; i++)
                {
                    Until[i] = 0f; // sobered up with the change of body, silently
                    GapUntil[i] = CircleAt[i] = CircleEnd[i] = -1f;
                }
                return;
            }
            for (int i = 0; i < 2; i++)
            {
                bool munin = i == 1;
                // Handled before the Until check, so a circle started during the spell still ends
                // after sobering. The flight was asked for CircleSeconds + 5 s, so about 5 s
                // remain here, under the 6 s limit that makes FlyWithEnd run.
                if (CircleEnd[i] >= 0f && Time.time >= CircleEnd[i])
                {
                    CircleEnd[i] = -1f;
                    if (Orders.TimeLeft(munin) <= 6f)
                        Orders.FlyWithEnd(p, munin, 2);
                }
                if (Until[i] <= 0f) continue;

                // A natural end needs no Publish: the published end time has passed, so Of already
                // returns 0.
                if (Time.time >= Until[i])
                {
                    Until[i] = 0f;
                    CircleAt[i] = -1f;
                    if (!p.IsDead()) PerkFx.Say(munin, "mead_sober", 0.5f);
                    continue;
                }
                var item = Trust.Worn(munin);
                // Death, or a different raven being worn, ends the spell at once. Sober
                // republishes so others stop seeing it; no raven worn at all does not end it.
                if (p.IsDead() || (item != null && (Backup.Id(item) ?? "") != Who[i]))
                { Sober(p, i); continue; }

                // The circle fires once. If Circle declines, it is not retried.
                if (CircleAt[i] >= 0f && Time.time >= CircleAt[i])
                { CircleAt[i] = -1f; Circle(p, munin); }

                var life = Shoulder.LifeOf(p, munin);
                // The hiccup timer always rearms, but the flinch and player reaction play only
                // while the raven sits.
                if (Time.time >= NextHic[i])
                {
                    NextHic[i] = Time.time + Random.Range(HiccupMin, HiccupMax);
                    if (life != null && life.SitNew
                        && AnimDirector.Of(Shoulder.ModelOf(p, munin)) == RavenAct.Sit)
                    { life.SitDirectorNow.React(life, "Здригається", 0f); PlayerReact.Hiccup(p, munin); }
                }
                if (Time.time >= NextSay[i])
                {
                    NextSay[i] = Time.time + Random.Range(SayMin, SayMax);
                    PerkFx.Say(munin, "mead_drunk", SayChance);
                }
            }
        }

        /// <summary>
        /// Early end: unlike a natural one, Publish runs to clear this raven's half of the ZDO
        /// value.
        /// </summary>
        private static void Sober(Player p, int i)
        {
            Until[i] = 0f;
            CircleAt[i] = -1f;
            Publish(p);
        }

        /// <summary>
        /// The raven peels off for a short circle and comes back to the same shoulder.
        /// </summary>
        private static void Circle(Player p, bool munin)
        {
            // Skipped while any order is running, within 10 s of a swing, or while the player is
            // attacking, attached, riding, swimming, indoors or in flight, or while Beast or
            // FateRite is busy.
            if (Orders.Of(p, munin) != 0 || Time.time - Combat.SwingAt < 10f
                || p.InAttack() || p.IsAttached() || p.IsRiding() || p.InWater()
                || Outing.Indoors() || OdinWings.Flying() || Beast.On()
                || FateRite.Busy) return;
            Orders.FlyWith(p, munin, CircleSeconds + 5f, 2);
            // CircleEnd is set only if the flight order took hold.
            if (Orders.Of(p, munin) == 2) CircleEnd[munin ? 1 : 0] = Time.time
                + CircleSeconds;
        }
    }

    /// <summary>
    /// Mutter lines for mead, one set per raven: the sip, the drunk spell and
    /// sobering up.
    /// </summary>
    internal static class MeadPatterns
    {
        /// <summary>
        /// Hugin's set. The bracketed keys are the names Mead passes to PerkFx.Say.
        /// </summary>
        internal static readonly string[] Hugin =
        {
            "# --- медовуха: ворон відпив (rev 94)",
            "[mead_sip] {хмд_ковток}",
            "[mead_drunk] {хмд_пяний}",
            "[mead_sober] {хмд_тверезий}",
            "@хмд_ковток",
            "Дай-но ковтнути. Для науки.",
            "Один ковток. Одін дозволяє.",
            "Мед. Мудрість, тільки рідка.",
            "Міцнувато. Ще ковток — для певності.",
            "Дегустую. Не заважай.",
            "Пити сам{|а} — погана прикмета. Я рятую тебе.",
            "@хмд_пяний",
            "Слухай... ти найкращ{ий|а}. Я серйозно.",
            "Одін теж пив. І бачив усе. Я теж бачу. Двох тебе.",
            "Я знаю всі таємниці світу. Забув, які.",
            "Чого земля хитається? Це ти хитаєш?",
            "Ти мені як {брат|сестра}. Тільки дурніш{ий|а}.",
            "Мунін — дурень. Але я його люблю. Не кажи йому.",
            "Небо крутиться. Я — ні. Я стабільний.",
            "Хто поставив тут це дерево? Його тут не було.",
            "Я ще можу летіти рівно. Не перевіряй.",
            "Мудрість — це... це... Стривай, було ж слово.",
            "Знаєш, чому ворони чорні? Я знаю. Не скажу.",
            "Обійняв би тебе. Крила не слухаються.",
            "Я не п'яний. Я замислений. Глибоко.",
            "Ще ковточок — і розкажу тобі про Рагнарок. Усе.",
            "Ти двоїшся. Обидва мені подобаєтесь.",
            "Я сказав щось мудре? Запиши. Бо я не запам'ятаю.",
            "@хмд_тверезий",
            "Так. Цього не було.",
            "Хто казав про братство? Не я.",
            "Голова гуде, як ковадло. Більше мені не наливай.",
            "Забудь усе, що я казав останню хвилину.",
            "Мудрість повертається. Сором теж.",
            "Протверезів. Шкода, світ знову рівний і нудний.",
        };

        /// <summary>
        /// Munin's set, with the same three keys as Hugin's.
        /// </summary>
        internal static readonly string[] Munin =
        {
            "# --- медовуха: ворон відпив (rev 94)",
            "[mead_sip] {ммд_ковток}",
            "[mead_drunk] {ммд_пяний}",
            "[mead_sober] {ммд_тверезий}",
            "@ммд_ковток",
            "О, медовуха! Дай сюди, жмот.",
            "Шо ти сам{|а} хлещеш? Ділись, бля.",
            "Хлєбнув. Ох, хороша, зараза.",
            "Буль-буль. Ше є?",
            "За Одіна! І за мене. Більше за мене.",
            "Ну шо, вмазали.",
            "@ммд_пяний",
            "Ти... ти мене уважаєш? Не, скажи, уважаєш?",
            "Я ше трезвий. Шо, не віриш? Дивись, як лечу. Бля.",
            "Земля кривиться, сука. Хто її так поставив?",
            "Йди сюди, обніму. Ну шо ти шарахаєшся.",
            "Хугін — ботан. Але свій ботан. Наливай йому теж.",
            "Ох і понеслась душа в рай.",
            "Шас би троля завалити. Голими кігтями. Де троль?",
            "Я тебе люблю, мудило. По-братськи.",
            "Шо дивишся? Я рівно сиджу. Це плече криве.",
            "Давай ше по одній. Ну одну, бля.",
            "Спати не буду. Хто спить — той лох.",
            "Пісню хочеш? Ой у лузі... червона... хєр його знає далі.",
            "Короче, ти мені як {брат|сестра}. Наливай.",
            "Я вже у Вальгаллі чи шо? Все кругом крутиться.",
            "Хто сказав, шо ворони не п'ють? Дайте його сюди.",
            "@ммд_тверезий",
            "Бля, голова. Шо це було?",
            "Я нічо не казав. Ясно?",
            "Похмелитись би. Ше медовухи нема?",
            "Відпустило. А шкода, нормально сиділи.",
            "Кому я там у любові клявся? Забудь.",
            "Ох, сушняк. Води дай. Чи меду.",
        };
    }
}
