/*
 * Connects the game's damage and death code to Strike, and holds the line tables for the two
 * ravens' strike remarks. Two Harmony prefixes forward each Character.ApplyDamage hit and each
 * Character.OnDeath call to Strike. They swallow any exception, so a fault in Strike does not stop
 * the game's own handling. StrikePatterns builds two string arrays, one for Hugin and one for
 * Munin, in a shared layout of keyed slot lines followed by named phrase lists.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // Hands every hit to Strike before the damage is applied.
    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class StrikeCutPatch
    {
        /// <summary>
        /// Priority.Last makes Harmony run this prefix after the other ApplyDamage prefixes, so
        /// Strike sees the hit as they left it.
        /// </summary>
        [HarmonyPriority(Priority.Last)] // still a prefix: reads the victim's HP before it's zeroed
        private static void Prefix(HitData hit)
        {
            // An exception thrown from a prefix would surface in the game's damage call; the empty
            // catch keeps any failure inside Strike from doing that.
            try
            {
                // Nothing here narrows the hits: every one, from any attacker to any victim, is
                // passed on.
                Strike.Cut(hit);
            }
            catch
            {
                // no bird flies over a tweak that broke
            }
        }
    }

    // Tells Strike of every death.
    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class StrikeBossDeathPatch
    {
        /// <summary>
        /// Nothing here checks for bosses: every character whose OnDeath runs is passed to
        /// Strike.BossDied, before the game's own death handling.
        /// </summary>
        private static void Prefix(Character __instance)
        {
            // Same guard as the damage prefix, so a failure in Strike is dropped and the death
            // still goes ahead.
            try
            {
                Strike.BossDied(__instance);
            }
            catch
            {
                // no bird flies over a tweak that broke
            }
        }
    }

    /// <summary>
    /// Line tables for the ravens' strike remarks, each a plain string array built once into a
    /// static field.
    /// </summary>
    internal static class StrikePatterns
    {
        /// <summary>
        /// Returns its arguments packed into one array, so a whole table reads as a single call.
        /// </summary>
        private static string[] F(params string[] lines) { return lines; }

        /// <summary>
        /// Hugin's table. The first ten entries pair a bracketed hstrike_ key (kill, crit_kill,
        /// combo_kill, alive) with slot names in braces, some ending in a question mark. The same
        /// key appears several times with different slot lines. An empty string separates groups,
        /// and a line starting with @ names the list whose entries follow it. Entries may carry a
        /// ~1, ~2 or ~3 prefix, a {target} or {target_gen} placeholder, or a {a|b} choice.
        /// </summary>
        internal static readonly string[] Hugin = F(
            "[hstrike_kill] {уд_як} {уд_вбив} {уд_вбив_оцінка?}",
            "[hstrike_kill] {уд_вбив} {уд_вбив_оцінка?}",
            "[hstrike_kill] {звертання?} {дзьоб} {дзьоб_кінець?}",
            "[hstrike_crit_kill] {уд_крит} {уд_вбив}",
            "[hstrike_crit_kill] {звертання?} {дзьоб_крит} {дзьоб_кінець?}",
            "[hstrike_combo_kill] {уд_серія} {уд_вбив} {уд_вбив_оцінка?}",
            "[hstrike_combo_kill] {звертання?} {дзьоб_серія} {дзьоб_кінець?}",
            "[hstrike_alive] {уд_як?} {уд_невдача} {уд_невдача_кінець?}",
            "[hstrike_alive] {уд_невдача} {уд_невдача_кінець}",
            "[hstrike_alive] {уд_як} {уд_ціль} {уд_оцінка?}",

            "",
            "@уд_вбив",
            "{target} більше не встане.",
            "Від {target_gen} лишився тільки спогад.",
            "{target} — усе. Записую в літопис.",
            "Готово. Одна думка — один труп.",
            "{target} уже нікому не загрожує.",
            "Ще одна душа летить до Гель. Не моя.",
            "Тихо впало. Красиво впало.",
            "Для {target_gen} це був останній день.",
            "Наче й не було {target_gen}.",
            "Одним ворогом менше. Можеш дихати.",
            "Лежить. І лежатиме.",
            "Точка. Крапка. Кінець історії.",
            "~1 Знову я все зробив, а лаври тобі.",
            "~1 Прибрав. Ти б до вечора вози{вся|лася}.",
            "~2 Чисто. Без зайвого шуму.",
            "~2 Ось так це робиться.",
            "~3 Ніхто тебе не зачепить, поки я тут.",
            "~3 Це тобі, друже. Від мене.",

            "@уд_вбив_оцінка",
            "Наступний.",
            "Хто ще?",
            "Чисто.",
            "Можеш не дякувати.",
            "~1 Вчися, поки я живий.",
            "~2 Непогано, еге ж?",
            "~3 Ми — добра пара.",

            "",
            "@уд_невдача",
            "Не пробив. Шкура в {target_gen} — як кора.",
            "Щось пішло не так. {target} ще дихає.",
            "Влучив, але мало. Дуже мало.",
            "Дзьоб зісковзнув. Буває. Рідко. Сьогодні.",
            "Клюнув — а йому хоч би що.",
            "Не той кут. Не той день. Не той ворог.",
            "Я старався. Чесно. Просто шкура в {target_gen} товста.",
            "Розрахунок був ідеальний. Ворог — ні.",
            "Мало сили в дзьобі. Нагодуй — і побачиш.",
            "Зачепив, але не дістав.",
            "{target} ще на ногах. Це тимчасово.",
            "Хм. Я думав, буде боляче. Йому.",
            "Це був попереджувальний удар. Так і запишемо.",
            "~1 Не пробив. І не дивись так, ти теж не пробиваєш.",
            "~1 Гаразд, не вийшло. Твоя черга ганьбитися.",
            "~2 Подряпина. Добий, поки я думаю, що пішло не так.",
            "~2 Не до кінця. Але я {target_gen} розігрів.",
            "~3 Не вистачило трохи. Добий — я прикрию.",
            "~3 Вибач, друже. Наступного разу — точно.",

            "@уд_невдача_кінець",
            "Добивай.",
            "Твоя черга.",
            "Я ще повернуся.",
            "Запам'ятаю цю шкуру.",
            "~1 І не смійся.",
            "~3 Я поруч.");

        /// <summary>
        /// Munin's table, in the same layout: ten slot lines under four mstrike_ keys, then four @
        /// lists of its own. Its entries use the {a|b} choice more often, sometimes with one side
        /// left empty.
        /// </summary>
        internal static readonly string[] Munin = F(
            "[mstrike_kill] {муд_як} {муд_вбив} {матюк?}",
            "[mstrike_kill] {муд_вбив} {муд_вбив_оцінка?}",
            "[mstrike_kill] {звертання?} {кігті} {кігті_кінець?}",
            "[mstrike_crit_kill] {кігті_крит} {муд_вбив}",
            "[mstrike_crit_kill] {звертання?} {кігті_крит} {кігті_кінець?}",
            "[mstrike_combo_kill] {кігті_серія} {муд_вбив} {муд_вбив_оцінка?}",
            "[mstrike_combo_kill] {звертання?} {кігті_серія} {кігті_кінець?}",
            "[mstrike_alive] {муд_як?} {муд_невдача} {матюк?}",
            "[mstrike_alive] {муд_невдача} {муд_невдача_кінець}",
            "[mstrike_alive] {муд_як} {муд_ціль} {муд_оцінка?}",

            "",
            "@муд_вбив",
            "{target} — у фарш, сука!",
            "Від {target_gen} лишилися клапті. Смачні.",
            "Порвав на шматки, {м_слівце}! Наступного!",
            "{target} — труп. Обожнюю цей запах.",
            "Ще один у землю. Кишки — на сувеніри.",
            "Розірвав, як мішок з гнилою рибою.",
            "Кров по самі пір'їни. Краса.",
            "Ось так рве Мунін, {м_слівце}!",
            "Одним уродом менше на світі.",
            "Нахуй з моєї землі!",
            "Розмазав. Можеш витерти ноги.",
            "Готово, курва. Навіть не пискнуло.",
            "~1 Знову я вбиваю, а ти стоїш, як пеньок.",
            "~1 Сам{|а} би ти до ночі колупа{вся|лася}, {м_слівце}.",
            "~2 Ще тепле. Люблю.",
            "~2 Чисто, швидко, з кров'ю. Як я люблю.",
            "~3 За тебе — будь-кого порву.",
            "~3 Ніхто не чіпатиме мою людину.",

            "@муд_вбив_оцінка",
            "Ще!",
            "Хто наступний?",
            "Мало!",
            "Тьху, слабак.",
            "~1 Вчися, слимаку.",
            "~3 Для тебе, друже.",

            "",
            "@муд_невдача",
            "КУРВА! Не пробив! Шкура як дуб, бляха!",
            "Та щоб тебе, {м_слівце}! {target} ще живе!",
            "Сука, сука, СУКА! Кігті ковзнули!",
            "Не пройшло, бля. Цей виродок товстошкірий, як твоя тупість.",
            "{target} ще стоїть. Мене зараз розірве від злості!",
            "Ах ти ж падлюко живуча! Я тебе ще дістану!",
            "Пір'я дибки — а толку нуль. Йобаний стид.",
            "Мої кігті! Мої прекрасні кігті! І нічого, курва!",
            "Тьху! Подряпина! Подряпина, бляха-муха!",
            "Хто, нахуй, кує цим тварюкам шкури?!",
            "Не добив. Я зараз сам себе дзьобну від сорому.",
            "Та ну нахер! Я ж його майже мав!",
            "Курвий світ! Навіть {target} з мене сміється!",
            "Ото шкура в {target_gen}, мать його так. Як у твоєї тещі.",
            "~1 Не пробив. А ти що, чека{в|ла} чуда? Іди сам{|а} бий, {дармоїде|дармоїдко}!",
            "~1 Щоб я ще раз за тебе літав, {засранцю|засранко}!",
            "~2 Не вийшло, сука. Добивай, поки я лаюся.",
            "~2 Тільки розлютив, бляха. Тепер і мене, і {target_gen}.",
            "~3 Не дістав, друже. Добий — а я потім відіграюся, присягаюся.",
            "~3 Сука… вибач. Наступного разу — на шматки.",

            "@муд_невдача_кінець",
            "Добивай, бляха!",
            "Твоя черга, {м_слівце}.",
            "Я ще повернуся. Злий.",
            "Наступного разу — на клапті.",
            "~1 І не ржи.",
            "~3 Я з тобою.");

    }
}
