/*
 * Turns a set of placed runes into a serialisable bind and works out what that bind does. Bind
 * holds a tree index and its parts. It round-trips through a "~"-separated id via Id and Parse,
 * and Problem reports the first layout rule a bind breaks. BindPower.Of reads a Bind and maps each
 * part, by its wear or element, to an effect, a trigger or a modifier. From those it derives the
 * mode, element bonus, power multipliers, target count and recharge time. Sentence and the word
 * helpers render that result as player text, so they expect Of to have filled the fields first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Part order matters because BindPower.Of takes the first Baldr part as the button's active
    /// ability.
    /// </summary>
    internal sealed class Bind
    {
        internal const string Prefix = "x~";
        /// <summary>
        /// One list of place labels per tree; the lengths 3, 2 and 4 match Slots for trees 0, 1 and
        /// 2.
        /// </summary>
        internal static readonly string[][] PlaceNames = { Lang.Keys(new[]{"Серце","Середина","Оболонка"}), Lang.Keys(new[]{"Серце","Оболонка"}), Lang.Keys(new[]{"Серце","Середина","Оболонка","Кора"}) };
        /// <summary>
        /// Parse accepts only 0 to 2, and Slots, TrustNeed and ChargesOf treat any value other than
        /// 0 or 1 like tree 2.
        /// </summary>
        public int Tree;
        public readonly List<BindPart> Parts = new List<BindPart>();

        /// <summary>
        /// Maximum number of parts: tree 1 holds 2, tree 0 holds 3 and tree 2 holds 4.
        /// </summary>
        internal static int Slots(int tree) { return tree == 1 ? 2 : tree == 0 ? 3 : 4; }
        internal static int TrustNeed(int tree) { return tree == 1 ? 2 : tree == 0 ? 4 : 6; }
        /// <summary>
        /// Each tree gets as many charges as it has slots, so tree 2 gets 4.
        /// </summary>
        internal static int ChargesOf(int tree) { return Slots(tree); }

        /// <summary>
        /// Writes the prefix, then the tree number, then one "~kindId.wear" field per part in list
        /// order, which is the layout Parse reads back.
        /// </summary>
        internal string Id()
        {
            var sb = new StringBuilder(Prefix).Append(Tree);
            foreach (var p in Parts) sb.Append('~').Append(WearCatalog.KindIds[(int)p.Kind]).Append('.').Append(p.Wear);
            return sb.ToString();
        }

        /// <summary>
        /// Returns null on a missing prefix, a tree outside 0 to 2, no part fields, more parts than
        /// Slots allows, or a field whose kind id before the first dot is empty or unknown.
        /// Problem's rules are not applied, so a parsed bind can still have one part, duplicates or
        /// an empty wear.
        /// </summary>
        internal static Bind Parse(string id)
        {
            if (string.IsNullOrEmpty(id) || !id.StartsWith(Prefix, StringComparison.Ordinal)) return null;
            // "x~2~a.b~c.d" splits to x, 2, a.b and c.d, so index 1 is the tree and the parts
            // start at index 2.
            var f = id.Split('~');
            int tree;
            if (f.Length < 3 || !int.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out tree)
                || tree < 0 || tree > 2) return null;
            var b = new Bind { Tree = tree };
            // The part count is the field count minus the prefix and tree fields, so tree 1
            // rejects a third part.
            if (f.Length - 2 > Slots(tree)) return null;
            for (var i = 2; i < f.Length; i++)
            {
                // Only the first dot separates kind from wear; the wear keeps any later dots and
                // may be empty.
                var dot = f[i].IndexOf('.');
                WearKind k;
                if (dot <= 0 || !WearCatalog.Kind(f[i].Substring(0, dot), out k)) return null;
                b.Parts.Add(new BindPart { Kind = k, Wear = f[i].Substring(dot + 1) });
            }
            return b.Parts.Count > 0 ? b : null;
        }

        /// <summary>
        /// Runes with no definition are skipped without error, and the count is not limited to the
        /// tree's slots here; Problem reports that.
        /// </summary>
        internal static Bind From(RuneBook.Data d, List<string> runes, int tree)
        {
            var b = new Bind { Tree = tree };
            foreach (var r in runes)
            {
                var def = RuneBook.Def(r);
                if (def != null) b.Parts.Add(new BindPart { Kind = def.Kind, Wear = d.WearFor(r) });
            }
            return b;
        }

        internal int Count(WearKind k) { var n = 0; foreach (var p in Parts) if (p.Kind == k) n++; return n; }

        /// <summary>
        /// Checks run in a fixed order and the first failure's message is returned; null means the
        /// bind is valid.
        /// </summary>
        internal string Problem()
        {
            if (Parts.Count < 2) return Lang.T("Поклади на коріння щонайменше дві руни.");
            if (Parts.Count > Slots(Tree)) return Lang.F("На цьому дереві вміщається {0}.", Lang.N(Slots(Tree), "руна|руни|рун"));
            // A part is unusable when its wear is empty or the catalog has no such wear for its
            // kind.
            foreach (var p in Parts) if (p.Wear.Length == 0 || WearCatalog.Find(p.Kind, p.Wear) == null) return Lang.T("Одна з рун ще не знайшла свого ефекту.");
            // Kind and wear are compared together, so the same wear under two different kinds
            // passes.
            for (var i = 0; i < Parts.Count; i++) for (var j = i + 1; j < Parts.Count; j++)
                if (Parts[i].Kind == Parts[j].Kind && Parts[i].Wear == Parts[j].Wear) return Lang.T("Одна руна — лише на одне місце.");
            // A bind made only of Freya parts is rejected, because it needs at least one Baldr or
            // Heimdall part.
            if (Count(WearKind.Baldr) + Count(WearKind.Heimdall) == 0) return Lang.T("Фрея лише підсилює. Додай руну Бальдра (що станеться) або Геймдаля (коли).");
            return null;
        }
    }

    // Сила зв'язки з того, що лежить усередині.
    internal sealed class BindPower
    {
        public BindMode Mode;
        /// <summary>
        /// Indexed by element; ActionOf and ActiveOf use Fire's slot for parts with no element.
        /// </summary>
        internal static readonly string[] WhatByEl = { "flash", "frost", "chain", "heal", "vanish", "leech", "shield", "gust" };
        internal static readonly string[] WhenByEl = { "sprint", "dodge", "heavy", "lowhp", "sneak", "kill", "parry", "land" };
        /// <summary>
        /// Two elements map to "recharge" here, so parts of either element shorten recharge.
        /// </summary>
        internal static readonly string[] HowByEl = { "radius", "duration", "double", "allyheal", "recharge", "blood", "power", "recharge" };
        /// <summary>
        /// Per-wear overrides that take precedence over the element tables; they are the only
        /// source of the "poison" effect and the "night" modifier.
        /// </summary>
        private static readonly Dictionary<string, string> Own = new Dictionary<string, string> { { "b_spory", "poison" }, { "f_nich", "night" } };
        public int BonusSteps;
        public int Charges;
        public float Recharge;
        public float Double;
        public bool AllyHeal;
        public bool Night;
        public bool BloodCost;
        public int Stars;
        public string Active = "";
        public string ActiveFx = "";
        public readonly List<string> What = new List<string>();
        public readonly List<string> When = new List<string>();
        public readonly List<string> How = new List<string>();
        public Element BonusEl = Element.None;
        public float Pow = 1f;
        public float Radius = 1f;             // область ефектів і кількість цілей
        public float Dur = 1f;                // тривалість
        public float Instant = 1f;            // одразу видиме й миттєве
        public float Personal = 1f;           // те, що відчуваєш ти
        /// <summary>
        /// Of overwrites this from Radius, and 3 is the result with no radius modifier.
        /// </summary>
        public int Targets = 3;

        internal static readonly string[] ActiveByEl = { "sun", "crown", "hammer", "light", "shadow", "sacrifice", "runeshield", "sun" };
        private static readonly Dictionary<string, string> OwnActive = new Dictionary<string, string>
            { { "b_zharyny", "sun" }, { "b_inii", "crown" }, { "b_iskry", "hammer" }, { "b_svitliachky", "light" }, { "b_spory", "hel" }, { "b_dym", "shadow" }, { "b_tuman", "sacrifice" }, { "b_runy", "runeshield" } };
        /// <summary>
        /// "hel" is reachable only through the b_spory override.
        /// </summary>
        internal static string ActiveOf(BindPart p) { string o; return OwnActive.TryGetValue(p.Wear, out o) ? o : ActiveByEl[(int)(p.El == Element.None ? Element.Fire : p.El)]; }
        /// <summary>
        /// The part's kind chooses the table: Baldr gives an effect, Heimdall a trigger and any
        /// other kind a Freya modifier.
        /// </summary>
        internal static string ActionOf(BindPart p) { string o; return Own.TryGetValue(p.Wear, out o) ? o : (p.Kind == WearKind.Baldr ? WhatByEl : p.Kind == WearKind.Heimdall ? WhenByEl : HowByEl)[(int)(p.El == Element.None ? Element.Fire : p.El)]; }

        internal static BindPower Of(Bind b)
        {
            var p = new BindPower();
            var count = new int[8];
            foreach (var part in b.Parts)
            {
                var act = ActionOf(part);
                // Effects and modifiers keep duplicates so they stack, but a trigger listed twice
                // counts once.
                if (part.Kind == WearKind.Baldr) p.What.Add(act);
                else if (part.Kind == WearKind.Heimdall) { if (!p.When.Contains(act)) p.When.Add(act); }
                else p.How.Add(act);
                // Parts with no element do not count toward the element bonus.
                if (part.El != Element.None) count[(int)part.El]++;
            }
            // Both effects and triggers give Auto, and effects alone give Button. Anything else
            // is Motion, which for a valid bind means triggers only.
            p.Mode = p.What.Count > 0 && p.When.Count > 0 ? BindMode.Auto : p.What.Count > 0 ? BindMode.Button : BindMode.Motion;
            if (p.Mode == BindMode.Button)
            {
                // What was filled in part order, so removing index 0 drops exactly the first Baldr
                // part's effect, which becomes the active ability; What then holds only the extra
                // effects.
                foreach (var part in b.Parts) if (part.Kind == WearKind.Baldr)
                    { p.Active = ActiveOf(part); p.ActiveFx = part.Wear; p.What.RemoveAt(0); break; }
            }
            // An element needs at least two parts to qualify, and a later element replaces the
            // pick only with a strictly higher count, so ties keep the lower index.
            for (var i = 0; i < 8; i++) if (count[i] >= 2 && (p.BonusEl == Element.None || count[i] > count[(int)p.BonusEl])) p.BonusEl = (Element)i;
            // Steps are the count minus one, capped at 3: three parts of one element give 2 steps,
            // Pow 1.6 and recharge ×0.6.
            p.BonusSteps = p.BonusEl == Element.None ? 0 : Mathf.Min(3, count[(int)p.BonusEl] - 1);
            p.Charges = Bind.ChargesOf(b.Tree);
            // The base time depends on the mode and the effects left in What: Button with a single
            // Baldr part starts at 90 s, Auto with two effects at 55 s, and Motion at 20 s.
            var recharge = p.Mode == BindMode.Motion ? 20f : p.Mode == BindMode.Button ? 90f + 15f * p.What.Count : 40f + 15f * Mathf.Max(0, p.What.Count - 1);
            p.Pow = 1f + 0.3f * p.BonusSteps;                               // бонус стихії
            // Every power and recharge step multiplies, so two "power" parts give 1.3 × 1.3, and
            // the order of modifiers does not change the result.
            foreach (var f in p.How) switch (f)
            {
                case "radius": p.Radius *= 1.5f; p.Personal *= 1.25f; break;
                case "duration": p.Dur *= 1.5f; p.Instant *= 1.25f; break;
                case "double": p.Double = Mathf.Min(0.75f, p.Double + 0.25f); break;
                case "allyheal": p.AllyHeal = true; break;
                case "recharge": recharge *= 0.7f; break;
                case "night": p.Night = true; break;
                case "blood": p.BloodCost = true; p.Pow *= 2f; break;
                case "power": p.Pow *= 1.3f; break;
            }
            p.Stars = RuneStars.BindStars(b);
            // Star scaling comes after all modifiers and multiplies the full Pow.
            p.Pow *= 1f + RuneStars.BindPerStar * p.Stars;
            // Mathf.RoundToInt rounds halves to even, so one radius modifier (4.5) gives 4 targets
            // and two (6.75) give 7.
            p.Targets = Mathf.RoundToInt(3f * p.Radius);
            // Each trigger beyond the first cuts 15%. Trace: Auto with two effects, one trigger
            // and 2 bonus steps gives 55 × 1 × 0.6 = 33 s.
            recharge *= 1f - 0.15f * Mathf.Max(0, p.When.Count - 1);
            recharge *= 1f - 0.2f * p.BonusSteps;
            // 8 s is the floor however many reductions stack.
            p.Recharge = Mathf.Max(8f, recharge);
            return p;
        }

        /// <summary>
        /// The caller supplies night as an extra multiplier on Pow, and Sentence passes 1. Unknown
        /// keys are returned unchanged.
        /// </summary>
        internal string WhatWords(string a, float night)
        {
            var p = Pow * night;
            switch (a)
            {
                case "flash": return Lang.F("спалах вогню довкола ({0} м): {1}% шкоди зброї + підпал", N(4f * Radius), Pct(40f * p * Instant));
                case "frost": return Lang.F("морозна хвиля ({0} м): {1}% шкоди зброї морозом, мороз сповільнює ворогів", N(5f * Radius), Pct(15f * p));
                case "chain": return Lang.F("розряд у {0} найближчих ворогів: кожному {1}% шкоди зброї", Targets, Pct(50f * p * Instant));
                case "heal": return Lang.F("лікує {0}% здоров'я одразу й ще {1}% за {2} с", Pct(15f * p * Personal), Pct(10f * p * Personal), N(5f * Dur));
                case "poison": return Lang.F("хмара отрути ({0} м): {1}% шкоди зброї отрутою", N(4f * Radius), Pct(60f * p));
                case "vanish": return Lang.F("вороги (крім босів) гублять тебе на {0} с", N(3f * Dur));
                case "leech": return Lang.F("{0} наступні удари (за {1} с) лікують на {2}% шкоди", 3, N(8f * Dur), Pct(15f * p * Personal));
                case "shield": return Lang.F("щит на {0}% твого здоров'я, {1} с", Pct(20f * p * Personal), N(6f * Dur));
                case "gust": return Lang.F("вихор відкидає ворогів ({0} м), {1}% шкоди зброї", N(4f * Radius), Pct(10f * p * Instant));
                default: return a;
            }
        }

        internal static readonly Dictionary<string, string> ActiveNames = new Dictionary<string, string>
            { { "sun", Lang.K("Сонце Бальдра") }, { "crown", Lang.K("Крижаний вінець") }, { "hammer", Lang.K("Молот Тора") }, { "light", Lang.K("Світло Бальдра") }, { "hel", Lang.K("Подих Хель") }, { "shadow", Lang.K("Тінь Одіна") }, { "sacrifice", Lang.K("Кривава жертва") }, { "runeshield", Lang.K("Рунний щит") } };
        /// <summary>
        /// Falls back to the raw key when Active has no name entry, which includes the empty Active
        /// outside Button mode.
        /// </summary>
        internal string ActiveTitle() { string t; return ActiveNames.TryGetValue(Active, out t) ? Lang.T(t) : Active; }
        internal string ActiveWords(string a, float night)
        {
            var p = Pow * night;
            switch (a)
            {
                case "sun": return Lang.F("вибух вогню ({0} м): {1}% шкоди зброї, вороги збиті з ніг", N(6f * Radius), Pct(120f * p * Instant));
                case "crown": return Lang.F("кільце льоду ({0} м): {1}% шкоди зброї морозом, вороги збиті з ніг і сповільнені", N(8f * Radius), Pct(30f * p));
                case "hammer": return Lang.F("блискавка в ціль під прицілом і ще в {0} ворогів поруч, кожному {1}% шкоди зброї", Targets, Pct(100f * p * Instant));
                case "light": return Lang.F("сяйво на {0} с ({1} м): ти й союзники відновлюєте {2}% здоров'я щосекунди, вороги б'ють тебе на 20% слабше", N(8f * Dur), N(8f * Radius), Pct(3f * p * Personal));
                case "hel": return Lang.F("поле отрути на {0} с ({1} м): разом {2}% шкоди зброї кожному ворогу в ньому", N(6f * Dur), N(6f * Radius), Pct(120f * p));
                case "shadow": return Lang.F("{0} с вороги (крім босів) тебе не бачать, перший удар з тіні — удвічі сильніший", N(5f * Dur));
                case "sacrifice": return Lang.F("віддаєш 20% здоров'я; {0} с усі удари лікують на {1}% шкоди", N(10f * Dur), Pct(25f * p * Personal));
                case "runeshield": return Lang.F("щит на {0}% здоров'я тобі й союзникам поруч, {1} с", Pct(30f * p * Personal), N(8f * Dur));
                default: return a;
            }
        }
        internal static readonly Dictionary<string, string> WhenWords =
            new Dictionary<string, string> { { "sprint", Lang.K("біжиш 3 с без зупинки") }, { "dodge", Lang.K("ухиляєшся перекатом") }, { "heavy", Lang.K("влучаєш сильною атакою, стрілою чи чарами") }, { "lowhp", Lang.K("здоров'я падає нижче 30%") }, { "sneak", Lang.K("б'єш зі скритності") }, { "kill", Lang.K("вбиваєш ворога") }, { "parry", Lang.K("блокуєш удар щитом") }, { "land", Lang.K("приземляєшся з висоти") } };

        internal static readonly Dictionary<string, string> HowWordsMap =
            new Dictionary<string, string> { { "radius", Lang.K("радіус і кількість цілей +50%, особистим ефектам +25%") }, { "duration", Lang.K("діє на 50% довше, миттєвим ефектам +25%") }, { "double", Lang.K("25% шанс спрацювати двічі") }, { "allyheal", Lang.K("кожне спрацювання лікує тебе й союзників поруч на 5%") }, { "recharge", Lang.K("заряди відновлюються на 30% швидше") }, { "night", Lang.K("уночі й у печерах на 60% сильніше") }, { "blood", Lang.K("сила ×2, але кожне спрацювання забирає 10% здоров'я (не нижче 30%)") }, { "power", Lang.K("сила +30%") } };

        /// <summary>
        /// Reads the fields Of sets. It writes the mode headline, one line per Freya modifier,
        /// bonus and star lines only when non-zero, and always the charge line.
        /// </summary>
        internal string Sentence()
        {
            var s = new StringBuilder();
            var whats = new List<string>();
            foreach (var w in What) whats.Add(WhatWords(w, 1f));
            var whens = new List<string>();
            foreach (var w in When) { string n; whens.Add(WhenWords.TryGetValue(w, out n) ? Lang.T(n) : w); }
            // Auto and Motion both open with the triggers joined by "or"; Motion then shows a
            // fixed sprint boost scaled by Pow and Dur in place of effects.
            if (Mode == BindMode.Auto) s.Append(Lang.F("<b>Коли</b> {0} — {1}.", string.Join(Lang.T(" або "), whens.ToArray()), string.Join("; ", whats.ToArray())));
            else if (Mode == BindMode.Button)
            {
                // In Button mode any remaining Baldr effects follow on their own line.
                s.Append(Lang.F("<b>Кнопка в колі дарів (Q) — {0}:</b> {1}.", ActiveTitle(), ActiveWords(Active, 1f)));
                if (whats.Count > 0) s.Append('\n').Append(Lang.F("Разом із нею: {0}.", string.Join("; ", whats.ToArray())));
            }
            else s.Append(Lang.F("<b>Коли</b> {0} — {1}.", string.Join(Lang.T(" або "), whens.ToArray()), Lang.F("+{0}% до швидкості й удвічі менше витривалості на біг {1} с", Pct(25f * Pow), N(4f * Dur))));
            foreach (var f in How) { string n; s.Append('\n').Append(Lang.T("Фрея:")).Append(' ').Append(HowWordsMap.TryGetValue(f, out n) ? Lang.T(n) : f).Append('.'); }
            // BonusSteps + 1 shows the element's part count, and the +30% and 20% figures match
            // the formulas in Of.
            if (BonusSteps > 0) s.Append('\n').Append(Lang.F("Бонус стихії: {0} ×{1} — сила +{2}%, заряди на {3}% швидше.", Elements.Colored(BonusEl), BonusSteps + 1, BonusSteps * 30, BonusSteps * 20));
            if (Stars > 0) s.Append('\n').Append(Lang.F("Іскри рун: {0} — сила +{1}%.", Stars, Mathf.RoundToInt(Stars * RuneStars.BindPerStar * 100f)));
            s.Append('\n').Append(Lang.F("Зарядів: {0}, кожен відновлюється за {1} с.", Charges, Mathf.RoundToInt(Recharge)));
            return s.ToString();
        }
        /// <summary>
        /// Shows a whole number when within 0.05 of an integer, otherwise one decimal: 6.0 gives
        /// "6" and 7.5 gives "7.5". The invariant culture keeps "." as the decimal point.
        /// </summary>
        private static string N(float v) { return v.ToString(Mathf.Abs(v - Mathf.Round(v)) < 0.05f ? "0" : "0.#", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Whole percent only, with halves rounded to even.
        /// </summary>
        private static string Pct(float v) { return Mathf.RoundToInt(v).ToString(CultureInfo.InvariantCulture); }
    }
}
