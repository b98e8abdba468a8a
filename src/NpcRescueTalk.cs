/*
 * Picks a random spoken line for a person waiting to be rescued, from two tables keyed by
 * situation: Greets holds first words and Mores holds their account of how they got there. State
 * reads the person's ZDO for the stored kind and stage, checks the "foes" and "ambush" flags
 * through NpcLevers, and reduces all of that to one key. Greet and More pass that key to Pick,
 * which looks it up in their table and sends one random entry through Lang.T. A null key, or a key
 * the table lacks, makes the caller return null instead of a line. Thanks skips State and draws
 * from the "saved" greetings.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Lines for the person who is stuck in their own mess (NpcRescue.cs). Chosen by WHAT HAPPENED
    /// TO THEM, with one thing varying on top: whether the foes it happened WITH are still standing.
    /// While they are, the "_foes" lines are used. Once the person is saved, the "saved" lines are used.
    /// </summary>
    internal static class NpcRescueTalk
    {
        // First words — friendly, because they still need something. "Thanks" is the happy end.
        static readonly Dictionary<string, string[]> Greets = new Dictionary<string, string[]>
        {
            ["surrounded_foes"]   = Lang.Keys(new[]
            {
                "Не стій там — вони ж зараз кинуться! Допоможи!",
                "Слава богам, людина! Вони обступили мене — я сам|сама не відіб'юся!",
                "Тримай їх подалі від мене, благаю! Я вже ледь стою.",
                "Ти бачиш їх? Вони кружляють довкола вже годину. Допоможи!",
                "Я думав|думала, ніхто не прийде… Рубай їх, а я за тобою!",
            }),
            ["captive_foes"]      = Lang.Keys(new[]
            {
                "Тихо! Вони поруч. Спершу поклади їх — тоді розв'яжеш мене.",
                "Ти прийш{ов|ла} по мене? Вони ще тут — обережно!",
                "Мене схопили й зв'язали. Поки вони живі, мотузки не чіпай — помітять.",
                "Вони сперечаються, хто мене з'їсть. Зроби так, щоб ніхто не виграв.",
            }),
            ["captive"]           = Lang.Keys(new[]
            {
                "Вони мертві? Тоді розв'яжи мене, руки вже затерпли!",
                "Мотузки… швидше, поки не прийшли інші.",
                "Дякую, що розібра{вся|лася} з ними. Тепер вузли — я сам|сама не дістану.",
            }),
            ["hungry"]            = Lang.Keys(new[]
            {
                "Ти… маєш щось поїсти? Хоч крихту. Я кілька днів нічого не їв|їла.",
                "Вибач, що не встаю. Ноги не тримають — голод.",
                "Ох, людина… Якщо маєш щось готове — поділися, благаю.",
                "Я жував|жувала кору. Кору! Дай чогось справжнього.",
            }),
            ["wounded_foes"]      = Lang.Keys(new[]
            {
                "Звірі… вони ще тут. Прожени їх, а то доїдять.",
                "Не підходь, поки вони поруч! Спершу вони — тоді я.",
                "Я лежу тут, а вони чекають, коли я ослабну. Допоможи!",
            }),
            ["wounded"]           = Lang.Keys(new[]
            {
                "Прогна{в|ла} їх? Дякую… Тепер би меду лікувального, бо кров не спиняється.",
                "Рана глибока. Якщо маєш медовуху зцілення — дай, прошу.",
                "Я ще живий|жива. Ще. Ковток лікувального меду — і встану.",
            }),
            ["lost_foes"]         = Lang.Keys(new[]
            {
                "Моя річ лишилась там, де вони. Сам|Сама я туди не піду — вб'ють.",
                "Видно, що ти вмієш битись. Принесеш мою річ? Її стережуть.",
                "Без неї я — ніхто. А біля неї — вони. Допоможеш?",
            }),
            ["lost"]              = Lang.Keys(new[]
            {
                "Вони мертві? Тоді моя річ десь там, на землі. Знайди її, прошу.",
                "Шлях вільний! Принеси мою річ — я віддячу, чим зможу.",
                "Ти її бачи{в|ла}? Вона там, де вони мене спіткали.",
            }),
            ["freezing"]          = Lang.Keys(new[]
            {
                "Х-холодно… Розпали вогонь, будь ласка, бо я тут і лишусь.",
                "Пальців не чую. Вогнище… хоч маленьке вогнище поруч.",
                "Я загубив|загубила кресало. Без вогню ця ніч мене доконає.",
                "Сядь зі мною біля вогню… якщо розпалиш його.",
            }),
            ["chased_foes"]       = Lang.Keys(new[]
            {
                "Вони за мною! Не кидай мене — бий їх!",
                "Біжу, скільки сил є! Зупини їх, благаю!",
                "Вони гнали мене від самого лісу. Тепер ти тут — допоможи!",
            }),
            ["giant_foes"]        = Lang.Keys(new[]
            {
                "Не ворушись… воно дивиться на нас. Ти ж не збираєшся з ним битись?.. Збираєшся?",
                "Воно стереже мене, як здобич. Тільки ти можеш його звалити.",
                "Я не втечу — воно швидше. Поки воно живе, я в пастці.",
            }),
            ["astray"]            = Lang.Keys(new[]
            {
                "Людина! Нарешті! Я ходжу колами вже другий день.",
                "Ти мене знайш{ов|ла}! Я вже й гукати перестав|перестала.",
                "Де я? Скажи, що знаєш дорогу. Виведи мене звідси.",
            }),
            ["ambush_bait"]       = Lang.Keys(new[]
            {
                "Підійди ближче… я поранений|поранена… не можу встати.",
                "Сюди… будь ласка… мені потрібна допомога.",
                "Ти {один|одна}? Добре… тобто… допоможи мені.",
            }),
            ["ambush_foes"]       = Lang.Keys(new[]
            {
                "Вибач! Вибач! Вони змусили мене кликати! Бий їх — я відплачу!",
                "Це пастка — і я в ній теж! Виберемось разом!",
                "Я не хотів|хотіла! Вони тримали ніж біля горла!",
            }),
            ["ambush"]            = Lang.Keys(new[]
            {
                "Ти їх покла{в|ла}… Мені соромно. Вони змусили мене.",
                "Я не знаю, як тобі в очі дивитись. Але дякую.",
            }),
            ["surrounded"]        = Lang.Keys(new[]
            {
                "Вони мертві? Здається, так… Дай віддихатись.",
            }),
            ["chased"]            = Lang.Keys(new[]
            {
                "Вони відстали? Боги… я ледь дихаю.",
            }),
            ["giant"]             = Lang.Keys(new[]
            {
                "Ти звали{в|ла} його! Я бачив|бачила — і не повірю, доки не торкнуся.",
            }),
            ["saved"]             = Lang.Keys(new[]
            {
                "Дякую тобі! Якби не ти — я б тут пропав|пропала.",
                "Ти врятува{в|ла} мені життя. Я цього не забуду.",
                "Живий|Жива… досі не віриться. Чим мені тобі віддячити?",
                "Я думав|думала, по мене вже ніхто не прийде. А прийш{ов|ла} ти.",
                "Боги таки дивляться. Чи, може, твої ворони. Дякую.",
            }),
        };

        // "Tell me again" — how they ended up in that mess.
        static readonly Dictionary<string, string[]> Mores = new Dictionary<string, string[]>
        {
            ["surrounded_foes"]   = Lang.Keys(new[]
            {
                "Я збирав|збирала хмиз, а вони вийшли з-за дерев — усі разом. Тепер ти бачиш.",
                "Не встиг|встигла дійти до укриття. Вони вже кружляли, коли я озирнувся|озирнулася.",
            }),
            ["captive_foes"]      = Lang.Keys(new[]
            {
                "Вони напали вночі, коли я спав|спала. Прокинувся|Прокинулася вже зв'язаним|зв'язаною.",
                "Вони тягли мене до свого табору. Що далі — краще не думати.",
            }),
            ["captive"]           = Lang.Keys(new[]
            {
                "Мене схопили, коли я спав|спала. Більше нічого не пам'ятаю — лише мотузки.",
            }),
            ["hungry"]            = Lang.Keys(new[]
            {
                "Запаси скінчились, полювати нема чим. Я думав|думала, дійду до людей — не дійшов|дійшла.",
                "Хтось украв мою торбу з їжею. Три дні я йшов|йшла і жував|жувала, що знайду.",
            }),
            ["wounded_foes"]      = Lang.Keys(new[]
            {
                "Звірі напали зі спини. Я відбився|відбилась, як зміг|змогла, і впав|впала тут.",
            }),
            ["wounded"]           = Lang.Keys(new[]
            {
                "Звір дістав мене іклами. Кров не спиняється, а меду нема.",
            }),
            ["lost_foes"]         = Lang.Keys(new[]
            {
                "Я тікав|тікала і впустив|впустила свою річ. Повертатись туди сам|сама — смерть.",
                "Вони напали, коли я відпочивав|відпочивала. Річ лишилась там, біля них.",
            }),
            ["lost"]              = Lang.Keys(new[]
            {
                "Я впустив|впустила її, коли тікав|тікала. Вона десь там, недалеко.",
            }),
            ["freezing"]          = Lang.Keys(new[]
            {
                "Хуртовина збила мене з дороги. Кресало промокло, дрова — теж.",
            }),
            ["chased_foes"]       = Lang.Keys(new[]
            {
                "Я наткнувся|наткнулася на їхнє лігво. Відтоді біжу.",
            }),
            ["giant_foes"]        = Lang.Keys(new[]
            {
                "Воно вийшло з-за скелі, коли я пив|пила з потічка. Відтоді я не смію ворухнутись.",
            }),
            ["astray"]            = Lang.Keys(new[]
            {
                "Туман. Я пішов|пішла за стежкою, а стежка скінчилась. А тоді й день скінчився.",
            }),
            ["ambush_bait"]       = Lang.Keys(new[]
            {
                "Поранений|Поранена… нога… підійди, я покажу.",
            }),
            ["ambush_foes"]       = Lang.Keys(new[]
            {
                "Вони спіймали мене й змусили кликати людей. Я не мав|мала вибору.",
            }),
            ["ambush"]            = Lang.Keys(new[]
            {
                "Вони змусили мене кликати на допомогу — заманювати таких, як ти. Я не мав|мала вибору.",
            }),
            ["saved"]             = Lang.Keys(new[]
            {
                "Тепер — нічого. Завдяки тобі. А де мені тепер подітись — сам|сама не знаю.",
                "Було погано. Тепер краще. Даху над головою в мене нема, якщо ти про це.",
            }),
        };

        // Which set of lines fits this person right now; null when they aren't someone to rescue.
        internal static string State(NpcActor actor)
        {
            // A null actor yields a null zdo, so the single check below covers both a missing
            // actor and an actor with no stored data.
            ZDO zdo = actor != null ? actor.Zdo : null;
            // The hired check comes before the stage is read, so a person NpcTalk.Hired reports as
            // hired gets no rescue lines at all, even with stage 2.
            if (zdo == null || NpcTalk.Hired(actor))
                return null;

            // The stored kind is the base key for both tables; the "" default means a person who
            // never had a kind is handled the same as one with an empty kind.
            string kind = zdo.GetString(NpcRescue.KKind, "");
            // An empty kind means this person is not part of a rescue, so neither Greet nor More
            // will produce a line.
            if (kind.Length == 0)
                return null;

            // Stage 1 is an active rescue and stage 2 a finished one; the default 0 and any other
            // value end in null. For example, stage 2 returns "saved" whatever the kind or the
            // foes flag.
            int stage = zdo.GetInt(NpcRescue.KStage, 0);
            if (stage == 2)
                return "saved";
            // Only stage 1 gets past here, so the switch below always describes a rescue that is
            // still in progress.
            if (stage != 1)
                return null;

            // Read once before the switch; only the ambush case and the six listed kinds use it,
            // and the default branch ignores it.
            bool foes = NpcLevers.Flag(actor, "foes");
            switch (kind)
            {
                // An ambush passes through up to three keys as its flags change: bait while the
                // trap is still hidden, the foes variant while its attackers stand, and the plain
                // key once they are down.
                case "ambush":
                    // The "ambush" flag is checked before "foes", so the bait lines win while it
                    // is set, even if foes are present. Swapping the order would show the apology
                    // lines before the trap is sprung.
                    if (NpcLevers.Flag(actor, "ambush"))
                        return "ambush_bait";
                    // With the ambush flag clear, the foes flag alone chooses between the pleading
                    // lines and the ashamed ones.
                    return foes ? "ambush_foes" : "ambush";
                // Each of these six kinds has a variant with "_foes" appended. For example,
                // "captive" with foes set becomes "captive_foes", and becomes plain "captive" once
                // the flag clears.
                case "surrounded":
                case "chased":
                case "giant":
                case "captive":
                case "wounded":
                case "lost":
                    // Greets has both forms for all six kinds. Mores has no plain "surrounded",
                    // "chased" or "giant", so for those three, More returns null after the foes
                    // are gone.
                    return foes ? kind + "_foes" : kind;
                // Kinds outside the listed cases, such as "hungry", "freezing" and "astray", have
                // no foes variant and use the kind directly as the key.
                default:
                    // A kind that matches no entry in a table still comes back here unchanged, and
                    // Pick turns that miss into null.
                    return kind;
            }
        }

        /// <summary>
        /// Returns null whenever State does, and also whenever Greets lacks the key State produced.
        /// </summary>
        internal static string Greet(NpcActor actor)
        {
            return Pick(Greets, State(actor));
        }

        /// <summary>
        /// Uses the same key as Greet but looks it up in Mores, which has fewer entries, so this
        /// can be null where Greet returns a line.
        /// </summary>
        internal static string More(NpcActor actor)
        {
            return Pick(Mores, State(actor));
        }

        /// <summary>
        /// Uses neither an actor nor a stage, so a caller can produce a thank-you line regardless
        /// of what State would currently report.
        /// </summary>
        internal static string Thanks()
        {
            return Pick(Greets, "saved");
        }

        /// <summary>
        /// Puts all table lookups in one place. A null state, a missing key and an empty array all
        /// give null, so callers handle every form of "nothing to say" with one check.
        /// </summary>
        static string Pick(Dictionary<string, string[]> from, string state)
        {
            string[] lines;
            // The null check must come first, because TryGetValue on a Dictionary throws when
            // given a null key.
            if (state == null || !from.TryGetValue(state, out lines) || lines.Length == 0)
                return null;
            // UnityEngine.Random.Range with int arguments excludes the upper bound, so for the
            // five "saved" greetings the index is 0 to 4 and never reaches Length. The chosen
            // entry goes through Lang.T before it is returned.
            return Lang.T(lines[UnityEngine.Random.Range(0, lines.Length)]);
        }
    }
}
