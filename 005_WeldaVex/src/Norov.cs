/*
 * Gives each raven item a character, a knack and a quirk, stored as strings in the item's custom
 * data, and turns them into numbers the rest of the mod reads. Ensure fills in whatever part is
 * missing by weighted random draws that favour the entries a character lists. Behaviour and flight
 * multipliers are scaled by trust through Shows and Mul. Knack bonuses are flat and do not depend
 * on trust. Publish packs both birds' character indices into one int on the player's network
 * object, so OnPlayer and NervesMul can read a character without holding the item.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    internal static class Norov
    {
        /// <summary>
        /// Keys in the item's custom data; each holds the Id of a Character, Knack or Quirk, not an
        /// index.
        /// </summary>
        internal const string CharKey = "RavenWatch_char";
        internal const string KnackKey = "RavenWatch_knack";
        internal const string QuirksKey = "RavenWatch_quirks";
        internal const string NetKey = "RavenWatch_Norov";     // ZDO-int норовів: два індекси по
                                                               // 4 біти (молодші — Хугін, старші — Мунін);
                                                               // індекс +1, щоб «нема» було нулем
        internal static readonly Character[] Characters = {
            new Character {
                // Array position matters: Publish sends index+1 in four bits, so at most 15
                // characters fit, and reordering or inserting entries changes what an already
                // published value decodes to.
                Id = "homebody", Name = "Домосід",
                WeightH = 1.3f, WeightM = 0.7f,
                Text = "Тримається плеча: сам відлітає рідше і ненадовго, здебільшого летить слідом " +
                       "за тобою. На плечі спокійний, у повітрі плавний.",
                OutChance = 0.6f, OutLength = 0.8f, Follow = 2.0f, Circle = 0.6f, Scout = 0.5f,
                Nerves = 0.85f, SitPace = 0.9f, SitReact = 0.9f, SitAmp = 0.95f,
                Turn = 0.95f, Curve = 1.05f, Switch = 1.08f, Ease = 0.95f,
                Knacks = new[] { "frugal", "thrifty" }, Quirks = new[] { "sleepy", "chilly" } },
            new Character {
                Id = "wanderer", Name = "Мандрівник",
                WeightH = 1.3f, WeightM = 0.8f,
                Text = "Любить небо: сам відлітає частіше й літає довше, охочіше кружляє й розвідує. " +
                       "Широкі дуги, довгі ковзання.",
                OutChance = 1.5f, OutLength = 1.3f, Follow = 0.6f, Circle = 1.3f, Scout = 1.6f,
                SitAmp = 1.05f, Curve = 1.08f, Switch = 1.05f,
                Knacks = new[] { "far", "eye" }, Quirks = new[] { "magpie", "wet" } },
            new Character {
                Id = "fidget", Name = "Непосида",
                WeightH = 0.7f, WeightM = 1.3f,
                Text = "Не всидить: сам зривається частіше, але ненадовго. На плечі весь час вовтузиться, " +
                       "у повітрі смикається й міняє манеру.",
                OutChance = 1.3f, OutLength = 0.7f, Nerves = 1.30f,
                SitPace = 1.4f, SitReact = 1.2f, SitAmp = 1.1f,
                Turn = 1.08f, Curve = 0.94f, Switch = 0.92f, Ease = 1.08f,
                Knacks = new[] { "quick", "light" }, Quirks = new[] { "loud", "willful" } },
            new Character {
                Id = "calm", Name = "Спокійний",
                WeightH = 1.3f, WeightM = 0.6f,
                Text = "Нічим не збентежиш: сам відлітає трохи рідше, на плечі сидить тихо, у повітрі найрівніший.",
                OutChance = 0.8f, Nerves = 0.75f,
                SitPace = 0.7f, SitReact = 0.7f, SitAmp = 0.85f,
                Turn = 0.94f, Curve = 1.04f, Switch = 1.08f, Ease = 0.92f, Wobble = 0.5f,
                Knacks = new[] { "keen", "thrifty" }, Quirks = new[] { "picky", "grumbler" } },
            new Character {
                Id = "watchful", Name = "Сторожкий",
                WeightH = 1.0f, WeightM = 1.0f,
                Text = "Усе мусить бачити: у дорозі сам частіше летить розвідати шлях, на плечі пильно озирається.",
                Follow = 0.8f, Scout = 2.0f, Nerves = 1.1f,
                Ease = 1.04f, SitPace = 1.1f, SitReact = 1.15f,
                Knacks = new[] { "eye", "keen" }, Quirks = new[] { "timid", "chilly" } },
            new Character {
                Id = "bold", Name = "Зухвалий",
                WeightH = 0.6f, WeightM = 1.4f,
                Text = "Задирака: сам відлітає трохи частіше й любить кружляти. У повітрі різкий, з крутими поворотами.",
                OutChance = 1.1f, Circle = 1.3f, Nerves = 1.15f,
                SitPace = 1.1f, SitReact = 1.2f, SitAmp = 1.2f,
                Turn = 1.08f, Curve = 0.92f, Switch = 0.95f, Ease = 1.06F,
                Knacks = new[] { "heavy", "quick" }, Quirks = new[] { "showoff", "grumbler" } },
            new Character {
                Id = "devoted", Name = "Відданий",
                WeightH = 1.0f, WeightM = 1.0f,
                Text = "Твоя тінь: сам відлітає трохи рідше і майже завжди летить слідом за тобою, а не кудись.",
                OutChance = 0.9f, Follow = 2.5f, Circle = 0.7f, Scout = 0.5f, Nerves = 0.9f,
                Knacks = new[] { "light", "frugal" }, Quirks = new[] { "jealous", "thief" } },
        };

        /// <summary>
        /// Each knack sets exactly one percentage field and leaves the others at 0, so only one
        /// helper in the knack region moves away from neutral for a given bird.
        /// </summary>
        internal static readonly Knack[] Knacks = {
            new Knack { Id = "heavy", NameH = "Важкий дзьоб", NameM = "Важкі кігті", Damage = 10f,
                Text = "Шкода удару +10%." },
            new Knack { Id = "far", NameH = "Далекий виліт", Range = 10f,
                Text = "Дальність удару +10%." },
            new Knack { Id = "quick", NameH = "Швидке крило", Cooldown = 15f,
                Text = "Пауза між ударами −15%." },
            new Knack { Id = "thrifty", NameH = "Ощадний", Cost = 10f,
                Text = "Удар коштує на 10% менше сили." },
            new Knack { Id = "keen", NameH = "Влучний", Crit = 5f,
                Text = "Шанс криту +5%, і межа криту 95% замість 90%." },
            new Knack { Id = "eye", NameH = "Пильне око", Scout = 15f,
                Text = "Розвідка бачить на 15% далі: ворогів і руду в розвідці Хугіна, ворогів у наказі " +
                       "«Облетіти» і з прогулянки." },
            new Knack { Id = "frugal", NameH = "Невибагливий", Satiety = 20f,
                Text = "Ситість спадає на 20% повільніше." },
            new Knack { Id = "light", NameH = "Легке крило", Rest = 50f,
                Text = "Прогулянка, що добігла кінця, дає на 50% більше сили." },
        };

        /// <summary>
        /// The first entry is the starting pick in Ensure's quirk draw; it is overwritten as soon
        /// as a positive-weight quirk is met.
        /// </summary>
        internal static readonly Quirk[] QuirkList = {
            new Quirk { Id = "thief", Name = "Злодюжка", Text = "Краде з торби навіть ситий: раз на одну-дві " +
                "ігрові доби поцупить або найкращу їжу, яка в тебе є, або 10 монет (пів на пів)." },
            new Quirk { Id = "picky", Name = "Перебірливий", Text = "Частину своєї їжі не їсть зовсім: " +
                "приблизно третину кожного класу (але щонайменше дві страви класу лишаються). Що саме — " +
                "дізнаєшся, коли запропонуєш: він відмовиться, і їжа лишиться в тебе." },
            new Quirk { Id = "grumbler", Name = "Бурчун", Text = "Час від часу бурчить сам по собі — на " +
                "дорогу, погоду, твоє плече." },
            new Quirk { Id = "wet", Name = "Мокрий", Text = "Після купання або дощу обтрушується на тебе — " +
                "і ти теж мокрий." },
            new Quirk { Id = "loud", Name = "Галасливий", Text = "Коли ти скрадаєшся, часом каркає — і " +
                "вороги поруч можуть почути." },
            new Quirk { Id = "showoff", Name = "Задавака", Text = "Після криту чи вбивства хизується, і наступного " +
                "удару доведеться чекати на 8 с довше." },
            new Quirk { Id = "jealous", Name = "Ревнивий", Text = "Коли годуєш другого ворона, ображається на " +
                "5 хв: сидить понурий на плечі й нічого не дозволяє — ні дарів, ні наказів, ні " +
                "годування, ні жердини, ні зняти з плеча." },
            // Сонько — уночі спить, ні гуляє, ні на розвідку.
            new Quirk { Id = "sleepy", Name = "Сонько", Text = "Уночі спить: сам не гуляє і на розвідку не " +
                "літає — ні дар, ні наказ." },
            new Quirk { Id = "chilly", Name = "Мерзляк", Text = "Мерзне в дощ, сніг і в холодних краях " +
                "(Гори, Глибока Північ): понуро сидить на плечі, сам не гуляє й скаржиться." },
            // Сорока — приносить мотлох із прогулянки.
            new Quirk { Id = "magpie", Name = "Сорока", Text = "Іноді приносить із прогулянки мотлох — камінь, " +
                "гілку, кістки — і кладе тобі в торбу." },
            // Свавільний — буває не слухає.
            new Quirk { Id = "willful", Name = "Свавільний", Text = "Часом (10%) не виконує наказ — а сила " +
                "однаково витрачена. «Повернись» він слухає завжди." },
            new Quirk { Id = "timid", Name = "Боязкий", Text = "Боїться босів: поруч із босом сидить понурий " +
                "і не летить на нього, поки бос не втратить чверть здоров'я. Зате перший його удар по такому " +
                "босу — завжди крит." },
        };

        #region Оголошення
        /// <summary>
        /// Every multiplier defaults to 1, so a field left out of a table entry is neutral, and Mul
        /// keeps it at 1 at any trust level.
        /// </summary>
        internal sealed class Character
        {
            public string Id, Name, Text;
            /// <summary>
            /// For example "calm" gives "char_calm".
            /// </summary>
            public string Tag => "char_" + Id;
            public float WeightH = 1f, WeightM = 1f;
            public float OutChance = 1f, OutLength = 1f, Follow = 1f, Circle = 1f, Scout = 1f;
            public float Nerves = 1f;
            public float Turn = 1f, Curve = 1f, Switch = 1f, Ease = 1f, Wobble = 1f;
            public float SitPace = 1f, SitReact = 1f, SitAmp = 1f;
            public string[] Knacks = Array.Empty<string>(), Quirks = Array.Empty<string>();
        }

        /// <summary>
        /// Percentages are whole numbers, e.g. 15 for 15%; the helpers below divide by 100.
        /// </summary>
        internal sealed class Knack
        {
            public string Id, NameH, NameM, Text;
            public float Damage = 0f, Range = 0f, Cooldown = 0f, Cost = 0f, Crit = 0f,
                         Scout = 0f, Satiety = 0f, Rest = 0f;
            /// <summary>
            /// Only one table entry sets NameM; every other knack shows NameH for both birds.
            /// </summary>
            public string Name(bool munin) => munin && NameM != null ? NameM : NameH;
            public string Tag => "knack_" + Id;
        }

        internal sealed class Quirk
        {
            public string Id, Name, Text;
            public string Tag => "quirk_" + Id;
        }
        #endregion

        #region Читання
        /// <summary>
        /// Returns null when the item, its dictionary or the key is absent, so every lookup below
        /// treats all three cases as "not rolled".
        /// </summary>
        internal static string Read(ItemDrop.ItemData item, string key) =>
            item != null && item.m_customData != null && item.m_customData.TryGetValue(key, out string v)
                ? v : null;

        /// <summary>
        /// Linear search by Id; an unknown or null id gives -1. Publish shifts -1 to 0, which means
        /// "none".
        /// </summary>
        internal static int CharIndex(string id)
        {
            for (int i = 0; i < Characters.Length; i++)
                if (Characters[i].Id == id) return i;
            return -1;
        }

        internal static Character CharById(string id)
        {
            int i = CharIndex(id);
            return i < 0 ? null : Characters[i];
        }

        /// <summary>
        /// Returns null for unknown ids, the same as for a missing key.
        /// </summary>
        internal static Knack KnackById(string id)
        {
            foreach (var k in Knacks)
                if (k.Id == id) return k;
            return null;
        }

        internal static Quirk QuirkById(string id)
        {
            foreach (var q in QuirkList)
                if (q.Id == id) return q;
            return null;
        }

        /// <summary>
        /// Both helpers resolve the stored string through QuirkList, so an id not in the table
        /// reads as no quirk.
        /// </summary>
        internal static Quirk QuirkOf(ItemDrop.ItemData item) => QuirkById(Read(item, QuirksKey));
        /// <summary>
        /// Compares the stored string directly, without a table lookup.
        /// </summary>
        internal static bool HasQuirk(ItemDrop.ItemData item, string id) =>
            item != null && Read(item, QuirksKey) == id;

        internal static Character CharOf(ItemDrop.ItemData item) => CharById(Read(item, CharKey));
        internal static Knack KnackOf(ItemDrop.ItemData item) => KnackById(Read(item, KnackKey));

        /// <summary>
        /// True only when all three stored ids resolve to table entries; a stale or unknown id
        /// counts as missing, so Ensure redraws just that part.
        /// </summary>
        internal static bool Rolled(ItemDrop.ItemData item) =>
            CharOf(item) != null && KnackOf(item) != null && QuirkOf(item) != null;

        /// <summary>
        /// Missing parts print as "-", e.g. "calm/keen/-/" followed by whatever Quirks.Code
        /// returns.
        /// </summary>
        internal static string Code(ItemDrop.ItemData item) =>
            (Read(item, CharKey) ?? "-") + "/" + (Read(item, KnackKey) ?? "-") + "/" +
            (Read(item, QuirksKey) ?? "-") + "/" + Quirks.Code(item);
        #endregion

        #region Довіра — наскільки видно
        // Характер ще треба дізнатися: на 1-му рівні довіри він проявляється на 35%,
        // на 7-му — повністю.
        internal static float TrustShows = 0.35f;

        // Скільки норов уже показує — 0..1: лінійно від TrustShows на 1-му рівні до повного
        // на 7-му; без довіри — нічого.
        internal static float Shows(int level) =>
            level <= 0 ? 0f : Mathf.Lerp(TrustShows, 1f, Mathf.Clamp01((level - 1) / 6f));
        /// <summary>
        /// A null item gives 0, so every behaviour multiplier that uses it falls back to 1.
        /// </summary>
        internal static float Shows(ItemDrop.ItemData item) =>
            item == null ? 0f : Shows(Trust.Level(item));

        // Множник, що з довірою йде від 1 до full.
        internal static float Mul(float full, float shows) => 1f + (full - 1f) * shows;
        #endregion

        #region Видавання
        // Видає характер, хист і примху ворону, що ще їх не має (чужому — ні).
        internal static void Ensure(Player p, ItemDrop.ItemData item, bool munin)
        {
            // The Rolled check makes repeat calls cheap and keeps existing traits; only the
            // missing parts are drawn below.
            if (item == null || Rolled(item) || Trust.Stranger(item, p)) return;
            // Created here so the writes below cannot fail on an item that never had custom data.
            if (item.m_customData == null)
                item.m_customData = new Dictionary<string, string>();

            // An existing character is kept and is also what biases the knack and quirk draws.
            Character c = CharOf(item);
            if (c == null)
            {
                // Roulette draw. Huginn's weights sum to 7.2; with Random.value 0.5, r = 3.6, and
                // after subtracting 1.3, 1.3, 0.7, 1.3 it first drops to ≤ 0 at the fourth entry,
                // "calm". Munin's weights sum to 6.8.
                float total = 0f;
                foreach (var x in Characters) total += munin ? x.WeightM : x.WeightH;
                float r = UnityEngine.Random.value * total;
                // Fallback if rounding leaves r slightly above zero after the last subtraction,
                // which can happen because Random.value may return exactly 1.
                c = Characters[Characters.Length - 1];
                foreach (var x in Characters)
                {
                    r -= munin ? x.WeightM : x.WeightH;
                    if (r <= 0f) { c = x; break; }
                }
                item.m_customData[CharKey] = c.Id;
            }

            // Every knack weighs 1, and the two the character lists weigh 2, so the total is 10. A
            // homebody gets frugal or thrifty 20% each and each other knack 10%.
            if (KnackOf(item) == null)
            {
                float total = 0f;
                foreach (var k in Knacks) total += KnackWeight(c, k);
                float r = UnityEngine.Random.value * total;
                Knack pick = Knacks[Knacks.Length - 1];
                foreach (var k in Knacks)
                {
                    r -= KnackWeight(c, k);
                    if (r <= 0f) { pick = k; break; }
                }
                item.m_customData[KnackKey] = pick.Id;
            }

            // Same roulette, but zero-weight quirks are skipped entirely so they can never be
            // picked, even as the fallback.
            if (QuirkOf(item) == null)
            {
                float total = 0f;
                // When Perks.NoiseBurden holds, "loud" gets weight 0. For a fidget, which lists
                // loud, the total drops from 14 to 12.
                bool noisy = Perks.NoiseBurden(item);
                foreach (var q in QuirkList) total += QuirkWeight(c, q, noisy);
                float r = UnityEngine.Random.value * total;
                Quirk pick = QuirkList[0];
                foreach (var q in QuirkList)
                {
                    float w = QuirkWeight(c, q, noisy);
                    if (w <= 0f) continue;
                    // pick follows the last positive-weight quirk seen, so if r never reaches zero
                    // the result is the last allowed quirk, not QuirkList[0].
                    pick = q;
                    r -= w;
                    if (r <= 0f) break;
                }
                item.m_customData[QuirksKey] = pick.Id;
                // Runs only when a quirk was newly assigned, never for a bird that already had
                // one.
                Quirks.Rolled(item, munin);
            }

            // Runs on every call that gets past the early return, even when only one part was
            // filled.
            Backup.Save(p, item);
        }

        /// <summary>
        /// Clears all three parts and draws them again through Ensure. With no custom data nothing
        /// is cleared or drawn. If Ensure's own early return applies, the item stays without
        /// traits.
        /// </summary>
        internal static void Reroll(Player p, ItemDrop.ItemData item, bool munin)
        {
            if (item == null || item.m_customData == null) return;
            item.m_customData.Remove(CharKey);
            item.m_customData.Remove(KnackKey);
            item.m_customData.Remove(QuirksKey);
            Ensure(p, item, munin);
        }

        /// <summary>
        /// Doubles the chance of knacks the character lists; all others weigh 1.
        /// </summary>
        private static float KnackWeight(Character c, Knack k) =>
            Array.IndexOf(c.Knacks, k.Id) >= 0 ? 2f : 1f;

        /// <summary>
        /// Zero removes "loud" from the draw; otherwise listed quirks weigh 2 and the rest weigh 1.
        /// </summary>
        private static float QuirkWeight(Character c, Quirk q, bool noisy) =>
            noisy && q.Id == "loud" ? 0f : (Array.IndexOf(c.Quirks, q.Id) >= 0 ? 2f : 1f);
        #endregion

        #region На гравці
        /// <summary>
        /// Packs both birds into one int. For example, Huginn calm (index 3 → 4) and Munin bold
        /// (index 5 → 6) give 4 | 6&lt;&lt;4 = 100. A bird with no character contributes 0.
        /// </summary>
        internal static void Publish(Player p, ItemDrop.ItemData hugin, ItemDrop.ItemData munin)
        {
            ZDO z = NetFlag.Zdo(p, true);
            if (z == null) return;
            // Shift binds tighter than OR in C#, so the Munin part lands in bits 4–7 without extra
            // parentheses.
            int v = Mathf.Clamp(CharIndex(Read(hugin, CharKey)) + 1, 0, 15) |
                    Mathf.Clamp(CharIndex(Read(munin, CharKey)) + 1, 0, 15) << 4;
            // Writes only when the value changed, so calling this every update does not rewrite
            // the network object.
            if (z.GetInt(NetKey, 0) != v) z.Set(NetKey, v);
        }

        /// <summary>
        /// Reads the published value rather than the item, so the result depends on Publish having
        /// run for that player.
        /// </summary>
        internal static Character OnPlayer(Player p, bool munin)
        {
            int i = IndexOnPlayer(p, munin);
            return i < 0 ? null : Characters[i];
        }

        /// <summary>
        /// The Unity bool test treats a destroyed Player as null. Decoding 100 gives Huginn 100
        /// &amp; 15 = 4 → index 3 and Munin 100 &gt;&gt; 4 = 6 → index 5. Zero or a value past the
        /// table gives -1.
        /// </summary>
        internal static int IndexOnPlayer(Player p, bool munin)
        {
            ZDO z = p ? NetFlag.Zdo(p, false) : null;
            if (z == null) return -1;
            int n = (z.GetInt(NetKey, 0) >> (munin ? 4 : 0)) & 0xF;
            return n < 1 || n > Characters.Length ? -1 : n - 1;
        }

        /// <summary>
        /// The character comes from the network value, while the trust level comes from the caller;
        /// with no character the result is neutral 1.
        /// </summary>
        internal static float NervesMul(Player p, bool munin, int level)
        {
            Character c = OnPlayer(p, munin);
            return c == null ? 1f : Mul(c.Nerves, Shows(level));
        }

        /// <summary>
        /// Multiplies the flight parameters in place, so each call compounds on the previous
        /// values. Turn scales three fields and ease scales two. At trust 1 a fidget's Turn 1.08
        /// becomes 1 + 0.08 × 0.35 = 1.028.
        /// </summary>
        internal static void Shape(FlightCharacter f, Character c, int level)
        {
            if (f == null || c == null) return;
            float s = Shows(level);
            float turn = Mul(c.Turn, s), curve = Mul(c.Curve, s), ease = Mul(c.Ease, s);
            f.TurnCap    *= turn;
            f.SharpCap   *= turn;
            f.TurnAccel  *= turn;
            f.CurveMin   *= curve;
            f.CurveMax   *= curve;
            f.SwitchMul  *= Mul(c.Switch, s);
            f.BankEase   *= ease;
            f.PitchEase  *= ease;
            f.Wobble     *= Mul(c.Wobble, s);
        }
        #endregion

        #region Ваги поведінки
        /// <summary>
        /// These five behaviour weights share one pattern: 1 without a character, otherwise the
        /// character's factor eased in by trust. A wanderer's OutChance 1.5 gives 1.175 at trust 1
        /// and 1.5 at trust 7.
        /// </summary>
        internal static float OutChance(ItemDrop.ItemData item)
        {
            Character c = CharOf(item);
            return c == null ? 1f : Mul(c.OutChance, Shows(item));
        }

        internal static float OutLength(ItemDrop.ItemData item)
        {
            Character c = CharOf(item);
            return c == null ? 1f : Mul(c.OutLength, Shows(item));
        }

        internal static float FollowW(ItemDrop.ItemData item)
        {
            Character c = CharOf(item);
            return c == null ? 1f : Mul(c.Follow, Shows(item));
        }

        internal static float CircleW(ItemDrop.ItemData item)
        {
            Character c = CharOf(item);
            return c == null ? 1f : Mul(c.Circle, Shows(item));
        }

        internal static float ScoutW(ItemDrop.ItemData item)
        {
            Character c = CharOf(item);
            return c == null ? 1f : Mul(c.Scout, Shows(item));
        }
        #endregion

        #region Хист
        /// <summary>
        /// Returns 0 with no knack, so each helper below becomes its neutral value: 1 for
        /// multipliers, 0 for points and 90 for the cap.
        /// </summary>
        private static float K(ItemDrop.ItemData item, Func<Knack, float> f)
        {
            Knack k = KnackOf(item);
            return k == null ? 0f : f(k);
        }

        /// <summary>
        /// Raw percentage points, not a multiplier, unlike Range or Cost.
        /// </summary>
        internal static float DamagePct(ItemDrop.ItemData item) => K(item, k => k.Damage);
        internal static float RangeMul(ItemDrop.ItemData item) => 1f + K(item, k => k.Range) / 100f;
        /// <summary>
        /// For "quick", 1 − 15/100 = 0.85, i.e. a 15% shorter pause.
        /// </summary>
        internal static float CooldownMul(ItemDrop.ItemData item) => 1f - K(item, k => k.Cooldown) / 100f;
        internal static float CostMul(ItemDrop.ItemData item) => 1f - K(item, k => k.Cost) / 100f;
        internal static float CritPts(ItemDrop.ItemData item) => K(item, k => k.Crit);
        /// <summary>
        /// 90 normally and 95 with "keen", the only knack that sets Crit.
        /// </summary>
        internal static float CritCap(ItemDrop.ItemData item) => 90f + K(item, k => k.Crit);
        internal static float ScoutMul(ItemDrop.ItemData item) => 1f + K(item, k => k.Scout) / 100f;
        // Ситість спадає повільніше, прогулянка, що добігла кінця, дає більше сили.
        internal static float SatietyMul(ItemDrop.ItemData item) => 1f - K(item, k => k.Satiety) / 100f;
        /// <summary>
        /// For "light", 1 + 50/100 = 1.5.
        /// </summary>
        internal static float RestMul(ItemDrop.ItemData item) => 1f + K(item, k => k.Rest) / 100f;
        #endregion

        #region Підказки
        /// <summary>
        /// Returns no sprite for any id.
        /// </summary>
        internal static Sprite Icon(string id) => null;

        /// <summary>
        /// The percentage is rounded Shows: 35 at trust 1 and 100 from trust 7. With no trust it
        /// shows 0%, while still naming the character.
        /// </summary>
        internal static string CharTip(ItemDrop.ItemData item)
        {
            Character c = CharOf(item);
            if (c == null) return "<b>Характер</b>\n\nЩе не відомий.";
            // The "fully revealed" branch below is taken once this rounds to 100.
            int pct = Mathf.RoundToInt(Shows(item) * 100f);
            return "<b>Характер: " + c.Name + "</b>\n\n" + c.Text + "\n\n<color=#8C93A1>" +
                   (pct >= 100
                       ? "Розкрито повністю."
                       : "Розкрито на " + pct + "%: з довірою характер проявляється сильніше (повністю — на 7-му рівні).") +
                   "</color>";
        }

        /// <summary>
        /// Picks the Munin name when asked and one exists; the footer states that trust does not
        /// change knacks, which matches the flat helpers above.
        /// </summary>
        internal static string KnackTip(ItemDrop.ItemData item, bool munin)
        {
            Knack k = KnackOf(item);
            return k == null
                ? "<b>Хист</b>\n\nЩе не відомий."
                : "<b>Хист: " + k.Name(munin) + "</b>\n\n" + k.Text + "\n\n<color=#8C93A1>Хист сталий: " +
                  "довіра його не змінює.</color>";
        }

        /// <summary>
        /// Quirks.Note is inserted between the description and the footer, so any extra line it
        /// returns appears inside the same tooltip.
        /// </summary>
        internal static string QuirkTip(ItemDrop.ItemData item, bool munin)
        {
            Quirk q = QuirkOf(item);
            if (q == null) return "<b>Примха</b>\n\nЩе не відома.";
            return "<b>Примха: " + q.Name + "</b>\n\n" + q.Text + Quirks.Note(item, munin) +
                   "\n\n<color=#8C93A1>Примха — його звичка, з ним назавжди.</color>";
        }
        #endregion
    }
}
