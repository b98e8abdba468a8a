/*
 * Picks and plays short two-person exchanges between settler NPCs, and single muttered lines, from
 * a built-in table plus optional chatter*.txt files that are parsed once into a shared dictionary.
 * Tick calls Start, which checks the opener's cooldowns, nearby quiet zones and state, finds the
 * nearest suitable partner and rolls a chance. Start then picks a recently unused chat whose
 * conditions hold and runs the Talk coroutine, which voices the lines in turn. Shared static maps
 * record who is mid-chat (Talking), who is resting (Rest), where recent chats quieted the area
 * (Hush) and which chats were used lately, so pairs, neighbours and repeats are spaced out. Mutter
 * and MutterOnce voice one line of a "say" kind, mixing in phrases composed by NpcPhrases.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace WeldaVex
{
    // Розмови поселенців: двоє поруч — біля вогню, за столом або без справи — можуть
    // обмінятися кількома репліками по черзі. Це розмова, а не одна репліка. І — тільки вдвох.
    internal static class NpcChatter
    {
        /// <summary>
        /// One exchange. In Talk the opener speaks the even indexes of Said and the partner the odd
        /// ones.
        /// </summary>
        private sealed class Chat
        {
            public string[] Said;
            /// <summary>
            /// Conditions from the "?" line before the exchange, or null when it had none.
            /// </summary>
            public List<Cond> When;
        }

        /// <summary>
        /// All text filed under one key: Talks is filled from "[chat ...]" sections and One from
        /// "[say ...]" sections, and the key prefix follows the section type.
        /// </summary>
        private sealed class Lines
        {
            public readonly List<Chat> Talks = new List<Chat>();
            public readonly List<string> One = new List<string>();
        }

        /// <summary>
        /// Format read by Parse: a "[chat kind]" or "[say kind]" header opens a section. In chat
        /// sections each exchange is a run of "- " lines ended by a blank line, optionally preceded
        /// by one "? conditions" line. Say sections hold one line per entry. Repeated headers such
        /// as "[chat table]" add to the same section instead of replacing it.
        /// </summary>
        private static readonly string Builtin = "[chat table]\n"
            + "? folk cook\n"
            + "- Хто це смажив?\n"
            + "- Кухар.\n"
            + "- Передай йому, що м'ясо ще пручалося.\n"
            + "\n"
            + "- Знову риба.\n"
            + "- Учора теж була риба.\n"
            + "- То це та сама?\n"
            + "\n"
            + "- Смачно.\n"
            + "- Ти завжди так кажеш.\n"
            + "- Бо мені завжди мало.\n"
            + "\n"
            + "- Хліб сьогодні м'який.\n"
            + "- Бо хтось нарешті дров у піч підклав.\n"
            + "\n"
            + "- Їж повільніше, ніхто не забере.\n"
            + "- У мене вже пів шматка кудись зникло.\n"
            + "\n"
            + "- Як думаєш, Одін теж отак сидить і їсть?\n"
            + "- Він тільки п'є. А м'ясо віддає вовкам.\n"
            + "- Тоді нам ще пощастило.\n"
            + "\n"
            + "- Добре, що є що їсти.\n"
            + "- Добре, що є з ким.\n"
            + "\n"
            + "- Завтра знову на роботу.\n"
            + "- Не нагадуй, бо шматок у горлі стане.\n"
            + "\n"
            + "? folk cook\n"
            + "- Скажи кухарю, що солі мало.\n"
            + "- От піди й скажи, у нього ніж.\n"
            + "\n"
            + "- Мій дід колись цілого кабана з'їв.\n"
            + "- Сам?\n"
            + "- З друзями. Але найбільше — дід.\n"
            + "\n"
            + "- Чуєш уночі вовків?\n"
            + "- Чую. А мені здавалося, що то ти хропеш.\n"
            + "\n"
            + "- Що там у казані?\n"
            + "- Краще не питай. Їж, поки тепле.\n"
            + "\n"
            + "[chat fire]\n"
            + "- Тепло.\n"
            + "- Ага.\n"
            + "- Отак би й сидіти до весни.\n"
            + "\n"
            + "- Бачиш іскри? Кажуть, то душі полеглих летять до Вальгалли.\n"
            + "- То чого вони гаснуть?\n"
            + "- Не всі долітають.\n"
            + "\n"
            + "- Розкажи щось.\n"
            + "- Жив собі троль.\n"
            + "- І що?\n"
            + "- Досі живе. За отим пагорбом.\n"
            + "\n"
            + "? night, weather clear\n"
            + "- Зорі сьогодні ясні.\n"
            + "- Отже, завтра буде холодно.\n"
            + "\n"
            + "- Чуєш, як дрова тріщать?\n"
            + "- Чую. Сирі хтось приніс.\n"
            + "\n"
            + "- Драконицю колись бачити доводилось?\n"
            + "- Раз. Більше не хочу.\n"
            + "\n"
            + "- Добре, що в нас є дах.\n"
            + "- І вогонь.\n"
            + "- І ліжко. Ліжко — головне.\n"
            + "\n"
            + "- Як твоя спина?\n"
            + "- Як у старого віслюка. А твоя?\n"
            + "- Як у віслюка, якого той віслюк возив.\n"
            + "\n"
            + "- Знаєш, чому ворони кружляють над базою?\n"
            + "- Чому?\n"
            + "- Рахують нас. Про всяк випадок.\n"
            + "\n"
            + "? !raid\n"
            + "- Тихо сьогодні.\n"
            + "- Не кажи вголос, бо почують.\n"
            + "\n"
            + "[say hungry]\n"
            + "Шлунок бурчить, як троль у печері.\n"
            + "Поїсти б…\n"
            + "Хоч би сухарик якийсь.\n"
            + "Коли вже вечеря?\n"
            + "На порожній шлунок і сокира важча.\n"
            + "[say starving]\n"
            + "Ноги не тримають — їсти нема чого.\n"
            + "Я так довго не протягну.\n"
            + "Без їжі не працюю. Пробач.\n"
            + "Ще день без хліба — і піду звідси.\n"
            + "[say nofood]\n"
            + "Комора порожня… Хто з'їв усе готове?\n"
            + "Нема готової їжі. Розпаліть хтось піч!\n"
            + "Їдальня є, а їсти нема чого.\n"
            + "[say meal]\n"
            + "О, оце діло.\n"
            + "Ну нарешті.\n"
            + "Смачного всім.\n"
            + "[say need_surrounded]\n"
            + "Допоможіть! Хто-небудь!\n"
            + "Відійдіть від мене, тварюки!\n"
            + "Я тут! Сюди!\n"
            + "[say need_captive]\n"
            + "Розв'яжіть мене, благаю!\n"
            + "Вони мене з'їсти хочуть, чи що?\n"
            + "Хто там? Допоможи!\n"
            + "[say need_hungry]\n"
            + "Хоч шматочок хліба…\n"
            + "Три дні нічого не їв|їла.\n"
            + "Ноги не несуть…\n"
            + "[say need_wounded]\n"
            + "Ох… болить…\n"
            + "Меду б… лікувального…\n"
            + "Не підходьте… я ще живий|жива…\n"
            + "[say need_lost]\n"
            + "Де ж моя річ… без неї мені кінець.\n"
            + "Вони там, біля неї. Сам|Сама не піду.\n"
            + "Поможи, га? Я віддячу.\n"
            + "[say need_freezing]\n"
            + "Х-холодно… пальців не чую.\n"
            + "Вогню б… хоч трішки вогню.\n"
            + "Зуби цокочуть так, що вовки чують.\n"
            + "[say need_chased]\n"
            + "Рятуй! Вони за мною!\n"
            + "Біжу до тебе — не кидай!\n"
            + "Швидше, вони близько!\n"
            + "[say need_giant]\n"
            + "Не ворушись… воно дивиться.\n"
            + "Воно мене стереже, як здобич.\n"
            + "Хто-небудь, допоможіть!\n"
            + "[say need_astray]\n"
            + "Ге-ей! Є тут хтось?\n"
            + "Я тут! Тут!\n"
            + "Де я взагалі?..\n"
            + "Аго-ов!\n"
            + "[say need_ambush]\n"
            + "Допоможіть… я поранений|поранена…\n"
            + "Сюди… будь ласка…\n"
            + "Не залишай мене тут…\n"
            + "[say saved]\n"
            + "Дякую! Я вже думав|думала — все.\n"
            + "Живий|Жива! Боги, живий|жива!\n"
            + "Я твій|твоя боржник|боржниця.\n"
            + "[say mend]\n"
            + "Хто ж так стіни б'є…\n"
            + "Залатаємо — буде як нове.\n"
            + "Де два цвяхи, там і третій.\n"
            + "От і ціле. Ну, майже.\n"
            + "[say tend_beast]\n"
            + "На, їж, бо зовсім схуд.\n"
            + "Не кусайся, я ж із добром.\n"
            + "Годуєш їх, годуєш — а вони все одно дивляться, ніби ти винен.\n"
            + "[say tend_ravens]\n"
            + "Тримайте, чорні. Тільки не бийтеся.\n"
            + "Це Муніну м'ясо, а Хугіну — ягоди. Знаю, знаю.\n"
            + "Ворони в годівниці — ворони не на голові.\n"
            + "[say wash]\n"
            + "Брр, холодна!\n"
            + "От тепер можна й до людей.\n"
            + "Змити б іще й утому…\n"
            + "Ох, хороша вода.\n"
            + "[chat any]\n"
            + "- {@chat_open}\n"
            + "- {@chat_reply}\n"
            + "\n"
            + "- {@chat_open}\n"
            + "- {@chat_reply}\n"
            + "- {@chat_reply}\n"
            + "\n"
            + "[chat meet]\n"
            + "- Як воно?\n"
            + "- Та живемо.\n"
            + "- Ну й добре.\n"
            + "\n"
            + "- Дим над пагорбом помітно?\n"
            + "- Помітно. Хтось смолу варить.\n"
            + "- Або троль обідає.\n"
            + "\n"
            + "- Знову ти.\n"
            + "- Знову я.\n"
            + "- Ну то йди вже своєю дорогою.\n"
            + "\n"
            + "- Що нового?\n"
            + "- Курка втекла.\n"
            + "- У нас нема курей.\n"
            + "- От і я про те.\n"
            + "\n"
            + "- А ворони сьогодні тихі.\n"
            + "- Не наврочи.\n"
            + "\n"
            + "? weather clear\n"
            + "- Погода яка!\n"
            + "- Яка?\n"
            + "- Отака.\n"
            + "\n"
            + "- Ти куди?\n"
            + "- Туди.\n"
            + "- А я звідти. Нічого там цікавого.\n"
            + "\n"
            + "- Ложки моєї ніхто не бачив?\n"
            + "- Бачили. Учора. У тебе в руці.\n"
            + "\n"
            + "- Дерева ще рубати й рубати.\n"
            + "- Дерева не закінчуються. На відміну від нас.\n"
            + "\n"
            + "[say leave]\n"
            + "Не годуєте — піду туди, де годують. Бувайте.\n"
            + "Голодним не наробишся. Прощавайте.\n"
            + "Без їжі я тут не житиму. Шукайте іншого дурня.\n"
            + "Піду, поки ще ноги носять.\n"
            + "Тут, видно, людей не годують. Бувайте здорові.\n"
            + "[chat table]\n"
            + "- Хто сьогодні мив миски?\n"
            + "- Ніхто.\n"
            + "- То чому вони чисті?\n"
            + "- Ворони вилизали.\n"
            + "\n"
            + "- Передай сіль.\n"
            + "- Нема солі.\n"
            + "- То передай хоч ложку, буду вдавати.\n"
            + "\n"
            + "- Ти чого не їси?\n"
            + "- Думаю.\n"
            + "- Про що?\n"
            + "- Чи буде добавка.\n"
            + "\n"
            + "- Колись я їв|їла пиріг із журавлиною.\n"
            + "- І що?\n"
            + "- Нічого. Просто згадалось.\n"
            + "\n"
            + "- Цей хліб твердий, як щит.\n"
            + "- Зате до завтра не зіпсується.\n"
            + "\n"
            + "- Добре, коли є стіл.\n"
            + "- І лава.\n"
            + "- І той, хто все це збудував.\n"
            + "\n"
            + "- Мед є?\n"
            + "- Є. Тільки його бджоли не віддають.\n"
            + "\n"
            + "- Сьогодні м'ясо, завтра м'ясо…\n"
            + "- Не скаржся. Позавчора не було нічого.\n"
            + "\n"
            + "- Хто останній — той прибирає.\n"
            + "- То я ще посиджу. Повільно.\n"
            + "\n"
            + "- Їси, як троль.\n"
            + "- Дякую.\n"
            + "- То не комплімент.\n"
            + "- Для троля — комплімент.\n"
            + "\n"
            + "- Чуєш, а хто перший сів за цей стіл?\n"
            + "- Не знаю. Але місце біля вогню — моє.\n"
            + "\n"
            + "- Ти щось сьогодні все мовчиш.\n"
            + "- Їм.\n"
            + "- А, ну тоді добре.\n"
            + "\n"
            + "[chat fire]\n"
            + "? night\n"
            + "- Чуєш, як ліс дихає вночі?\n"
            + "- Чую. Краще б він спав.\n"
            + "\n"
            + "- Колись я бачив|бачила, як падає зоря.\n"
            + "- І яке бажання?\n"
            + "- Щоб не впала на мене.\n"
            + "\n"
            + "- Вогонь сьогодні неспокійний.\n"
            + "- Це вітер.\n"
            + "- Або хтось думає про нас.\n"
            + "\n"
            + "- Як гадаєш, звідки ми тут?\n"
            + "- Валькірії принесли.\n"
            + "- А звідки вони нас узяли?\n"
            + "- Не питай того, на що нема відповіді.\n"
            + "\n"
            + "- Заспівай щось.\n"
            + "- Не вмію.\n"
            + "- То тим смішніше буде.\n"
            + "\n"
            + "- Я вчора знову чув|чула той голос уві сні.\n"
            + "- Який?\n"
            + "- Той, що каже: можна все забути й відпочити.\n"
            + "- Не слухай. Тримайся за те, що маєш.\n"
            + "\n"
            + "? weather clear\n"
            + "- Дим іде прямо вгору.\n"
            + "- Отже, завтра ясно.\n"
            + "- Або що вітру нема.\n"
            + "- Ну так, я ж і кажу.\n"
            + "\n"
            + "- Мені тут подобається.\n"
            + "- Мені теж.\n"
            + "- Тільки не кажи нікому, а то ще більше роботи дадуть.\n"
            + "\n"
            + "- Пам'ятаєш, як ми тут уперше сіли?\n"
            + "- Ага. Тоді й вогню путнього не було.\n"
            + "\n"
            + "- Подай поліно.\n"
            + "- Та дотягнися вже.\n"
            + "- Ти ближче.\n"
            + "- А в тебе ноги молодші.\n"
            + "\n"
            + "? night\n"
            + "- Знаєш, що найкраще в ночі?\n"
            + "- Що?\n"
            + "- Що вона закінчується.\n"
            + "\n"
            + "- Цікаво, чи ворони мерзнуть.\n"
            + "- У них пір'я.\n"
            + "- У мене теж шуба, а я мерзну.\n"
            + "\n"
            + "[chat meet]\n"
            + "- Куди йдеш?\n"
            + "- По дрова.\n"
            + "- І я.\n"
            + "- То чого ми стоїмо?\n"
            + "\n"
            + "- Кабана біля паркану бачили?\n"
            + "- Бачив|Бачила. Він мене теж.\n"
            + "\n"
            + "? daypart morning\n"
            + "- Ти сьогодні ранній птах.\n"
            + "- Не спалося.\n"
            + "- Мені теж. То хтось хропів.\n"
            + "\n"
            + "- О, ти тут.\n"
            + "- А де мені ще бути?\n"
            + "- Та мало де. Світ великий.\n"
            + "\n"
            + "- Новину чули?\n"
            + "- Яку?\n"
            + "- Нема новин.\n"
            + "- Ну й добре.\n"
            + "\n"
            + "? daypart day\n"
            + "- Гарний ранок.\n"
            + "- Вже обід.\n"
            + "- То гарний обід.\n"
            + "\n"
            + "- Мою сокиру ніхто не брав?\n"
            + "- Ніхто. Вона там, де ти її завжди лишаєш.\n"
            + "- А де я її лишаю?\n"
            + "- Отож.\n"
            + "\n"
            + "- Глянь, ворон на даху.\n"
            + "- Рахує нас.\n"
            + "- Всі на місці?\n"
            + "- Здається, так.\n"
            + "\n"
            + "- Що, втома?\n"
            + "- Ні.\n"
            + "- А чого сидиш?\n"
            + "- Відпочиваю від того, що не втомився|втомилась.\n"
            + "\n"
            + "- Що робиш?\n"
            + "- Думаю.\n"
            + "- Про що?\n"
            + "- Про те, чи не піти мені робити щось.\n"
            + "- І?\n"
            + "- Ще думаю.\n"
            + "\n"
            + "? day, weather clear\n"
            + "- Небо сьогодні яке синє.\n"
            + "- Як очі валькірії.\n"
            + "- Звідки знаєш?\n"
            + "- Так кажуть.\n"
            + "\n"
            + "? weather clear\n"
            + "- Чого ти сьогодні хмуришся?\n"
            + "- Погода.\n"
            + "- Та гарна ж погода.\n"
            + "- От це й гнітить.\n"
            + "\n"
            + "[chat any]\n"
            + "- {@q_sleep}\n"
            + "- {@a_sleep}\n"
            + "\n"
            + "- {@q_food}\n"
            + "- {@a_food}\n"
            + "\n"
            + "- {@q_food}\n"
            + "- {@a_food}\n"
            + "- {@chat_reply}\n"
            + "\n"
            + "- {@q_work}\n"
            + "- {@a_work}\n"
            + "\n"
            + "- {@q_weather}\n"
            + "- {@a_weather}\n"
            + "\n"
            + "- {@q_ravens}\n"
            + "- {@a_ravens}\n"
            + "\n"
            + "- {@q_ravens}\n"
            + "- {@a_ravens}\n"
            + "- {@chat_reply}\n"
            + "\n"
            + "- {@q_home}\n"
            + "- {@a_home}\n"
            + "\n"
            + "- {@q_home}\n"
            + "- {@a_home}\n"
            + "- {@chat_reply}\n"
            + "\n"
            + "[say starving]\n"
            + "Перед очима темніє… їсти б.\n"
            + "Я скоро й кору гризтиму.\n"
            + "Ну хоч щось! Хоч кістку!\n"
            + "Не працюється на голодний шлунок. Ніяк.\n"
            + "[say nofood]\n"
            + "Відкрив|Відкрила скриню — а там вітер.\n"
            + "Хто знову все поїв? Хоч крихту б лишили.\n"
            + "Казан пустий, комора пуста. І шлунок теж.\n"
            + "Наготуйте хтось їжі, бо ми тут ноги простягнемо.\n"
            + "[say meal]\n"
            + "Тепле! Нарешті тепле.\n"
            + "От за це я й люблю цю оселю.\n"
            + "Смачно. Хто готував — тому шана.\n"
            + "Їмо, поки не охололо.\n"
            + "[say saved]\n"
            + "Ти прийш{ов|ла}… а я вже й не чекав|чекала.\n"
            + "Дякую. Боги свідки — не забуду.\n"
            + "Я живий|жива завдяки тобі.\n"
            + "[say tend_beast]\n"
            + "Хороший, хороший… тільки не дихай на мене.\n"
            + "Їж, поки дають. Я теж так живу.\n"
            + "Ну от, ситий — і вже не такий страшний.\n"
            + "[say tend_ravens]\n"
            + "Ось вам, чорні. Тільки не кажіть Одіну, що я жадібний|жадібна.\n"
            + "Їжте, птахи. І за мною приглядайте.\n"
            + "Годівниця повна — ворони щасливі. Наче.\n"
            + "[say wash]\n"
            + "Ух, аж дух перехопило!\n"
            + "От тепер я людина. Майже.\n"
            + "Вода холодна, а на душі тепло.\n"
            + "[say mend]\n"
            + "Тук-тук — і як нове.\n"
            + "Ще одна латка — і хата вічна.\n"
            + "Лагоджу, лагоджу… Хто ж її так б'є?\n"
            + "[chat quarrel]\n"
            + "- Хто з'їв останню рибу?\n"
            + "- Я. А що?\n"
            + "- Нічого. Я просто з ранку не їв|їла.\n"
            + "\n"
            + "- Ти знову на моєму місці.\n"
            + "- Тут не написано, чиє.\n"
            + "- Тепер буде написано. Сокирою.\n"
            + "\n"
            + "- Може, хоч раз до роботи візьмешся?\n"
            + "- Я свою роботу знаю.\n"
            + "- Знаєш. Тільки не робиш.\n"
            + "\n"
            + "- Не дивись на мене так.\n"
            + "- А як на тебе дивитися?\n"
            + "- Ніяк. Дивись у свою миску.\n"
            + "\n"
            + "- Знову хропіння всю ніч.\n"
            + "- Це не я.\n"
            + "- А хто? Троль під ліжком?\n"
            + "\n"
            + "- Де моя ложка?\n"
            + "- Звідки мені знати?\n"
            + "- Бо вона в тебе в руці.\n"
            + "\n"
            + "- Тобі заплатили, а мені — дулю.\n"
            + "- Отже, краще працюю.\n"
            + "- Отже, краще підлизуєшся.\n"
            + "\n"
            + "- Коли лізли сірі, тебе ніде не було видно.\n"
            + "- Я… стеріг|стерегла комору.\n"
            + "- Під бочкою, ага.\n"
            + "\n"
            + "- Ще слово — і я пересяду.\n"
            + "- То пересідай.\n"
            + "- …Не дочекаєшся.\n"
            + "\n"
            + "- Ти завжди все знаєш краще.\n"
            + "- Бо так воно і є.\n"
            + "- От тому з тобою й важко.\n"
            + "\n"
            + "[chat table]\n"
            + "- {@q_food}\n"
            + "- {@a_food}\n"
            + "\n"
            + "- {@q_food}\n"
            + "- {@a_food}\n"
            + "- {@chat_reply}\n"
            + "\n"
            + "[chat fire]\n"
            + "- {@q_sleep}\n"
            + "- {@a_sleep}\n"
            + "\n"
            + "? daypart evening\n"
            + "- {@chat_open}\n"
            + "- {@chat_reply}\n"
            + "- {@chat_reply}\n"
            + "\n"
            + "[chat any]\n"
            + "- {@q_work}\n"
            + "- {@a_work}\n"
            + "\n"
            + "? !weather clear\n"
            + "- {@q_weather}\n"
            + "- {@a_weather}\n"
            + "\n"
            + "- {@q_ravens}\n"
            + "- {@a_ravens}\n"
            + "\n"
            + "- {@q_home}\n"
            + "- {@a_home}\n"
            + "- {@chat_reply}\n"
            + "\n"
            + "? npcremembers tale_gate\n"
            + "- {@с_розмова_брама}\n"
            + "- {@chat_reply}\n"
            + "\n"
            + "? npcremembers tale_blue_fire\n"
            + "- {@с_розмова_вогонь}\n"
            + "- {@chat_reply}\n"
            + "\n"
            + "? npcremembers tale_first_heart\n"
            + "- {@с_розмова_серце}\n"
            + "- {@chat_reply}\n"
            + "\n";

        /// <summary>
        /// Maps a full key ("chat table", "say meal") to its lines; null until the first Of call,
        /// and again after Reload.
        /// </summary>
        private static Dictionary<string, Lines> _all;
        /// <summary>
        /// Range in seconds, drawn per chat, added after a chat's planned end before either speaker
        /// may open another.
        /// </summary>
        internal static float RestFrom = 60f;
        internal static float RestTo = 120f;
        /// <summary>
        /// Seconds after a chat's planned end during which no chat starts within FloorRadius of
        /// where it began.
        /// </summary>
        internal static float RingQuiet = 30f;
        /// <summary>
        /// Actor to the time its post-chat rest ends; read by Resting.
        /// </summary>
        private static readonly Dictionary<NpcActor, float> Rest = new Dictionary<NpcActor, float>();
        /// <summary>
        /// Chat start positions paired with the time their quiet ends; Hushed prunes expired
        /// entries.
        /// </summary>
        private static readonly List<KeyValuePair<Vector3, float>> Hush = new List<KeyValuePair<Vector3, float>>();
        /// <summary>
        /// Quarrel chance when either side's attitude to the other is at or below -15; SpatLow is
        /// the chance when the pair is ill-matched and both are in low mood.
        /// </summary>
        internal static float SpatCold = 0.5f;
        internal static float SpatLow = 0.35f;
        /// <summary>
        /// Thresholds for that second case: Fit below 25 and each Mood below 40.
        /// </summary>
        internal static float IllMatched = 25f;
        internal static float LowMood = 40f;
        /// <summary>
        /// Actor to the time its MutterOnce cooldown ends.
        /// </summary>
        private static readonly Dictionary<NpcActor, float> Said = new Dictionary<NpcActor, float>();
        /// <summary>
        /// Unforced chats start only with a player within this many metres of the opener.
        /// </summary>
        private const float Earshot = 25f;

        /// <summary>
        /// Chats picked recently, across all pools; Pick keeps at most half of any pool it draws
        /// from in here.
        /// </summary>
        private static readonly List<Chat> Lately = new List<Chat>();
        /// <summary>
        /// Chance that Pick draws from chats with "{@" tokens when the fresh candidates hold both
        /// kinds.
        /// </summary>
        internal static float MadeFirst = 0.6f;

        /// <summary>
        /// Actor to the time its current chat is planned to end. Busy compares times, so entries
        /// stop counting once past, even if Talk never removes them.
        /// </summary>
        private static readonly Dictionary<NpcActor, float> Talking = new Dictionary<NpcActor, float>();
        /// <summary>
        /// Attitude amount each partner gets toward the other after a friendly chat.
        /// </summary>
        internal static float TalkWarms = 3f;

        /// <summary>
        /// Forces a rebuild on next use. Lately is cleared too, because it holds Chat objects from
        /// the old tables that no new pool would contain.
        /// </summary>
        internal static void Reload() { _all = null; Lately.Clear(); }

        /// <summary>
        /// Looks up a full key such as "chat fire", loading the tables on first use; unknown keys
        /// give null, which callers treat as having no lines.
        /// </summary>
        private static Lines Of(string kind)
        {
            if (_all == null) Load();
            Lines l;
            return _all.TryGetValue(kind, out l) ? l : null;
        }

        /// <summary>
        /// Builtin is parsed first, then each chatter*.txt file. Parse appends to existing keys, so
        /// files add chats to the built-in ones rather than replacing them. A file that throws is
        /// logged and skipped, but whatever it parsed before the exception stays.
        /// </summary>
        private static void Load()
        {
            NpcTalk.Register();
            _all = new Dictionary<string, Lines>();
            Parse(Builtin);
            if (RavenLooks.FromFiles && Directory.Exists(NpcTalk.Dir))
                foreach (string path in Directory.GetFiles(NpcTalk.Dir, "chatter*.txt"))
                    try { Parse(File.ReadAllText(path, Encoding.UTF8)); }
                    catch (Exception e) { Npcs.Log("chatter file " + path + ": " + e.Message); }
        }

        /// <summary>
        /// Line-based parser. cur is the section being filled; it is null before the first header
        /// or after a bad one, and then lines are skipped. talk collects the exchange in progress
        /// and when holds its conditions.
        /// </summary>
        private static void Parse(string text)
        {
            Lines cur = null;
            bool chat = false;                          // chat, а не say
            List<string> talk = new List<string>();
            List<Cond> when = null;
            // Closes the exchange in progress into cur and resets when, so a "?" line applies to
            // one exchange only. An empty exchange is dropped, so consecutive blank lines are
            // harmless.
            Action flush = () =>
            {
                if (cur != null && talk.Count > 0)
                    cur.Talks.Add(new Chat { Said = talk.ToArray(), When = when });
                talk.Clear();
                when = null;
            };
            foreach (string raw in text.Split('\n'))
            {
                // Trimming also removes a trailing '\r' from CRLF files, since only '\n' is split
                // on.
                string ln = raw.Trim();
                // "#" lines are skipped without ending an exchange.
                if (ln.StartsWith("#")) continue;

                if (ln.StartsWith("[") && ln.EndsWith("]"))
                {
                    // Flushing before cur changes sends the pending exchange to the old section.
                    flush();
                    // "[chat fire]" gives ["chat", "fire"]; words after the second are ignored.
                    string[] p = ln.Substring(1, ln.Length - 2).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    // A header with fewer than two words, such as "[chat]", turns off reading
                    // until the next valid header.
                    if (p.Length < 2) { cur = null; continue; }
                    // Any first word other than "chat" counts as say, so "[talk x]" files under
                    // "say x".
                    chat = p[0] == "chat";
                    string key = (chat ? "chat " : "say ") + p[1];
                    // Reusing an existing section is what merges repeated headers and later files.
                    if (!_all.TryGetValue(key, out cur)) _all[key] = cur = new Lines();
                    continue;
                }
                if (cur == null) continue;

                // A blank line ends an exchange in chat sections and is ignored in say sections.
                if (ln.Length == 0) { if (chat) flush(); continue; }

                // Only chat sections read conditions; in a say section a "?" line is stored as an
                // ordinary line. Conditions attach at flush, so a "?" line placed mid-exchange
                // still covers all of it, and a second one replaces the first.
                if (chat && ln.StartsWith("?"))
                {
                    List<string> notes = new List<string>();
                    // Problems reported into notes are logged, and loading carries on.
                    when = StoryCond.Parse(ln.Substring(1).Trim(), notes);
                    foreach (string n in notes) Npcs.Log("chatter «" + ln + "»: " + n);
                }
                else if (chat) talk.Add(ln.StartsWith("-") ? ln.Substring(1).Trim() : ln);
                else cur.One.Add(ln);
            }
            // Closes an exchange at the end of the text that has no trailing blank line.
            flush();
        }

        /// <summary>
        /// Speaks unasked by default, which also requires a free floor.
        /// </summary>
        internal static void Mutter(NpcActor a, string kind) => Mutter(a, kind, NpcActor.Voice.Unasked);
        internal static void Mutter(NpcActor a, string kind, NpcActor.Voice how)
        {
            // Stays silent while in a chat or when NpcVoice reports the voice is not free.
            if (a == null || Busy(a) || !NpcVoice.Free(a)) return;
            // Only unasked lines wait for FloorFree at this spot; other Voice values skip this
            // check.
            if (how == NpcActor.Voice.Unasked && !NpcActor.FloorFree(a.transform.position, a, null)) return;
            Lines l = Of("say " + kind);
            bool canBuild = NpcPhrases.Has(a, kind);
            Player near = Player.GetClosestPlayer(a.transform.position, 20f);
            // A composed phrase is tried when the table has no lines, and otherwise half the time.
            // If composing yields nothing, the table line below is used instead.
            if (canBuild && (l == null || l.One.Count == 0 || UnityEngine.Random.value < 0.5f))
                { string own = NpcPhrases.Compose(a, kind, near);
                  if (!string.IsNullOrEmpty(own)) { a.Say(own, null, how); return; } }
            // A random table line goes through Lang.TP, then NpcPhrases.Inline with the nearest
            // player within 20 m (possibly none), then a.Form. OwnWordsOnly actors never use table
            // lines, so without a composed phrase they say nothing.
            if (l != null && l.One.Count > 0 && !NpcVoice.OwnWordsOnly(a))
                a.Say(a.Form(NpcPhrases.Inline(a, Lang.TP(l.One[UnityEngine.Random.Range(0, l.One.Count)]), near)), null, how);
        }

        /// <summary>
        /// At most one attempt per actor every 300 seconds. The cooldown is set before Mutter runs,
        /// so it applies even when Mutter stays silent.
        /// </summary>
        internal static void MutterOnce(NpcActor a, string kind)
        {
            if (a == null) return;
            float then;
            if (Said.TryGetValue(a, out then) && Time.time < then) return;
            // Once more than 64 actors are stored, the map is emptied, so every actor may mutter
            // again at once.
            if (Said.Count > 64) Said.Clear();
            Said[a] = Time.time + 300f;
            Mutter(a, kind);
        }

        private static bool Busy(NpcActor a)
        {
            float till;
            return Talking.TryGetValue(a, out till) && Time.time < till;
        }

        private static bool Resting(NpcActor a)
        {
            float till;
            return Rest.TryGetValue(a, out till) && Time.time < till;
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not skip the next entry. Expired zones are removed as
        /// it goes, and it returns true when at lies within FloorRadius of a live zone.
        /// </summary>
        private static bool Hushed(Vector3 at)
        {
            float r = NpcActor.FloorRadius * NpcActor.FloorRadius;
            for (int i = Hush.Count - 1; i >= 0; i--)
            {
                if (Hush[i].Value < Time.time) { Hush.RemoveAt(i); continue; }
                if ((Hush[i].Key - at).sqrMagnitude < r) return true;
            }
            return false;
        }

        internal static bool IsTalking(NpcActor a) { return a != null && Busy(a); }

        /// <summary>
        /// Periodic attempt per resident, with every random and proximity gate applied.
        /// </summary>
        internal static void Tick(NpcResident r) { Start(r, false); }

        /// <summary>
        /// Returns a status text. It fails for actors this game does not own, and clears the
        /// opener's Talking mark first so a stale chat cannot block it; partners must still not be
        /// Busy.
        /// </summary>
        internal static string Force(NpcResident r)
        {
            if (r == null || r.Actor == null || !r.Actor.Owned) return "Його веде інша гра.";
            Talking.Remove(r.Actor);
            return Start(r, true) ? "Заговорили." : "Нема з ким (мешканець поруч, до 6 м, вільний від розмови).";
        }

        /// <summary>
        /// Returns true once a chat has started. With force, the rest, hush, state, player, floor,
        /// ordering and chance checks are skipped and the reach grows to 6 m.
        /// </summary>
        private static bool Start(NpcResident r, bool force)
        {
            NpcActor a = r.Actor;
            NpcMind m = r.Mind;
            if (a == null || m == null || Busy(a) || (!force && !NpcVoice.Free(a))) return false;
            if (!force) { if (Resting(a) || Hushed(a.transform.position)) return false; }

            // fire means seated anywhere, fireside or table; Talk tells the two apart later.
            bool fire = m.SeatedNow;
            // An opener who is not seated must be at leisure and wandering or idle.
            if (!force && !fire && !AtEase(m)) return false;
            if (!force && Player.GetClosestPlayer(a.transform.position, Earshot) == null) return false;

            // Reach in metres: 6 forced, 5 seated, 4 standing. It is compared squared, so best
            // starts at 25 when seated.
            float reach = force ? 6f : (fire ? 5f : 4f);
            NpcActor partner = null;
            float best = reach * reach;
            foreach (NpcActor o in NpcActor.Live)
            {
                // The partner must be another resident with a mind, not already in a chat.
                if (o == null || o == a || o.Mind == null || Busy(o) || !NpcResident.Is(o)) continue;
                if (!force && (!NpcVoice.Free(o) || Resting(o))) continue;
                if (!force)
                {
                    // The partner must match the opener's state: both seated, or both at ease with
                    // the partner owned here.
                    bool oFire = fire ? o.Mind.SeatedNow : (AtEase(o.Mind) && o.Owned);
                    if (!oFire) continue;
                }
                float d = (o.transform.position - a.transform.position).sqrMagnitude;
                if (d < best) { best = d; partner = o; }
            }
            if (partner == null) return false;
            // The final FloorFree check treats the chosen partner as part of the conversation.
            if (!force && !NpcActor.FloorFree(a.transform.position, a, partner)) return false;

            // A forced chat counts as seated only if both are seated; otherwise it becomes a
            // standing "meet" chat.
            if (force) fire = fire && partner.Mind.SeatedNow;
            else
            {
                // Both members of a pair run Tick. Only the one First ranks lower may open, so the
                // pair never starts the same chat twice.
                if (!First(a, partner)) return false;
                // Example: Chatty 0.5 and 0.4 while seated gives 0.9 × 0.3 = 0.27, or 0.405 if
                // either has the оповідач fact. A chance at or above 1 always passes.
                float chance = (NpcPersona.Of(a).Chatty + NpcPersona.Of(partner).Chatty) * (fire ? 0.3f : 0.15f);
                if (NpcBackstory.Fact(a, "оповідач") || NpcBackstory.Fact(partner, "оповідач")) chance *= 1.5f;
                if (UnityEngine.Random.value > chance) return false;
            }

            // Standing gives "meet", seated with either at a table gives "table", and otherwise
            // "fire".
            string kind = !fire ? "meet"
                : (m.AtTable || partner.Mind.AtTable) ? "table" : "fire";

            List<Chat> pool = new List<Chat>();
            bool quarrel = Spat(a, partner);
            // Quarrel chats come only from "chat quarrel". If none pass their conditions, the chat
            // falls back to a friendly one and the quarrel flag is cleared.
            if (quarrel) Fitting(pool, "chat quarrel", a);
            // The friendly pool mixes the specific kind with "chat any".
            if (pool.Count == 0) { quarrel = false; Fitting(pool, "chat " + kind, a); Fitting(pool, "chat any", a); }
            if (pool.Count == 0) return false;
            string[] said = Pick(pool).Said;
            // Once more than 64 entries are stored, the map is emptied, which also forgets chats
            // still running.
            if (Talking.Count > 64) Talking.Clear();
            // Planned length is 6 s per line plus 4, so 3 lines give Time.time + 22. Talk may
            // finish earlier or later; Busy goes by this time.
            float until = Time.time + 6f * said.Length + 4f;
            Talking[a] = Talking[partner] = until;
            if (Rest.Count > 64) Rest.Clear();
            // Rest counts from the planned end. A 3-line chat with the 60–120 range keeps both
            // from opening another for 82–142 s from now.
            float quietTill = until + UnityEngine.Random.Range(RestFrom, RestTo);
            Rest[a] = Rest[partner] = quietTill;
            // The hush zone is centred on the opener and lasts until 30 s after the planned end;
            // while 32 zones are stored, no new one is added.
            if (Hush.Count < 32) Hush.Add(new KeyValuePair<Vector3, float>(a.transform.position, until + RingQuiet));
            // Standing partners are halted and turned toward each other for the planned length;
            // seated ones stay seated.
            if (!fire) { Stop(a, partner, until); Stop(partner, a, until); }
            // The coroutine runs on the resident's component and stops if that object is destroyed
            // or deactivated; the Talking and Rest times still run out by themselves.
            r.StartCoroutine(Talk(a, partner, said, fire));
            Npcs.Log(a.Id + ": " + (quarrel ? "quarrels" : "talks") + " with " + partner.Id + " (" + kind + ")");
            // Attitude changes apply when the chat starts, whether or not it finishes.
            if (quarrel) { NpcAttitude.Quarrel(a, partner, "table"); NpcAttitude.Quarrel(partner, a, "table"); }
            else { NpcAttitude.TellPerson(a, partner, TalkWarms); NpcAttitude.TellPerson(partner, a, TalkWarms); }
            return true;
        }

        /// <summary>
        /// Strong dislike either way (-15 or lower) gives a SpatCold roll whatever the fit or mood.
        /// Otherwise low fit, both low moods and the SpatLow roll must all hold.
        /// </summary>
        private static bool Spat(NpcActor a, NpcActor o)
        {
            if (NpcAttitude.OfPerson(a, o) <= -15f || NpcAttitude.OfPerson(o, a) <= -15f)
                return UnityEngine.Random.value < SpatCold;
            return NpcAttitude.Fit(a, o) < IllMatched && NpcToil.Mood(a) < LowMood && NpcToil.Mood(o) < LowMood
                && UnityEngine.Random.value < SpatLow;
        }

        /// <summary>
        /// Adds the chats of kind whose conditions pass. Speaker is set to a while they are
        /// checked, so speaker-based conditions read the opener, and finally restores it even if a
        /// check throws.
        /// </summary>
        private static void Fitting(List<Chat> into, string kind, NpcActor a)
        {
            Lines l = Of(kind);
            if (l == null) return;
            NpcActor saved = NpcTalk.Speaker;
            NpcTalk.Speaker = a;
            try { foreach (Chat c in l.Talks) if (StoryCond.All(null, c.When)) into.Add(c); }
            finally { NpcTalk.Speaker = saved; }
        }

        /// <summary>
        /// A chat counts as made when any of its lines contains a "{@" token.
        /// </summary>
        private static bool Made(Chat c)
        {
            foreach (string l in c.Said) if (l.IndexOf("{@", StringComparison.Ordinal) >= 0) return true;
            return false;
        }

        /// <summary>
        /// Example: a pool of 10 keeps at most 5 of its chats in Lately, so picking a sixth drops
        /// the oldest. Halving rounds down, so a pool of 3 keeps 1 and a pool of 1 keeps none.
        /// </summary>
        private static Chat Pick(List<Chat> pool)
        {
            List<Chat> fresh = pool.FindAll(delegate(Chat c) { return !Lately.Contains(c); });
            // When every chat in the pool was used lately, repeats are allowed rather than
            // returning nothing.
            if (fresh.Count == 0) fresh = pool;
            List<Chat> now = fresh.FindAll(Made);
            // MadeFirst decides only when fresh holds both kinds; if it holds only one kind, that
            // kind is used as is.
            if (now.Count > 0 && now.Count < fresh.Count)
                fresh = UnityEngine.Random.value < MadeFirst ? now
                    : fresh.FindAll(delegate(Chat c) { return !Made(c); });
            Chat pick = fresh[UnityEngine.Random.Range(0, fresh.Count)];
            Lately.Add(pick);
            int used = 0;
            // Counts only this pool's entries in Lately; entries from other pools are neither
            // counted nor removed.
            foreach (Chat c in Lately) if (pool.Contains(c)) used++;
            // Removes from the front, oldest first, until no more than half the pool stays listed.
            // With a one-chat pool the chat just picked is removed again.
            for (int i = 0; i < Lately.Count && used > pool.Count / 2; )
            {
                if (pool.Contains(Lately[i])) { Lately.RemoveAt(i); used--; }
                else i++;
            }
            return pick;
        }

        private static bool AtEase(NpcMind m)
        {
            // Leisure alone is not enough; the current task must also be Wander or Idle.
            return m.AtLeisure && (m.Now == NpcMind.Task.Wander || m.Now == NpcMind.Task.Idle);
        }

        /// <summary>
        /// The "talk" whim is what Talk checks through NowLayer and what Free ends.
        /// </summary>
        private static void Stop(NpcActor a, NpcActor to, float until)
        {
            // Looks at a point 1.6 m above the partner's position.
            a.Mind.TakeWhim(new NpcMind.Plan { Kind = NpcMind.Task.Idle, To = a.transform.position,
                Looks = true, Look = to.transform.position + Vector3.up * 1.6f },
                until - Time.time, "talk", false);
        }

        /// <summary>
        /// Orders the pair by ZDO uid, UserID first and then ID. For two different uids exactly one
        /// of First(a, b) and First(b, a) is true; a missing ZDO blocks the start.
        /// </summary>
        private static bool First(NpcActor a, NpcActor b)
        {
            ZDO za = a.Zdo, zb = b.Zdo;
            if (za == null || zb == null) return false;
            if (za.m_uid.UserID == zb.m_uid.UserID) return za.m_uid.ID < zb.m_uid.ID;
            return za.m_uid.UserID < zb.m_uid.UserID;
        }

        /// <summary>
        /// Before each line it checks that both actors still exist, stand within 6 m (36 squared),
        /// keep their state and have free voices; any failure stops the chat early as unfinished.
        /// Talking marks are cleared even on an early stop, while Rest and Hush keep their times.
        /// </summary>
        private static IEnumerator Talk(NpcActor a, NpcActor b, string[] lines, bool seated)
        {
            // Only fireside chats report to NpcFireside; table chats are seated but skip it.
            bool fire = seated && !a.Mind.AtTable && !b.Mind.AtTable;
            bool finished = true;
            for (int i = 0; i < lines.Length; i++)
            {
                NpcActor who = i % 2 == 0 ? a : b;
                // Unity's null check also catches destroyed actors.
                if (a == null || b == null || a.Mind == null || b.Mind == null
                    || (a.transform.position - b.transform.position).sqrMagnitude > 36f)
                { finished = false; break; }
                // Seated chats need both still seated. Standing chats need both still in the whim
                // layer, so any other plan that replaces the talk whim ends the chat.
                if (seated ? (!a.Mind.SeatedNow || !b.Mind.SeatedNow)
                           : (a.Mind.NowLayer != NpcMind.Layer.Whim || b.Mind.NowLayer != NpcMind.Layer.Whim))
                { finished = false; break; }
                if (!NpcVoice.Free(a) || !NpcVoice.Free(b))
                { finished = false; break; }
                string said = who.Form(NpcPhrases.Inline(who, Lang.TP(lines[i]),
                    Player.GetClosestPlayer(who.transform.position, 20f)));
                // SayLine may return null; then the formed text is used for timing.
                string sent = who.SayLine(said) ?? said;
                // The pause is the longer of the pace estimate for the raw table text and the
                // speaker's estimate for the text actually said. A thinking gap is added between
                // lines but not after the last one.
                float pause = Mathf.Max(RavenSpeech.Seconds(lines[i], RavenSpeech.Pace.Chatter), NpcSpeech.Seconds(who, sent));
                yield return new WaitForSeconds(pause + (i + 1 < lines.Length ? NpcSpeech.Think(sent) : 0f));
            }
            // Passes whether every line was voiced and both actors still exist.
            if (fire) NpcFireside.End(a, b, finished && a != null && b != null);
            // Standing speakers get their talk whim ended; seated ones stay where they are.
            if (a != null) { Talking.Remove(a); if (!seated && a.Mind != null) Free(a.Mind); }
            if (b != null) { Talking.Remove(b); if (!seated && b.Mind != null) Free(b.Mind); }
        }

        /// <summary>
        /// Ends only the whim tagged "talk" that Stop gave.
        /// </summary>
        private static void Free(NpcMind m) { m.EndWhim("talk"); }
    }
}
