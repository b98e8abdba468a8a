using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace WeldaVex
{
    /// The phrase book's state: the book, the repetition memories, the dice and the hooks other
    /// modules add (variants of a theme, slot values), plus the built-in lists the pattern strings use.
    internal static partial class NpcPhrases
    {
        private static Book _book;
        private static readonly System.Random Rng = new System.Random();
        private static System.Random _steady;
        private static HashSet<string> _told;
        /// While set, Compose answers at once and remembers nothing (tests, samples).
        internal static bool Trying;
        private const int Tries = 4, SaidMost = 12, HeardMost = 30, YouSaidMost = 20, KeepBackMost = 12;
        private const float HeardFor = 600f, ToneWeight = 3f;
        private static readonly int PerfWords = NpcPerf.Id("npc words (слова)");

        /// A theme's variant for this speaker (e.g. «how_good» → «how_good_cold»); null or the same theme = none.
        internal static readonly List<Func<NpcActor, Player, string, string>> Variants = new List<Func<NpcActor, Player, string, string>>();
        /// Slot values added for one composition.
        internal static readonly List<Action<NpcActor, Player, Dictionary<string, string>>> ValueSources = new List<Action<NpcActor, Player, Dictionary<string, string>>>();

        private static readonly Dictionary<List<string>, List<string>> Recent = new Dictionary<List<string>, List<string>>();
        private static readonly Dictionary<string, List<Cond>> Conds = new Dictionary<string, List<Cond>>();
        private static readonly Dictionary<string, bool> OwnConds = new Dictionary<string, bool>();
        private static readonly Dictionary<uint, List<string>> Said = new Dictionary<uint, List<string>>();
        private static readonly List<KeyValuePair<string, float>> Heard = new List<KeyValuePair<string, float>>();
        private static readonly List<string> YouSaid = new List<string>();
        private static readonly ConditionalWeakTable<NpcPersona, TonesOf> TonesKept = new ConditionalWeakTable<NpcPersona, TonesOf>();

        /// Conditions about the speaker alone: they hold for any hearer.
        private static readonly HashSet<string> Situations = new HashSet<string> {
            "daypart", "weather", "mood", "hungry", "tired", "hurt", "seated", "working", "hasjob", "job",
            "feel", "friendnear", "fact", "folk", "raid", "hired", "resident" };

        /// The lists that the pattern strings name without opening them, and the plain forms of
        /// the themes that they only give with conditions.
        private const string Builtin = @"
[idle] {вигук?} {думка} {думка_кінець?}
[weather] {погода} {погода_кінець?}
[work] {робота} {робота_кінець?}
[morning] {ранок}
[evening] {вечір}
[chat_open] {розмова}
[how_good] {справи_добре}
[how_idle] {справи_без_діла}
@вигук
Ох.
Ех.
Ну.
@привіт
Привіт.
Здоров будь.
~стар Здрастуй, дитино.
~бурч А, знову ти.
~весел О, привіт-привіт!
@про_тебе
Як ти?
Куди йдеш?
~весел Що нового?
@думка
Треба б дах підлатати.
Цікаво, що там за горою.
~бурч Усе не так, як колись.
~боязк Аби тільки ніхто не прийшов уночі.
@думка_кінець
Ну та й добре.
Отак.
@погода
Небо сьогодні дивне.
Вітер змінився.
@погода_кінець
Що вдієш.
Така вже погода.
@розмова
Чув|Чула новини?
Як тобі тут?
~бурч Знову нема з ким поговорити.
@робота
Роботи повні руки.
Робота сама себе не зробить.
~бурч Знову працювати.
@робота_кінець
Ще трохи — і все.
Аби до вечора встигнути.
@кухня
Казан кипить, не заважай.
Ще трохи солі — і буде.
@вогонь
Вогонь треба годувати.
Дрова ще є, горить добре.
@піч
Піч гаряча, руда топиться.
Вугілля б ще.
@збір
Ягоди самі не зберуться.
Кошик уже майже повний.
@прибирання
Хто тут знову насмітив?
Мету, мету, а воно знову.
@бджоли
Бджоли сьогодні сердиті.
Меду буде багато.
@варта
Стою на варті, усе бачу.
Тихо поки. Надто тихо.
~смілив Хай тільки сунуться.
@голод
Їсти хочеться.
Живіт бурчить.
@втома
Ноги не тримають.
Сили вже нема.
@втома_кінець
Полежати б.
Аби до ночі дожити.
@ранок
Ранок.
Новий день.
~весел Гарний ранок!
@вечір
Вечір.
День минув.
@ніч
Ніч уже.
Темно як.
~боязк Не люблю я ночі.
@дощ
Дощ.
Знову ллє.
@справи_робота
Працюю, як бачиш.
Роботи вистачає.
@справи_добре
Добре, дякую!
Не скаржусь.
~весел Чудово!
@справи_без_діла
Та нічого, сиджу.
Без діла сиджу, нудно.
@ще_щось
Ще щось?
Щось іще хочеш?
@відповідь
Ага.
Та ну?
Може й так.
~бурч Ет.
@в_їжа
Я б зараз поїв|поїла.
Юшки б гарячої.
@в_сон
Спати хочеться.
Виспатись би.
@в_робота
Роботи завжди багато.
Робиш, а кінця нема.
@в_погода
Погода як погода.
Аби не дощ.
@в_ворони
Ворони ті все бачать.
Чорні птахи, розумні.
@в_дім
Дім є дім.
Удома найкраще.
";
    }

    /// Further phrase sets for the settlers, parsed after the built-in ones: the embedded
    /// RavenWatch.phrases.*.txt files.
    internal static class NpcMorePatterns
    {
        internal static readonly List<string> All = Embedded();

        static List<string> Embedded()
        {
            var all = new List<string>();
            System.Reflection.Assembly asm = typeof(NpcMorePatterns).Assembly;
            foreach (string res in asm.GetManifestResourceNames())
                if (res.StartsWith("RavenWatch.phrases.", StringComparison.Ordinal) && res.EndsWith(".txt", StringComparison.Ordinal))
                    using (var r = new System.IO.StreamReader(asm.GetManifestResourceStream(res), System.Text.Encoding.UTF8))
                        all.Add(r.ReadToEnd());
            return all;
        }
    }
}
