namespace WeldaVex
{
    /// <summary>
    /// The ravens' words about the land you stand in ({biome_here}, {biome_here_in}); added to the
    /// pattern files with the other sets.
    /// </summary>
    internal static class PlacePatterns
    {
        internal static readonly string[] Hugin =
        {
            "# --- місце: де ти стоїш",
            "[see_place] {звертання?} {тут_ми}",
            "@тут_ми",
            "Ми {biome_here_in}. Запам'ятай, звідки прийш{ов|ла}.",
            "{biome_here_in} тихо лише для тих, хто не слухає.",
            "Я бачив {biome_here} згори. Звідси він менший, ніж здається.",
            "~2 Якщо заблукаєш {biome_here_in}, дивись на мене, не на стежки.",
        };

        internal static readonly string[] Munin =
        {
            "# --- місце: де ти стоїш",
            "[see_place] {звертання?} {тут_ми}",
            "@тут_ми",
            "Ну й місце. {biome_here}, бля. Кращого не знайш{ов|ла}?",
            "{biome_here_in} воняє пригодами. І трупами.",
            "Шо ми забули {biome_here_in}? Хоча байдуже, я з тобою.",
            "~2 Запам'ятай: {biome_here_in} я тебе не витягатиму. Ну, хіба трохи.",
        };
    }
}
