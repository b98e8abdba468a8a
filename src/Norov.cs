/*
 * Gives each bird item a permanent temperament made of a character, a knack and a quirk, stored as
 * string ids in the item's m_customData. It rolls whichever parts are missing with weighted random
 * picks, and turns them into behaviour multipliers and stat bonuses. Character multipliers are
 * pulled toward 1 by how much trust has revealed (Shows with Mul), while knack bonuses stay fixed.
 * Lookups return null or neutral values until Ensure has rolled the item. Publish packs both
 * shoulder birds' character indexes into one int on the player's ZDO, and IndexOnPlayer and
 * OnPlayer read them back from there.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex;

/// <summary>
/// Норов — постійна вдача птаха: характер, хист і примха. Хист лише дає
/// сталі бонуси; характер проявляється в поведінці (політ, відльоти, на плечі);
/// примха додає звичку. Довіра лише відкриває характер повніше — не змінює його.
/// </summary>
internal static class Norov
{
    // ключі в m_customData птаха
    internal const string CharKey = "RavenWatch_char";    // id характеру
    internal const string KnackKey = "RavenWatch_knack";  // id хисту
    internal const string QuirksKey = "RavenWatch_quirks";// id примхи

    // Характери обох птахів на плечі — в ZDO гравця: по 4 біти на птаха
    // (молодші — Хугін, старші — Мунін; 0 — немає).
    internal const string NetKey = "RavenWatch_Norov";

    // --- читання ---
    internal static string Read(ItemDrop.ItemData item, string key)
    {
        // Returns null when the item, its dictionary or the key is absent, and every lookup below
        // treats that null as not yet rolled.
        return item == null || item.m_customData == null || !item.m_customData.TryGetValue(key, out var v) ? null : v;
    }

    /// <summary>
    /// Linear search that returns -1 for a null or unknown id. The position in Characters is what
    /// Publish encodes, so reordering the array changes the meaning of codes already written to a
    /// ZDO.
    /// </summary>
    internal static int CharIndex(string id)
    {
        for (int i = 0; i < Characters.Length; i++) if (Characters[i].Id == id) return i;
        return -1;
    }
    internal static Character CharById(string id)
    {
        // A stored id that no longer matches any entry gives null here, so Rolled reports false
        // and Ensure rolls a new character over it.
        int i = CharIndex(id);
        return i < 0 ? null : Characters[i];
    }

    internal static Knack KnackById(string id)
    {
        // Same rule as for characters: an unknown or null knack id gives null, which Ensure treats
        // as missing.
        foreach (var k in Knacks) if (k.Id == id) return k;
        return null;
    }
    internal static Quirk QuirkById(string id)
    {
        // An unknown or null quirk id gives null, which Ensure treats as missing.
        foreach (var q in QuirkList) if (q.Id == id) return q;
        return null;
    }

    internal static Quirk QuirkOf(ItemDrop.ItemData item) => QuirkById(Read(item, QuirksKey));
    /// <summary>
    /// Compares the raw stored id, so it does not require the id to exist in QuirkList.
    /// </summary>
    internal static bool HasQuirk(ItemDrop.ItemData item, string id) => item != null && Read(item, QuirksKey) == id;
    internal static Character CharOf(ItemDrop.ItemData item) => CharById(Read(item, CharKey));
    internal static Knack KnackOf(ItemDrop.ItemData item) => KnackById(Read(item, KnackKey));

    // Норов виткано: характер, хист і примха вже є
    internal static bool Rolled(ItemDrop.ItemData item)
        => CharOf(item) != null && KnackOf(item) != null && QuirkOf(item) != null;

    // Код норову для звітів; чого ще немає — «-»
    internal static string Code(ItemDrop.ItemData item)
        => (Read(item, CharKey) ?? "-") + "/" + (Read(item, KnackKey) ?? "-") + "/" + (Read(item, QuirksKey) ?? "-")
           + "/" + Quirks.Code(item);

    // Характер проявляється не весь одразу: на 1-му рівні довіри — частка TrustShows,
    // на 7-му — повністю. Сам характер довіра не змінює
    internal static float TrustShows = 0.35f;

    /// <summary>
    /// Level 0 or below shows nothing. Level 1 gives TrustShows (0.35), level 4 gives Lerp(0.35, 1,
    /// 0.5) = 0.675, and level 7 or higher clamps to 1. With a full multiplier of 1.5 at level 1,
    /// Mul yields 1 + 0.5 × 0.35 = 1.175.
    /// </summary>
    internal static float Shows(int level) => level <= 0 ? 0f
        : Mathf.Lerp(TrustShows, 1f, Mathf.Clamp01((level - 1) / 6f));
    /// <summary>
    /// A null item shows 0, so every Mul built on it collapses to a neutral 1.
    /// </summary>
    internal static float Shows(ItemDrop.ItemData item) => item == null ? 0f : Shows(Trust.Level(item));

    // Множник характеру, наближений до 1.0 на ту частку, що ще не розкрилась
    internal static float Mul(float full, float shows) => 1f + (full - 1f) * shows;

    // --- роллимо те, чого ще бракує; чужого птаха не чіпаємо.
    // Вага характеру залежить від того, Хугін це чи Мунін
    internal static void Ensure(Player p, ItemDrop.ItemData item, bool munin)
    {
        // Returns without writing when all three parts already resolve, or when Trust.Stranger
        // says the bird is someone else's.
        if (item == null || Rolled(item) || Trust.Stranger(item, p)) return;
        if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();

        // The character is resolved first because the knack and quirk weights below depend on it.
        // An existing character is reused, not rerolled.
        var ch = CharOf(item);
        if (ch == null)
        {
            // Cumulative weighted roll: Munin uses WeightM and Hugin uses WeightH. For Hugin the
            // total is 1.3+1.3+0.7+1.3+1.0+0.6+1.0 = 7.2, so "homebody" is picked with chance
            // 1.3/7.2.
            float total = 0f;
            foreach (var c in Characters) total += munin ? c.WeightM : c.WeightH;
            var r = UnityEngine.Random.value * total;
            // Fallback to the last entry in case float rounding leaves r slightly above zero after
            // every weight is subtracted.
            ch = Characters[Characters.Length - 1];
            foreach (var c in Characters)
            {
                r -= munin ? c.WeightM : c.WeightH;
                // Takes the first character whose running weight covers r. A roll of exactly 0
                // therefore picks the first entry.
                if (r <= 0f) { ch = c; break; }
            }
            item.m_customData[CharKey] = ch.Id;
        }
        // ch is non-null here, either read from the item or rolled just above.
        if (KnackOf(item) == null)
        {
            float total = 0f;
            // Eight knacks, two of them favoured at weight 2, give a total of 10. That is a 20%
            // chance for each favoured knack and 10% for each of the others.
            foreach (var k in Knacks) total += KnackWeight(ch, k);
            var r = total * UnityEngine.Random.value;
            var pick = Knacks[Knacks.Length - 1];
            foreach (var k in Knacks)
            {
                r -= KnackWeight(ch, k);
                if (r <= 0f) { pick = k; break; }
            }
            item.m_customData[KnackKey] = pick.Id;
        }
        // The quirk roll uses the same scheme, except that zero-weight entries are skipped
        // entirely.
        if (QuirkOf(item) == null)
        {
            float total = 0f;
            // When Perks.NoiseBurden reports true for the item, QuirkWeight zeroes "loud". With
            // twelve quirks and two favoured, the total drops from 14 to 13, or to 12 for a
            // character that favours "loud".
            bool noisy = Perks.NoiseBurden(item);
            foreach (var q in QuirkList) total += QuirkWeight(ch, q, noisy);
            var r = UnityEngine.Random.value * total;
            var pick = QuirkList[0];
            foreach (var q in QuirkList)
            {
                float wq = QuirkWeight(ch, q, noisy);
                // Skipping zero weights means pick only ever holds a quirk that can actually be
                // rolled. If r never reaches zero, the last positive-weight quirk is kept.
                if (wq <= 0f) continue;
                pick = q;
                r -= wq;
                if (r <= 0f) break;
            }
            item.m_customData[QuirksKey] = pick.Id;
            // Quirks.Rolled runs only when a quirk was newly rolled, and it receives the
            // Hugin/Munin flag.
            Quirks.Rolled(item, munin);
        }
        // Runs after any roll that reached this point, even when only one of the three parts was
        // missing.
        Backup.Save(p, item);
    }

    // Характер тягне до своїх хистів: свій хист удвічі частіше.
    static float KnackWeight(Character c, Knack k)
        => Array.IndexOf(c.Knacks, k.Id) >= 0 ? 2f : 1f;

    /// <summary>
    /// Zero for "loud" under a noise burden. Otherwise 2 for quirks the character favours and 1 for
    /// the rest.
    /// </summary>
    static float QuirkWeight(Character c, Quirk q, bool noisy)
    {
        // «loud» не випадає, якщо вже є шумний тягар
        if (noisy && q.Id == "loud") return 0f;
        return Array.IndexOf(c.Quirks, q.Id) >= 0 ? 2f : 1f;
    }

    // Повний переріл: стираємо характер, хист і примху й роллимо заново
    internal static void Reroll(Player p, ItemDrop.ItemData item, bool munin)
    {
        // Without a dictionary nothing is removed or rolled. With one, all three ids are cleared
        // so that Ensure rolls the character, knack and quirk afresh, in that order.
        if (item == null || item.m_customData == null) return;
        item.m_customData.Remove(CharKey);
        item.m_customData.Remove(KnackKey);
        item.m_customData.Remove(QuirksKey);
        Ensure(p, item, munin);
    }

    // --- публікація на плече (ZDO): пишемо лише тоді, коли код змінився
    internal static void Publish(Player p, ItemDrop.ItemData hugin, ItemDrop.ItemData munin)
    {
        var zdo = NetFlag.Zdo(p, true);
        // Nothing is published when no ZDO comes back.
        if (zdo == null) return;
        // Each character index is shifted up by one so that 0 means no bird, then clamped into 4
        // bits. For example, Hugin as "fidget" (index 2) becomes 3 and Munin as "bold" (index 5)
        // becomes 6, giving a code of 3 | (6 << 4) = 99.
        int code = Mathf.Clamp(CharIndex(Read(hugin, CharKey)) + 1, 0, 15)
                 | (Mathf.Clamp(CharIndex(Read(munin, CharKey)) + 1, 0, 15) << 4);
        // Writes only on change, so repeated calls with the same birds leave the ZDO untouched.
        if (zdo.GetInt(NetKey, 0) != code) zdo.Set(NetKey, code);
    }
    internal static Character OnPlayer(Player p, bool munin)
    {
        // Resolves the character from the player's published code rather than from an item, so it
        // needs only the player.
        int i = IndexOnPlayer(p, munin);
        return i < 0 ? null : Characters[i];
    }
    internal static int IndexOnPlayer(Player p, bool munin)
    {
        var zdo = p != null ? NetFlag.Zdo(p, false) : null;
        if (zdo == null) return -1;
        // Reverses Publish. From code 99, Munin gives ((99 >> 4) & 15) − 1 = 5 ("bold") and Hugin
        // gives (99 & 15) − 1 = 2 ("fidget").
        int i = ((zdo.GetInt(NetKey, 0) >> (munin ? 4 : 0)) & 15) - 1;
        // A zero nibble or an index past the table returns -1, so callers get no character rather
        // than an out-of-range one.
        return i < 0 || i >= Characters.Length ? -1 : i;
    }

    // --- характер: множники поведінки з урахуванням розкриття
    internal static float NervesMul(Player p, bool munin, int level)
    {
        // Reads the character from the ZDO, with the trust level supplied by the caller. With no
        // published character it returns a neutral 1.
        var ch = OnPlayer(p, munin);
        return ch == null ? 1f : Mul(ch.Nerves, Shows(level));
    }

    /// <summary>
    /// Scales the FlightCharacter's existing values in place by multiplication, so a second call on
    /// the same instance compounds the effect. Turn drives three fields and Ease drives two.
    /// </summary>
    internal static void Shape(FlightCharacter f, Character c, int level)
    {
        if (f == null || c == null) return;
        // At level 1 a "fidget" Turn of 1.08 becomes 1 + 0.08 × 0.35 = 1.028.
        float show = Shows(level);
        float turn = Mul(c.Turn, show);
        float curve = Mul(c.Curve, show);
        float ease = Mul(c.Ease, show);
        f.TurnCap *= turn;
        f.SharpCap *= turn;
        f.TurnAccel *= turn;
        f.CurveMin *= curve;
        f.CurveMax *= curve;
        f.SwitchMul *= Mul(c.Switch, show);
        f.BankEase *= ease;
        f.PitchEase *= ease;
        f.Wobble *= Mul(c.Wobble, show);
    }

    /// <summary>
    /// Each of these lookups reads the character from the item and scales it by that item's own
    /// trust. Without a character the result is a neutral 1.
    /// </summary>
    internal static float OutChance(ItemDrop.ItemData item)
    {
        var ch = CharOf(item);
        return ch == null ? 1f : Mul(ch.OutChance, Shows(item));
    }
    internal static float OutLength(ItemDrop.ItemData item)
    {
        var ch = CharOf(item);
        return ch == null ? 1f : Mul(ch.OutLength, Shows(item));
    }
    internal static float FollowW(ItemDrop.ItemData item)
    {
        var ch = CharOf(item);
        return ch == null ? 1f : Mul(ch.Follow, Shows(item));
    }
    internal static float CircleW(ItemDrop.ItemData item)
    {
        var ch = CharOf(item);
        return ch == null ? 1f : Mul(ch.Circle, Shows(item));
    }
    internal static float ScoutW(ItemDrop.ItemData item)
    {
        var ch = CharOf(item);
        return ch == null ? 1f : Mul(ch.Scout, Shows(item));
    }
    // How readily he visits the world, fishes, takes a stroke, steals from the bag and shares.
    internal static float VisitW(ItemDrop.ItemData item) => W(item, c => c.Visit);
    internal static float FishW(ItemDrop.ItemData item) => W(item, c => c.Fish);
    internal static float PetW(ItemDrop.ItemData item) => W(item, c => c.Pet);
    internal static float StealW(ItemDrop.ItemData item) => W(item, c => c.Steal);
    internal static float ShareW(ItemDrop.ItemData item) => W(item, c => c.Share);
    /// <summary>
    /// Shared form of the lookups above, taking the character field through a selector.
    /// </summary>
    static float W(ItemDrop.ItemData item, Func<Character, float> f) { var ch = CharOf(item); return ch == null ? 1f : Mul(f(ch), Shows(item)); }

    /// <summary>
    /// Raw stored id, which can be null or not match any character.
    /// </summary>
    internal static string CharIdOf(ItemDrop.ItemData item) => Read(item, CharKey);

    // The character, rolled first when the bird has none yet.
    internal static Character EnsureChar(ItemDrop.ItemData item, bool munin) { Ensure(Player.m_localPlayer, item, munin); return CharOf(item); }

    // --- хист: сталі бонуси, довіра їх не змінює
    static float K(ItemDrop.ItemData item, Func<Knack, float> f)
    {
        // A missing knack gives 0, so every derived multiplier below becomes 1 and the crit cap
        // stays at 90.
        var kn = KnackOf(item);
        return kn == null ? 0f : f(kn);
    }

    /// <summary>
    /// Returned as percentage points, not converted to a multiplier.
    /// </summary>
    internal static float DamagePct(ItemDrop.ItemData item) => K(item, k => k.Damage);
    /// <summary>
    /// "far" (Range 10) gives 1.1.
    /// </summary>
    internal static float RangeMul(ItemDrop.ItemData item) => 1f + K(item, k => k.Range) / 100f;
    /// <summary>
    /// "quick" (Cooldown 15) gives 0.85. "thrifty" (Cost 10) gives a CostMul of 0.9.
    /// </summary>
    internal static float CooldownMul(ItemDrop.ItemData item) => 1f - K(item, k => k.Cooldown) / 100f;
    internal static float CostMul(ItemDrop.ItemData item) => 1f - K(item, k => k.Cost) / 100f;
    /// <summary>
    /// "keen" adds 5 points, which also lifts CritCap to 95.
    /// </summary>
    internal static float CritPts(ItemDrop.ItemData item) => K(item, k => k.Crit);
    // межа криту: 90% плюс бонус хисту
    internal static float CritCap(ItemDrop.ItemData item) => 90f + K(item, k => k.Crit);
    /// <summary>
    /// "eye" (Scout 15) gives 1.15.
    /// </summary>
    internal static float ScoutMul(ItemDrop.ItemData item) => 1f + K(item, k => k.Scout) / 100f;

    /// <summary>
    /// "frugal" (Satiety 20) gives 0.8, so satiety decays at 80% of the normal rate.
    /// </summary>
    internal static float SatietyMul(ItemDrop.ItemData item) => 1f - K(item, k => k.Satiety) / 100f;
    /// <summary>
    /// "light" (Rest 50) gives 1.5.
    /// </summary>
    internal static float RestMul(ItemDrop.ItemData item) => 1f + K(item, k => k.Rest) / 100f;

    // --- іконки
    internal static Sprite Icon(string id) => null;

    // --- підказка характеру: пояснення й частка розкриття
    internal static string CharTip(ItemDrop.ItemData item)
    {
        // With no character only the unknown text is shown.
        var ch = CharOf(item);
        if (ch == null) return Lang.T("<b>Характер</b>\n\nЩе не відомий.");
        // Level 1 shows 35%. The full-reveal message appears only once Shows reaches 1, which is
        // level 7 and above.
        int pct = Mathf.RoundToInt(Shows(item) * 100f);
        return Lang.F("<b>Характер: {0}</b>\n\n{1}\n\n<color=#8C93A1>{2}</color>", ch.Name, ch.Text,
            pct >= 100 ? Lang.T("Розкрито повністю.")
                       : Lang.F("Розкрито на {0}%: з довірою характер проявляється сильніше (повністю — на 7-му рівні).", pct));
    }

    // Підказка хисту: довіра його не змінює, тому без %
    internal static string KnackTip(ItemDrop.ItemData item, bool munin)
    {
        // Name(munin) chooses the Munin-specific name where one is set.
        var kn = KnackOf(item);
        return kn != null
            ? Lang.F("<b>Хист: {0}</b>\n\n{1}\n\n<color=#8C93A1>Хист сталий: довіра його не змінює.</color>", kn.Name(munin), kn.Text)
            : Lang.T("<b>Хист</b>\n\nЩе не відомий.");
    }
    // Підказка примхи (назва + пояснення), без %
    internal static string QuirkTip(ItemDrop.ItemData item, bool munin)
    {
        // Quirks.Note is appended to the quirk text, and receives the Hugin/Munin flag.
        var q = QuirkOf(item);
        return q != null
            ? Lang.F("<b>Примха: {0}</b>\n\n{1}{2}\n\n<color=#8C93A1>Примха — його звичка, з ним назавжди.</color>", q.Name, q.Text, Quirks.Note(item, munin))
            : Lang.T("<b>Примха</b>\n\nЩе не відома.");
    }

    // === Характери: манера польоту й поведінки. Text — опис для підказки
    internal static readonly Character[] Characters = {
        new Character { Id = "homebody", Name = Lang.K("Домосід"), WeightH = 1.3f, WeightM = 0.7f,
            Text = Lang.K("Тримається плеча: сам відлітає рідше і ненадовго, здебільшого летить слідом за тобою. На плечі спокійний, у повітрі плавний."),
            OutChance = 0.6f, OutLength = 0.8f, Follow = 2.0f, Circle = 0.6f, Scout = 0.5f, Nerves = 0.85f,
            Turn = 0.95f, Curve = 1.05f, Switch = 1.08f, Ease = 0.95f,
            SitPace = 0.9f, SitReact = 0.9f, SitAmp = 0.95f,
            Knacks = new[] { "frugal", "thrifty" }, Quirks = new[] { "sleepy", "chilly" }, Visit = 0.6f, Pet = 1.3f },
        new Character { Id = "wanderer", Name = Lang.K("Мандрівник"), WeightH = 1.3f, WeightM = 0.8f,
            Text = Lang.K("Любить небо: сам відлітає частіше й літає довше, охочіше кружляє й розвідує. Широкі дуги, довгі ковзання."),
            OutChance = 1.5f, OutLength = 1.3f, Follow = 0.6f, Circle = 1.3f, Scout = 1.6f,
            SitAmp = 1.05f, Curve = 1.08f, Switch = 1.05f,
            Knacks = new[] { "far", "eye" }, Quirks = new[] { "magpie", "wet" }, Visit = 1.6f, Fish = 1.2f },
        new Character { Id = "fidget", Name = Lang.K("Непосида"), WeightH = 0.7f, WeightM = 1.3f,
            Text = Lang.K("Не всидить: сам зривається частіше, але ненадовго. На плечі весь час вовтузиться, у повітрі смикається й міняє манеру."),
            OutChance = 1.3f, OutLength = 0.7f, Nerves = 1.3f,
            SitPace = 1.4f, SitReact = 1.2f, SitAmp = 1.1f,
            Turn = 1.08f, Curve = 0.94f, Switch = 0.92f, Ease = 1.08f,
            Knacks = new[] { "quick", "light" }, Quirks = new[] { "loud", "willful" }, Steal = 1.3f, Pet = 0.8f },
        new Character { Id = "calm", Name = Lang.K("Спокійний"), WeightH = 1.3f, WeightM = 0.6f,
            Text = Lang.K("Нічим не збентежиш: сам відлітає трохи рідше, на плечі сидить тихо, у повітрі найрівніший."),
            OutChance = 0.8f, Nerves = 0.75f,
            SitPace = 0.7f, SitReact = 0.7f, SitAmp = 0.85f, Wobble = 0.5f,
            Turn = 0.94f, Curve = 1.04f, Switch = 1.08f, Ease = 0.92f,
            Knacks = new[] { "keen", "thrifty" }, Quirks = new[] { "picky", "grumbler" }, Fish = 1.3f, Steal = 0.8f },
        new Character { Id = "watchful", Name = Lang.K("Сторожкий"), WeightH = 1.0f, WeightM = 1.0f,
            Text = Lang.K("Усе мусить бачити: у дорозі сам частіше летить розвідати шлях, на плечі пильно озирається."),
            Scout = 2.0f, Follow = 0.8f, Nerves = 1.1f, Ease = 1.04f,
            SitPace = 1.1f, SitReact = 1.15f,
            Knacks = new[] { "eye", "keen" }, Quirks = new[] { "timid", "chilly" }, Visit = 1.2f },
        new Character { Id = "bold", Name = Lang.K("Зухвалий"), WeightH = 0.6f, WeightM = 1.4f,
            Text = Lang.K("Задирака: сам відлітає трохи частіше й любить кружляти. У повітрі різкий, з крутими поворотами."),
            OutChance = 1.1f, Circle = 1.3f, Nerves = 1.15f,
            SitPace = 1.1f, SitReact = 1.2f, SitAmp = 1.2f,
            Turn = 1.08f, Curve = 0.92f, Switch = 0.95f, Ease = 1.06f,
            Knacks = new[] { "heavy", "quick" }, Quirks = new[] { "showoff", "grumbler" }, Steal = 1.2f, Share = 0.8f },
        new Character { Id = "devoted", Name = Lang.K("Відданий"), WeightH = 1.0f, WeightM = 1.0f,
            Text = Lang.K("Твоя тінь: сам відлітає трохи рідше і майже завжди летить слідом за тобою, а не кудись."),
            OutChance = 0.9f, Follow = 2.5f, Circle = 0.7f, Scout = 0.5f, Nerves = 0.9f,
            Knacks = new[] { "light", "frugal" }, Quirks = new[] { "jealous", "thief" }, Share = 1.5f, Pet = 1.4f }
    };

    // === Хисти
    internal static readonly Knack[] Knacks = {
        new Knack { Id = "heavy", NameH = Lang.K("Важкий дзьоб"), NameM = Lang.K("Важкі кігті"), Damage = 10f, Text = Lang.K("Шкода удару +10%.") },
        new Knack { Id = "far", NameH = Lang.K("Далекий виліт"), Range = 10f, Text = Lang.K("Дальність удару +10%.") },
        new Knack { Id = "quick", NameH = Lang.K("Швидке крило"), Cooldown = 15f, Text = Lang.K("Пауза між ударами −15%.") },
        new Knack { Id = "thrifty", NameH = Lang.K("Ощадний"), Cost = 10f, Text = Lang.K("Удар коштує на 10% менше сили.") },
        new Knack { Id = "keen", NameH = Lang.K("Влучний"), Crit = 5f, Text = Lang.K("Шанс криту +5%, і межа криту 95% замість 90%.") },
        new Knack { Id = "eye", NameH = Lang.K("Пильне око"), Scout = 15f, Text = Lang.K("Розвідка бачить на 15% далі: ворогів і руду в розвідці Хугіна, ворогів у наказі «Облетіти» і з прогулянки.") },
        new Knack { Id = "frugal", NameH = Lang.K("Невибагливий"), Satiety = 20f, Text = Lang.K("Ситість спадає на 20% повільніше.") },
        new Knack { Id = "light", NameH = Lang.K("Легке крило"), Rest = 50f, Text = Lang.K("Прогулянка, що добігла кінця, дає на 50% більше сили.") }
    };

    // === Примхи
    internal static readonly Quirk[] QuirkList = {
        new Quirk { Id = "thief", Name = Lang.K("Злодюжка"), Text = Lang.K("Краде з торби навіть ситий: раз на одну-дві ігрові доби поцупить або найкращу їжу, яка в тебе є, або 10 монет (пів на пів).") },
        new Quirk { Id = "picky", Name = Lang.K("Перебірливий"), Text = Lang.K("Частину своєї їжі не їсть зовсім: приблизно третину кожного класу (але щонайменше дві страви класу лишаються). Що саме — дізнаєшся, коли запропонуєш: він відмовиться, і їжа лишиться в тебе.") },
        new Quirk { Id = "grumbler", Name = Lang.K("Бурчун"), Text = Lang.K("Час від часу бурчить сам по собі — на дорогу, погоду, твоє плече.") },
        new Quirk { Id = "wet", Name = Lang.K("Мокрий"), Text = Lang.K("Після купання або дощу обтрушується на тебе — і ти теж мокрий.") },
        new Quirk { Id = "loud", Name = Lang.K("Галасливий"), Text = Lang.K("Коли ти скрадаєшся, часом каркає — і вороги поруч можуть почути.") },
        new Quirk { Id = "showoff", Name = Lang.K("Задавака"), Text = Lang.K("Після криту чи вбивства хизується, і наступного удару доведеться чекати на 8 с довше.") },
        new Quirk { Id = "jealous", Name = Lang.K("Ревнивий"), Text = Lang.K("Коли годуєш другого ворона, ображається на 5 хв: сидить понурий на плечі й нічого не дозволяє — ні дарів, ні наказів, ні годування, ні жердини, ні зняти з плеча.") },
        new Quirk { Id = "sleepy", Name = Lang.K("Сонько"), Text = Lang.K("Уночі спить: сам не гуляє і на розвідку не літає — ні дар, ні наказ.") },
        new Quirk { Id = "chilly", Name = Lang.K("Мерзляк"), Text = Lang.K("Мерзне в дощ, сніг і в холодних краях (Гори, Глибока Північ): понуро сидить на плечі, сам не гуляє й скаржиться.") },
        new Quirk { Id = "magpie", Name = Lang.K("Сорока"), Text = Lang.K("Іноді приносить із прогулянки мотлох — камінь, гілку, кістки — і кладе тобі в торбу.") },
        new Quirk { Id = "willful", Name = Lang.K("Свавільний"), Text = Lang.K("Часом (10%) не виконує наказ — а сила однаково витрачена. «Повернись» він слухає завжди.") },
        new Quirk { Id = "timid", Name = Lang.K("Боязкий"), Text = Lang.K("Боїться босів: поруч із босом сидить понурий і не летить на нього, поки бос не втратить чверть здоров'я. Зате перший його удар по такому босу — завжди крит.") }
    };

    /// <summary>
    /// Every multiplier defaults to 1, a neutral value, so table entries set only the fields where
    /// a character differs. Name and Text store the source text and translate it through Lang.T on
    /// each read.
    /// </summary>
    internal sealed class Character
    {
        public string Id;
        public string NameSrc;
        public string TextSrc;
        public string Name { get => Lang.T(NameSrc); set => NameSrc = value; }
        public string Text { get => Lang.T(TextSrc); set => TextSrc = value; }
        public string Tag => "char_" + Id;
        /// <summary>
        /// Relative roll weights: WeightH is used for Hugin and WeightM for Munin. They need not
        /// sum to anything in particular.
        /// </summary>
        public float WeightH = 1f;
        public float WeightM = 1f;
        public float OutChance = 1f;
        public float OutLength = 1f;
        public float Follow = 1f;
        public float Circle = 1f;
        public float Scout = 1f;
        public float Nerves = 1f;
        public float Turn = 1f;
        public float Curve = 1f;
        public float Switch = 1f;
        public float Ease = 1f;
        public float Wobble = 1f;
        public float SitPace = 1f;
        public float SitReact = 1f;
        public float SitAmp = 1f;
        public float Visit = 1f, Fish = 1f, Pet = 1f, Steal = 1f, Share = 1f;
        /// <summary>
        /// Ids listed here get weight 2 in the knack and quirk rolls. An id that matches no table
        /// entry simply never applies.
        /// </summary>
        public string[] Knacks = new string[0];
        public string[] Quirks = new string[0];
        public string[] Perks = new string[0];   // favoured perks, rolled twice as often
    }

    /// <summary>
    /// Bonus fields are percentages that default to 0. Each table entry sets one of them.
    /// </summary>
    internal sealed class Knack
    {
        public string Id;
        public string NameHSrc;
        public string NameMSrc;
        public string TextSrc;
        public float Damage;
        public float Range;
        public float Cooldown;
        public float Cost;
        public float Crit;
        public float Scout;
        public float Satiety;
        public float Rest;
        public string NameH { get => Lang.T(NameHSrc); set => NameHSrc = value; }
        public string NameM { get => Lang.T(NameMSrc); set => NameMSrc = value; }
        public string Text { get => Lang.T(TextSrc); set => TextSrc = value; }
        /// <summary>
        /// Munin gets NameM only when it is non-null; otherwise NameH is used. Only "heavy" sets a
        /// separate NameM.
        /// </summary>
        public string Name(bool munin) => munin && NameM != null ? NameM : NameH;
        public string Tag => "knack_" + Id;
    }

    /// <summary>
    /// Holds an id and translated name and text only. The quirk's effects are looked up by its id
    /// elsewhere.
    /// </summary>
    internal sealed class Quirk
    {
        public string Id;
        public string NameSrc;
        public string TextSrc;
        public string Name { get => Lang.T(NameSrc); set => NameSrc = value; }
        public string Text { get => Lang.T(TextSrc); set => TextSrc = value; }
        public string Tag => "quirk_" + Id;
    }
}
