/*
 * Fixed Ukrainian text tables. Event lines start with a bracketed event key. Texts use braced
 * placeholders such as {name} or {km}, and braced pairs like {a|b} that hold two forms of one
 * word.
 */
namespace WeldaVex
{
    // The shipped lines Hugin's event remarks fall back on while the player's own files hold
    // none: titles and texts as "[event] line", plain tails, and creature names in their cases
    // ("key = nominative | genitive | instrumental | genitive plural").
    internal static class DefaultsEvents
    {
        /// <summary>
        /// One title per key. Some keys that have texts, such as escaped, chop or night, have no
        /// title here.
        /// </summary>
        internal static readonly string[] Titles =
        {
            "[death] Ти знову тут.", "[death_many] Знову й знову.", "[near_death] Ледь-ледь.",
            "[kill] Чиста робота.", "[kill_many] Ціла купа.", "[boss] Сага росте!", "[raid] Вони йшли по тебе.",
            "[build] Будівничий.", "[sail] Вітер у вітрилах.", "[dungeon] Із темряви.", "[idle] Кра.", "[here] Я поруч.",
        };

        /// <summary>
        /// Several lines can share a key, as death does. The placeholders differ by event, such as
        /// {killer}, {times}, {count}, {top_genpl} or {biome}.
        /// </summary>
        internal static readonly string[] Texts =
        {
            "[death] {name}, тебе поклав {killer}. Вставай — сага ще не дописана.",
            "[death] {name}, смерть — лише урок. Та краще вчитися без неї.",
            "[death_many] {name}, ти гинеш уже {times}. Одін рахує, я теж.",
            "[near_death] {name}, {attacker} ледь не звалив тебе. Полікуйся, поки є час.",
            "[kill] {name}, {top} вже нікому не загрожує.",
            "[kill_many] {name}, ти поклав {count} — {top_genpl} поменшало.",
            "[boss] {name}, {boss} упав! Такого скальди не забудуть.",
            "[raid] {name}, набіг позаду. Полагодь стіни, поки знову не прийшли.",
            "[escaped] {name}, {prey} утік від тебе. Наступного разу не втече.",
            "[flee] {name}, ти втік від {foe_gen}. Розумно — мертві не воюють.",
            "[build] {name}, ти {збудував|збудувала} чимало. Стіни — це теж щит.",
            "[chop] {name}, ліс рідшає, зате склад повнішає.",
            "[mine] {name}, руда сама себе не викопає. Молодець.",
            "[fish] {name}, риба клює. Вечеря буде.",
            "[sail] {name}, ти {проплив|проплила} {km}. Море любить сміливих.",
            "[travel] {name}, за плечима {km}. Ноги ще тримають?",
            "[biome] {name}, нова земля — {biome}. Тримай очі розплющеними.",
            "[dungeon] {name}, ти {вийшов|вийшла} з темряви живим. Це вже перемога.",
            "[level] {name}, рука твоя твердішає. Я помітив.",
            "[sleep] {name}, добре {поспав|поспала}? Світ не чекав, але дочекався.",
            "[night] {name}, ніч довга. Тримай вогонь поруч.",
            "[here] {name}, я тут, на плечі. Кажи, куди.",
            "[idle] {name}, тихо сьогодні. Підозріло тихо.",
        };

        /// <summary>
        /// Short lines with no event key.
        /// </summary>
        internal static readonly string[] Tails =
        {
            "Одін бачить.", "Не розслабляйся.", "Кра.", "Я запам'ятаю.", "Ще поговоримо.",
        };

        /// <summary>
        /// Each line is a prefab-style key, "=", then four forms split by "|". For example, the
        /// wolf line gives four forms in the order listed above. The dragon line repeats one form
        /// in all four places.
        /// </summary>
        internal static readonly string[] CreatureNames =
        {
            "enemy_greyling = сіролюд | сіролюда | сіролюдом | сіролюдів",
            "enemy_greydwarf = сірокарлик | сірокарлика | сірокарликом | сірокарликів",
            "enemy_troll = троль | троля | тролем | тролів",
            "enemy_skeleton = скелет | скелета | скелетом | скелетів",
            "enemy_draugr = драугр | драугра | драугром | драугрів",
            "enemy_wolf = вовк | вовка | вовком | вовків",
            "enemy_boar = вепр | вепра | вепром | вепрів",
            "enemy_deer = олень | оленя | оленем | оленів",
            "enemy_eikthyr = Ейктир | Ейктира | Ейктиром | Ейктирів",
            "enemy_gdking = Старійшина | Старійшини | Старійшиною | Старійшин",
            "enemy_bonemass = Кістяк | Кістяка | Кістяком | Кістяків",
            "enemy_dragon = Модер | Модер | Модер | Модер",
            "enemy_goblinking = Яглут | Яглута | Яглутом | Яглутів",
        };
    }
}
