/*
 * Sets up the static state of the NPC conversation code: the built-in dialogue script, the tuning
 * numbers and the lookup tables, plus the Node flag and the Answer record for one reply option. A
 * static constructor gives every field its starting value once, before NpcTalk is first used. The
 * tables for named text sources, named actions, places and remembered names all start empty here.
 * Builtin is one long string of '@' nodes and '>' answers, and each answer names the node it leads
 * to. Renaming a node header therefore means renaming every '=> name' that reaches it, and any
 * entry in Duties, NotCounted or CutPlaces that lists it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    internal static partial class NpcTalk
    {
        /// <summary>
        /// Runs once, before the first use of any NpcTalk member, and sets every static field in
        /// this order. Fields that read other fields depend on that order, as NotCounted copying
        /// Duties does below. If anything here throws, such as Replies, Lang.K or
        /// GetStableHashCode, the runtime records the failure, and every later access to NpcTalk
        /// throws TypeInitializationException for the rest of the run.
        /// </summary>
        static NpcTalk()
        {
            // Maps a name to a function that builds a string from an NPC and a player. It starts
            // empty, so nothing in this constructor relies on its contents.
            Words = new Dictionary<string, Func<NpcActor, Player, string>>();
            // Maps a name to an action on an NPC and a player that also takes a string array, so a
            // named action can receive extra words. It starts empty.
            Deeds = new Dictionary<string, Action<NpcActor, Player, string[]>>();
            // Hashes the key name into an int once, when the type loads, so the string is not
            // rehashed on each use. GetStableHashCode is the game's string extension, and it gives
            // the same number in every run, unlike string.GetHashCode.
            KHired = ("RavenWatch_npcHired").GetStableHashCode();
            // Set to 180. It shares its name stem with the '!walkwith' action, which the script
            // attaches to the follow answers in the c_travels, c_new_home and c_fear nodes.
            WalkWithFor = 180f;
            More = new List<string>();
            // Builtin holds exactly one string. Every piece below, including the three
            // Replies(...) results, is joined with '+' into a single array element. '[talk
            // common]' heads the text. Each '@name' line opens a node, and the line after it holds
            // the node's opening text. Each '>' line is an answer: its text, then '=>', then the
            // target node, then '?' and '!' tokens. A line such as '@c_low_hungry = c_hungry'
            // names another node instead of having a body. The names given to Replies, such as
            // c_ask_heard, c_you_told and c_chat, are targets of earlier answers that have no '@'
            // header in the literal text.
            Builtin = new[]
            {
                "[talk common]" + "\n"
                + "@start" + "\n"
                + "{greet}" + "\n"
                + "> Тримайся, я їх прожену! => wait ?npcflag foes ?!npcflag lost" + "\n"
                + "> Розв'яжу тебе. => saved ?npcflag captive ?!npcflag foes !npcunflag captive !npcflag rescued !remember rescued" + "\n"
                + "> Ось, поїж. => saved ?npcflag hungry ?hasfood !givefood !npcunflag hungry !npcflag rescued !remember rescued" + "\n"
                + "> Випий меду, полегшає. => saved ?npcflag wounded ?!npcflag foes ?hasmead !givemead !npcunflag wounded !npcflag rescued !remember rescued" + "\n"
                + "> Я знайш{ов|ла} твою річ. => saved ?npcflag lost ?hasitemof !givebackitem !npcunflag lost !npcflag rescued !remember rescued" + "\n"
                + "> Ось ти де! Ходімо звідси. => saved ?npcflag astray !npcunflag astray !npcflag rescued !remember rescued" + "\n"
                + "> Я знайду твою річ. => guard ?npcflag lost ?!hasitemof" + "\n"
                + "> Зачекай, я принесу тобі поїсти. => guard ?npcflag hungry ?!hasfood" + "\n"
                + "> Зачекай, я пошукаю лікувального меду. => guard ?npcflag wounded ?!npcflag foes ?!hasmead" + "\n"
                + "> Що сталося? => what ?rescue" + "\n"
                + "> Що тут сталося, поки мене не було? => away ?awaynews ?!rescue" + "\n"
                + "> Хто ти? => who ?!hired" + "\n"
                + "> Живи на моїй базі й працюй зі мною. => hire ?!hired ?!npcflag inneed" + "\n"
                + "> Тобі щось потрібно? => need ?hasneed" + "\n"
                + "> Ось те, що ти просив|просила. => thanks ?hasrequest !giverequest" + "\n"
                + "> Ось те, про що ти мріяв|мріяла. => goaldone ?goalitem !goalgive" + "\n"
                + "> Знаєш, що про тебе каже {carried}? => passon ?carried !passon" + "\n"
                + "> Маю дещо для тебе. => gift ?resident ?giftable" + "\n"
                + "> Поговорімо. => talk ?hired" + "\n"
                + "> Іди своєю дорогою, у мене нема для тебе місця. => end ?npcflag rescued ?!hired !goaway" + "\n"
                + "> Попросити про щось… => ask dim ?resident ?mayask ?!angry" + "\n"
                + "> {@say_bye} => end" + "\n"
                + "@who" + "\n"
                + "{@who_intro} {story_short}" + "\n"
                + "> Розкажи більше. => more dim ?hasstory ?patience >= 45 ?!angry" + "\n"
                + "> {@say_got} => start" + "\n"
                + "@more" + "\n"
                + "{story_more}" + "\n"
                + "> {@say_trusted} => start" + "\n"
                + "@hire" + "\n"
                + "{~nod} {@hire_yes}" + "\n"
                + "> Ходімо зі мною. => end !hire !follow" + "\n"
                + "> Іди сам|сама до оселі. => homes" + "\n"
                + "> Іншим разом. => end" + "\n"
                + "@how" + "\n"
                + "{doing}" + "\n"
                + "> Тобі щось потрібно? => need ?hasneed" + "\n"
                + "> Ти поранений|поранена. Ось, випий меду. => c_dosed ?hurt ?hasmead !healmead !tone warm 1.5" + "\n"
                + "> Іди відпочинь, я прикрию. || Перепочинь трохи. => c_rest ?tired ?working !letrest !tone warm" + "\n"
                + "> А як робота? || Робота йде? || Як тобі твоя робота? => job ?hasjob" + "\n"
                + "> Поговорімо. => talk" + "\n"
                + "> {@say_ok} => start" + "\n"
                + "@job" + "\n"
                + "{jobwords}" + "\n"
                + "> {@say_more} => talk" + "\n"
                + "> {@say_ok} => start" + "\n"
                + "@talk" + "\n"
                + "{@talk_invite}" + "\n"
                + "> Як справи? => how" + "\n"
                + "> Як тобі тут? => home ?resident" + "\n"
                + "> Хто ще в оселі живе? => folk ?resident" + "\n"
                + "> Що скажеш про когось із наших? => folkabout ?resident ?hasfolk" + "\n"
                + "> Розкажи щось. => tale" + "\n"
                + "> Давно кульгаєш? || Що в тебе з ногою? => f_limp ?fact кульгає" + "\n"
                + "> Чого тобі не спиться ночами? || Що ти бачиш у тих зорях? => f_stars ?fact зорі" + "\n"
                + "> Чому ти не миєшся біля берега? || Ти обходиш воду. Чому? => f_water ?fact боїться_води" + "\n"
                + "> Кажуть, ти вмієш розповідати. || Звідки в тебе стільки історій? => f_teller ?fact оповідач" + "\n"
                + "> Пам'ятаєш, як ми…? => recall ?shared !recall" + "\n"
                + "> Що думаєш про воронів? => ravens" + "\n"
                + "> Про що мрієш? => goal ?hasgoal" + "\n"
                + "> Чого б тобі хотілося? => wish ?!hasgoal" + "\n"
                + "> Що думаєш про мене? => me" + "\n"
                + "> Хто ти? => who" + "\n"
                + "> Ти вільний|вільна, іди своєю дорогою. => fire ?mine ?!npcflag protected" + "\n"
                + "> Годі балачок. => start" + "\n"
                + "@f_limp" + "\n"
                + "{@fact_limp}" + "\n"
                + "> {@say_trusted} => talk" + "\n"
                + "> {@say_ok} => start" + "\n"
                + "@f_stars" + "\n"
                + "{@fact_stars}" + "\n"
                + "> {@say_trusted} => talk" + "\n"
                + "> {@say_ok} => start" + "\n"
                + "@f_water" + "\n"
                + "{@fact_water}" + "\n"
                + "> {@say_trusted} => talk" + "\n"
                + "> {@say_ok} => start" + "\n"
                + "@f_teller" + "\n"
                + "{~laugh} {@fact_teller}" + "\n"
                + "> {@say_told} => talk" + "\n"
                + "> {@say_ok} => start" + "\n"
                + "@home" + "\n"
                + "{@about_home}" + "\n"
                + "> {@say_more} => talk" + "\n"
                + "> {@say_ok} => start" + "\n"
                + "@folk" + "\n"
                + "{@about_folk}" + "\n"
                + "> {@say_more} => talk" + "\n"
                + "> {@say_ok} => start" + "\n"
                + "@tale" + "\n"
                + "{@tale}" + "\n"
                + "> Ще щось розкажи. => tale" + "\n"
                + "> Поговорімо про інше. => talk" + "\n"
                + "> {@say_told} => start" + "\n"
                + "@ravens" + "\n"
                + "{@about_ravens}" + "\n"
                + "> {@say_more} => talk" + "\n"
                + "> {@say_ok} => start" + "\n"
                + "@wish" + "\n"
                + "{~shrug} {@about_wish}" + "\n"
                + "> Подумаю, що можна зробити. => talk" + "\n"
                + "> {@say_ok} => start" + "\n"
                + "@me" + "\n"
                + "{@you_remember} {@about_you}" + "\n"
                + "> {@say_more} => talk" + "\n"
                + "> {@say_ok} => start" + "\n"
                + "@need" + "\n"
                + "{request}" + "\n"
                + "> Принесу. => end !promise request" + "\n"
                + "> Подумаю. => start" + "\n"
                + "@goal" + "\n"
                + "{goal}" + "\n"
                + "> Я подумаю, як допомогти. => talk !promise goal !goalshow" + "\n"
                + "> {@say_ok} => start" + "\n"
                + "@goaldone" + "\n"
                + "{~laugh} {goal_thanks}" + "\n"
                + "> {@say_welcome} => end" + "\n"
                + "@thanks" + "\n"
                + "{~nod} {reward}" + "\n"
                + "> {@say_welcome} => end" + "\n"
                + "@recall" + "\n"
                + "{recall}" + "\n"
                + "> Таке не забувається. || Добре було. || Еге ж, було діло. => talk" + "\n"
                + "> Годі спогадів. => start" + "\n"
                + "@passon" + "\n"
                + "{passon}" + "\n"
                + "> {@say_ok} => start" + "\n"
                + "> {@say_bye} => end" + "\n"
                + "@wait" + "\n"
                + "{@rescue_wait}" + "\n"
                + "> Тримайся! || Я швидко. || Уже біжу. => end" + "\n"
                + "@saved" + "\n"
                + "{thanks}" + "\n"
                + "> Живи на моїй базі й працюй зі мною. => hire ?!hired" + "\n"
                + "> Хто ти? => who" + "\n"
                + "> Іди своєю дорогою, у мене нема для тебе місця. => end !goaway" + "\n"
                + "> {@say_bye} => end" + "\n"
                + "@guard" + "\n"
                + "{@rescue_guard}" + "\n"
                + "> Чекай тут, я швидко. => end !rescuewait" + "\n"
                + "> Сховайся — я покажу, де. => end !rescuehide" + "\n"
                + "> Ходімо зі мною, я тебе охоронятиму. => end !rescuefollow" + "\n"
                + "@what" + "\n"
                + "{plea_more}" + "\n"
                + "> {@say_got} => start" + "\n"
                + "@fire" + "\n"
                + "{@fire_ask}" + "\n"
                + "> Так. => end !unhire" + "\n"
                + "> Ні, лишайся. => start" + "\n"
                + "@c_any" + "\n"
                + "{concern}" + "\n"
                + "> Еге ж. || Отож. || Твоя правда. => c_chat !tone warm" + "\n"
                + "> Угу. || Ага. => start" + "\n"
                + "> Нащо ти мені це кажеш? || І що з того? || Цікаво. Але ні. => c_rude !tone rude" + "\n"
                + "@c_news" + "\n"
                + "{concern}" + "\n"
                + "> Та ну? || Серйозно? || От це новина. => c_news_told !tone warm" + "\n"
                + "> Знаю, чу{в|ла} уже. || Та я ж там бу{в|ла}. => c_news_known" + "\n"
                + "> А що ще сталося, поки мене не було? => away ?awaynews" + "\n"
                + "> Мені якось байдуже. || А мені що з того? => c_rude !tone rude" + "\n"
                + "@c_place" + "\n"
                + "{concern}" + "\n"
                + "> Твоя правда. Нічого, обживемось. || Є таке. Та ми це виправимо. => c_chat !tone warm soft" + "\n"
                + "> Отож. Такий край. || Який є. Іншого нам не дали. => c_chat !tone warm blunt" + "\n"
                + "> Ага. => start" + "\n"
                + "> Не подобається — шукай інше місце. || Годі нити, скрізь однаково. => c_rude !tone rude" + "\n"
                + "@c_weather" + "\n"
                + "{concern}" + "\n"
                + "> Нічого, перебудемо. || Посидимо під дахом, минеться. || Колись та й розвидниться. => c_chat !tone warm soft" + "\n"
                + "> Хтось там нагорі на нас сердитий. || Погода як мій ворон: робить, що хоче. => c_chat !tone warm joke" + "\n"
                + "> Ну, дощ. А що поробиш. => c_chat ?weather rain" + "\n"
                + "> Ну, сніг. А що поробиш. => c_chat ?weather snow" + "\n"
                + "> Ну, буря. А що поробиш. => c_chat ?weather storm" + "\n"
                + "> Ну, туман. А що поробиш. => c_chat ?weather fog" + "\n"
                + "> Я люблю дощ. Не скаржся, дурний|дурна. || Дощ як дощ. Ти що, з цукру? => c_rude ?weather rain !tone rude" + "\n"
                + "> Я люблю сніг. Не скаржся, дурний|дурна. => c_rude ?weather snow !tone rude" + "\n"
                + "> Я люблю бурю. Не скаржся, дурний|дурна. => c_rude ?weather storm !tone rude" + "\n"
                + "> Я люблю туман. Не скаржся, дурний|дурна. => c_rude ?weather fog !tone rude" + "\n"
                + "> Ага. => start ?weather clear" + "\n"
                + "@c_travels" + "\n"
                + "{concern}" + "\n"
                + "> Бу{в|ла}. І ще піду. || Ходи{в|ла}, ага. Цікаво там. || Ще й не таке бачи{в|ла}. => c_travels_told !tone warm" + "\n"
                + "> Ходімо зі мною, сам|сама побачиш. => c_follow ?hired !walkwith !tone warm" + "\n"
                + "> Потім розповім. || Довга історія. => start" + "\n"
                + "> Не твоє діло. || Тобі туди все одно не треба. => c_rude !tone rude" + "\n"
                + "@c_work" + "\n"
                + "{concern}" + "\n"
                + "> Добре в тебе виходить. || Без тебе тут усе б стало. => c_work_praised !tone warm soft" + "\n"
                + "> Оце я розумію, робота. || Бачу. Діло робиться. => c_work_praised !tone warm blunt" + "\n"
                + "> Не заважатиму. || Працюй, працюй. => start" + "\n"
                + "> Щось заважає роботі? || Чого бракує для роботи? => how ?working" + "\n"
                + "> Менше балакай, більше роби. || Я тобі не за балачки плачу. => c_rude !tone rude" + "\n"
                + "@c_people" + "\n"
                + "{concern}" + "\n"
                + "> Он воно як. || Та ну? А далі? || Цікаво. Розкажи ще. => c_gossip !tone warm" + "\n"
                + "> А хто ще тут живе? => folk ?resident" + "\n"
                + "> Це не моє діло. => start" + "\n"
                + "> Ви всі тут одне одного варті. || Пліткуєш, як на ярмарку. => c_rude !tone rude" + "\n"
                + "@c_complaint" + "\n"
                + "{concern}" + "\n"
                + "> Розумію. Подумаю, що можна зробити. || Чую тебе. Спробую виправити. => c_heard !tone warm soft !promise mood" + "\n"
                + "> Гаразд, розберусь. || Зрозум{ів|іла}. Виправлю. => c_heard !tone warm blunt !promise mood" + "\n"
                + "> Чим тобі допомогти? || Що тобі треба? => need ?hasneed" + "\n"
                + ">| Чим тобі допомогти? || Що тобі треба? => goal ?hasgoal" + "\n"
                + ">| Чим тобі допомогти? || Що тобі треба? => nohelp" + "\n"
                + "> Мені зараз не до того. || Потім, добре? => end !tone cold" + "\n"
                + "> Перестань скиглити. || Всім важко, не тільки тобі. || Поскаржся комусь іншому. => c_rude !tone rude" + "\n"
                + "@c_hungry" + "\n"
                + "{concern}" + "\n"
                + "> Тримай, поїж. || На, з'їж ось це. || Ось, бери. Не дякуй. => c_fed ?hasfood !givefood !taskdo feed !tone warm 2" + "\n"
                + "> Зараз щось принесу. || Буде їжа, обіцяю. => c_heard ?!hasfood !tone warm !promise food" + "\n"
                + "> У коморі ж є їжа. || Сходи до скрині, там є що поїсти. => c_pantry" + "\n"
                + "> Менше їж, більше роби. || Потерпиш, не помреш. => c_rude !tone rude" + "\n"
                + "@c_low_hungry = c_hungry" + "\n"
                + "@c_low_starving = c_hungry" + "\n"
                + "@c_tired" + "\n"
                + "{concern}" + "\n"
                + "> Іди відпочинь, я прикрию. || Сядь, перепочинь трохи. => c_rest !letrest !tone warm soft" + "\n"
                + "> Годі на сьогодні. Спати. || Кидай усе. Це не прохання. => c_rest !letrest !tone warm blunt" + "\n"
                + "> Ще трохи, і відпочинеш. => start" + "\n"
                + "> Втомився|втомилася? А я, по-твоєму, гуляю? || Відпочинеш, коли зробиш. => c_rude !tone rude" + "\n"
                + "@c_low_tired = c_tired" + "\n"
                + "@c_unpaid" + "\n"
                + "{concern}" + "\n"
                + "> Скарбничку поповню, не хвилюйся. || Вибач, що затягну{в|ла}. Заплачу. => c_pay !tone warm soft !promise pay" + "\n"
                + "> Заплачу. Слово. || Борг пам'ятаю. Буде. => c_pay !tone warm blunt !promise pay" + "\n"
                + "> Розберусь. => start" + "\n"
                + "> Скажи спасибі, що годую. || Платня буде, коли буде робота. => c_rude !tone rude" + "\n"
                + "@c_low_unpaid = c_unpaid" + "\n"
                + "@c_hurt" + "\n"
                + "{concern}" + "\n"
                + "> Подряпина. Заживе. || Жити буду. || Бувало й гірше. => c_hurt_brave !tone warm blunt" + "\n"
                + "> Троль. Йому гірше. || Вовки. Тепер їх менше. || Сам{|а} перечепи{вся|лася}. Не питай. => c_hurt_told !tone warm joke 0.5" + "\n"
                + "> Допоможеш перев'язати? || Є чим рану промити? => favour ?favour bandage !favour bandage !tone warm" + "\n"
                + "> Не квокчи наді мною. || Своїм ділом займайся. => c_rude !tone rude" + "\n"
                + "@c_building" + "\n"
                + "{concern}" + "\n"
                + "> Хочеш допомогти? || Як думаєш, гарно виходить? => c_build !tone warm" + "\n"
                + "> Та так, дрібниця. => start" + "\n"
                + "> Не стій над душею. || Без порад обійдусь. => c_rude !tone rude" + "\n"
                + "@c_heavy" + "\n"
                + "{concern}" + "\n"
                + "> Допоможеш донести? || Не підставиш плече? => c_heavy_help !tone warm" + "\n"
                + "> Своя ноша не тягне. || Нічого, донесу. => start" + "\n"
                + "> Я тебе не пита{в|ла}. => c_rude !tone rude" + "\n"
                + "@c_fishing" + "\n"
                + "{concern}" + "\n"
                + "> Хочеш, і тебе навчу? || Ловиться, як бачиш. => c_fish !tone warm" + "\n"
                + "> Ага, рибалю. => start" + "\n"
                + "> Не лякай мені рибу. => c_rude !tone rude" + "\n"
                + "@c_raven" + "\n"
                + "{concern}" + "\n"
                + "> Він розумніший, ніж здається. || Хочеш погладити? Не раджу. => c_raven_talk !tone warm" + "\n"
                + "> Ворон як ворон. => start" + "\n"
                + "> Він розумніший за тебе. || Він хоч не балакає стільки. => c_rude !tone rude" + "\n"
                + "@c_new_home" + "\n"
                + "{concern}" + "\n"
                + "> Ласкаво просимо. Освоюйся. || Тут добре, ось побачиш. => c_welcome !taskdo greet !tone warm soft" + "\n"
                + "> Ніхто тут не кусається. Крім мого ворона. || Правило одне: не годуй ворона з руки. Пальці ще знадобляться. => c_welcome !taskdo greet !tone warm joke" + "\n"
                + "> Ходімо, покажу тобі оселю. || Ходи за мною, все покажу. => c_follow ?hired !walkwith !taskdo greet !tone warm" + "\n"
                + "> Звикнеш. => start" + "\n"
                + "> Не подобається — двері там. => c_rude !tone rude" + "\n"
                + "@c_ask_you_rain" + "\n"
                + "{concern}" + "\n"
                + "> Люблю. Під дощ добре думається. || Люблю, коли ллє. => c_ask_heard !youare rain like !tone warm 0.5" + "\n"
                + "> Терпіти не можу. || Ні. Мокро й холодно. => c_ask_heard !youare rain hate !tone warm 0.5" + "\n"
                + "> Не скажу. || Сам{|а} не знаю. => start !youare rain none" + "\n"
                + "> Яке тобі діло? || Тебе це не обходить. => c_rude !tone rude" + "\n"
                + "@c_ask_you_fight" + "\n"
                + "{concern}" + "\n"
                + "> Битися. Рука сама проситься. || Бій. Там усе просто. => c_ask_heard !youare fight like !tone warm 0.5" + "\n"
                + "> Будувати. Б'юся, бо мушу. || Краще щось звести, ніж зламати. => c_ask_heard !youare fight build !tone warm 0.5" + "\n"
                + "> Не скажу. || Сам{|а} не знаю. => start !youare fight none" + "\n"
                + "> Яке тобі діло? || Тебе це не обходить. => c_rude !tone rude" + "\n"
                + "@c_ask_you_sleep" + "\n"
                + "{concern}" + "\n"
                + "> Ніч — мій час. || Я з тих, хто лягає під ранок. => c_ask_heard !youare sleep owl !tone warm 0.5" + "\n"
                + "> Встаю з сонцем. || Ранок. Уночі люди мають спати. => c_ask_heard !youare sleep lark !tone warm 0.5" + "\n"
                + "> Не скажу. || Сам{|а} не знаю. => start !youare sleep none" + "\n"
                + "> Яке тобі діло? || Тебе це не обходить. => c_rude !tone rude" + "\n"
                + "@c_ask_you_food" + "\n"
                + "{concern}" + "\n"
                + "> М'ясо. Просто з вогню. || Добрий шмат м'яса. => c_ask_heard !youare food meat !tone warm 0.5" + "\n"
                + "> Риба. Свіжа, щойно з води. || Рибу люблю. => c_ask_heard !youare food fish !tone warm 0.5" + "\n"
                + "> Солодке. Мед, ягоди. || Щось із медом. => c_ask_heard !youare food sweet !tone warm 0.5" + "\n"
                + "> Не скажу. || Сам{|а} не знаю. => start !youare food none" + "\n"
                + "> Яке тобі діло? || Тебе це не обходить. => c_rude !tone rude" + "\n"
                + "@c_ask_you_land" + "\n"
                + "{concern}" + "\n"
                + "> Море. Щоб вітер і сіль. || До моря. Завжди до моря. => c_ask_heard !youare land sea !tone warm 0.5" + "\n"
                + "> Ліс. Там тихо. || У ліс, під старі дерева. => c_ask_heard !youare land forest !tone warm 0.5" + "\n"
                + "> Гори. Звідти все видно. || Нагору, де сніг. => c_ask_heard !youare land peak !tone warm 0.5" + "\n"
                + "> Не скажу. || Сам{|а} не знаю. => start !youare land none" + "\n"
                + "> Яке тобі діло? || Тебе це не обходить. => c_rude !tone rude" + "\n"
                + "@c_said" + "\n"
                + "{concern}" + "\n"
                + "> Ти диви, пам'ятаєш. || Не забув|забула, бач. => c_said_glad !tone warm soft" + "\n"
                + "> У тебе пам'ять, як у мого ворона. || Усе ти пам'ятаєш. Аж страшно. => c_said_glad !tone warm joke" + "\n"
                + "> Ага. => start" + "\n"
                + "> Менше слухай, що я кажу. => c_rude !tone rude" + "\n"
                + Replies(new[] { "c_ask_heard~nod", "c_said_glad" })
                + "@c_you_wet" + "\n"
                + "{concern}" + "\n"
                + "> Злива застала. || Та в річку вскочи{в|ла}. || Бр{ів|ела} там, де мілко. Виявилось — глибоко. => c_you_told !tone warm 0.5" + "\n"
                + "> Обсохну біля вогню. => c_you_told !tone warm 0.5" + "\n"
                + "> Тобі яке діло? => c_rude !tone rude" + "\n"
                + "@c_you_trophy" + "\n"
                + "{concern}" + "\n"
                + "> Сам{|а} вполюва{в|ла}. || Важко було, але впора{вся|лася}. => c_you_proud !tone warm 1.5" + "\n"
                + "> Та так, дрібниця. => c_you_told !tone warm 0.5" + "\n"
                + "> Не чіпай, моє. => c_rude !tone rude" + "\n"
                + "@c_you_fought" + "\n"
                + "{concern}" + "\n"
                + "> Відби{вся|лася}. Усе гаразд. || Та так, дрібна сутичка. => c_you_told !tone warm 0.5" + "\n"
                + "> Поруч ще бродять. Будь обережний|обережна. => c_you_warned !tone warm" + "\n"
                + "> Не твоє діло. => c_rude !tone rude" + "\n"
                + "@c_you_night" + "\n"
                + "{concern}" + "\n"
                + "> Не спиться. || Справи не чекають. => c_you_told !tone warm 0.5" + "\n"
                + "> А ти чого не спиш? => c_you_back" + "\n"
                + "> Ти мені не батько|мати. => c_rude !tone rude" + "\n"
                + "@c_you_its_make" + "\n"
                + "{concern}" + "\n"
                + "> Твоя робота. Ношу з собою й дякую. || Добра річ вийшла. => c_you_praised !tone warm 1.5" + "\n"
                + "> Ага. => start" + "\n"
                + "> Знай{шов|шла} б кращу — носи{в|ла} б кращу. => c_rude !tone rude" + "\n"
                + Replies(new[] { "c_you_told", "c_you_proud~proud", "c_you_warned~nod", "c_you_praised~shy", "c_you_back~laugh" })
                + "@c_fear" + "\n"
                + "{concern}" + "\n"
                + "> Усе вже минуло. Ти в безпеці. || Я тут. Нікого не підпущу. || Видихни. Вони пішли. => c_calm !tone warm soft" + "\n"
                + "> Наступного разу станемо разом. || Тримайся біля мене, як почнеться. => c_calm !tone warm blunt 1.5" + "\n"
                + "> Ходімо, побудеш біля мене. || Не бійся, тримайся поруч. => c_follow ?hired !walkwith !tone warm 1.5" + "\n"
                + "> Мені зараз не до того. || Потім, добре? => end !tone cold" + "\n"
                + "> Годі тремтіти. Соромно дивитись. || Боягузам тут не місце. => c_rude !tone rude 1.5" + "\n"
                + "@c_joy" + "\n"
                + "{concern}" + "\n"
                + "> Рад{ий|а} за тебе! || Заслужив|заслужила. => c_glad !tone warm soft" + "\n"
                + "> Оце діло! З тебе мед. || Диви не лусни від щастя. => c_glad !tone warm joke" + "\n"
                + "> Ага. => start" + "\n"
                + "> Нема чого радіти. || Рано радієш. => c_rude !tone rude" + "\n"
                + "@c_past" + "\n"
                + "{concern}" + "\n"
                + "> Співчуваю. || Мені шкода. Правда. || Таке не забувається, знаю. => c_sorry !tone warm soft 2" + "\n"
                + "> Ти це пережив|пережила. Не кожен зміг би. || Ти тут. Живий|Жива. Це головне. => c_sorry !tone warm blunt 2" + "\n"
                + "> Розкажи більше. || А що було далі? => more ?hasstory" + "\n"
                + "> Мені зараз не до того. || Потім, добре? => end !tone cold 1.5" + "\n"
                + "> Усім буває важко. Не ний. || Минуле минуло, годі. => c_rude !tone rude 2" + "\n"
                + "@c_others" + "\n"
                + "{concern}" + "\n"
                + "> Ти маєш рацію. || Я б теж розізли{вся|лася}. => c_agree !tone warm" + "\n"
                + "> Помиріться вже. || Поговоріть, як люди. => c_peace !makepeace" + "\n"
                + "> Мені зараз не до того. || Потім, добре? => end !tone cold" + "\n"
                + "> Обоє ви дурні. || Мені ваші сварки ні до чого. => c_rude !tone rude" + "\n"
                + "@c_dream" + "\n"
                + "{concern}" + "\n"
                + "> Я подумаю, як допомогти. || Може, й допоможу. Розкажи. => goal ?hasgoal !tone warm !promise goal !goalshow" + "\n"
                + "> Гарна мрія. => start" + "\n"
                + "> Мрій менше. || Мрії хліба не дадуть. => c_rude !tone rude 1.5" + "\n"
                + "@c_mem_insulted" + "\n"
                + "{concern}" + "\n"
                + "> Вибач, дарма я так. || Перегну{в|ла} я тоді. Вибач. => c_apology !forget insulted !tone warm 2" + "\n"
                + "> Забудь. || Проїхали. => start !forget insulted" + "\n"
                + "> Сказа{в|ла} те, що дума{в|ла}. || І що? => c_rude !tone rude" + "\n"
                + "@c_mem_zoned_out" + "\n"
                + "{concern}" + "\n"
                + "> Вибач, задума{вся|лася}. => c_zoned_sorry !forget zoned_out !patience 3" + "\n"
                + "> Та щось на мене найшло. Сам{|а} не знаю що. => c_zoned_odd !forget zoned_out !patience 2 !attitude 1" + "\n"
                + "> Просто милу{вався|валася} тобою. => c_zoned_joke !forget zoned_out" + "\n"
                + "> Не твоє діло. => c_zoned_rude !forget zoned_out !irritate 5 !attitude -2" + "\n"
                + "@c_zoned_sorry" + "\n"
                + "{@zoned_sorry}" + "\n"
                + "> {@say_ok} => start" + "\n"
                + "@c_zoned_odd" + "\n"
                + "{@zoned_odd}" + "\n"
                + "> {@say_ok} => start" + "\n"
                + "@c_zoned_joke" + "\n"
                + "{@zoned_joke}" + "\n"
                + "> {@say_ok} => start" + "\n"
                + "@c_zoned_rude" + "\n"
                + "{@zoned_rude}" + "\n"
                + "> {@say_ok} => start" + "\n"
                + Replies(new[] { "c_heard:care", "c_chat", "c_apology~nod", "c_news_told", "c_news_known", "c_travels_told",
                    "c_work_praised", "c_gossip", "c_calm:care", "c_glad~laugh", "c_sorry:care", "c_agree",
                    "c_fed~nod:welcome", "c_pantry~shrug:care", "c_rest", "c_pay", "c_hurt_brave", "c_hurt_told",
                    "c_build", "c_heavy_help", "c_fish", "c_raven_talk~laugh", "c_welcome~nod" })
                + "@c_rude" + "\n"
                + "{~shrug} {@concern_rude}" + "\n"
                + "> {@say_shrug} => start" + "\n"
                + "> {@say_bye} => end" + "\n"
                + "@c_peace" + "\n"
                + "{peace}" + "\n"
                + "> {@say_ok} => start" + "\n"
                + "@c_follow" + "\n"
                + "{~nod} {@concern_follow}" + "\n"
                + "> Ходімо. => end" + "\n"
                + "@c_dosed" + "\n"
                + "{@concern_dosed}" + "\n"
                + "> Одужуй. || {@say_care} => start" + "\n"
                + "> {@say_bye} => end" + "\n"
                + "@nohelp" + "\n"
                + "{@help_none}" + "\n"
                + "> {@say_ok} => start" + "\n"
                + "@away" + "\n"
                + "{away}" + "\n"
                + "> {@say_got} => start !awaytold" + "\n"
                + "> Дякую, що розповів|розповіла. => start !awaytold" + "\n"
                + "@ask" + "\n"
                + "{@favour_ask}" + "\n"
                + "> Станцюй! => favour ?favour dance !favour dance" + "\n"
                + "> Подивись на мою річ. => favour ?favour examine !favour examine" + "\n"
                + "> Покажи щось цікаве. => favour ?favour show !favour show" + "\n"
                + "> Посидь зі мною трохи. => favour ?favour sit !favour sit" + "\n"
                + "> Дозволиш тебе перевдягнути? => favour ?favour dress !favour dress" + "\n"
                + "> Поділишся їжею? => favour ?favour food !favour food" + "\n"
                + "> Подаруй щось на згадку. => favour ?favour gift !favour gift" + "\n"
                + "> Розкажи те, чого нікому не казав|казала. => favour ?favour secret !favour secret" + "\n"
                + "> Ходімо зі мною, ніч же. => favour ?favour night !favour night" + "\n"
                + "> Нічого, іншим разом. => start" + "\n"
                + "@favour" + "\n"
                + "{favour}" + "\n"
                + "> То що ж тобі вдягти? => dress ?dressok" + "\n"
                + "> {@say_ok} => start" + "\n"
                + "> {@say_bye} => end" + "\n"
            };
            // Maps a name to an action on a player, and starts empty.
            Places = new Dictionary<string, Action<Player>>();
            // A set of names, so adding a name twice keeps one copy and the second Add returns
            // false.
            Noted = new HashSet<string>();
            // Holds NpcVoice.Concern values in insertion order. It starts empty.
            _mind = new List<NpcVoice.Concern>();
            _lines = new Dictionary<string, string>();
            _pat = -1f;
            TalesAgain = 5f;
            WalksOff = 0.4f;
            // Each of these nine names is an '@' header in Builtin. The hire, fire, need, thanks,
            // goaldone, saved, what, wait and guard nodes each lead to a concrete outcome, such as
            // hiring, giving an item or answering a rescue. This set must be assigned before
            // NotCounted, which copies it.
            Duties = new HashSet<string> { "hire", "fire", "need", "thanks", "goaldone", "saved", "what", "wait", "guard" };
            // Built from Duties, so it holds all nine Duties names plus start, talk, end, the name
            // in Tales, away, ask, favour, nohelp, recall, passon and swayed. If Duties were still
            // null here, the HashSet constructor would throw ArgumentNullException and break the
            // whole type. If Tales equals a name already present, its Add simply returns false and
            // the set keeps one copy.
            NotCounted = new HashSet<string>(Duties) { "start", "talk", "end", Tales, "away", "ask", "favour", "nohelp", "recall", "passon", "swayed" };
            // CarryDays is 3. The script's '{carried}' text and '?carried' token in the start node
            // share this stem.
            CarryDays = 3f;
            OverheardNear = 8f;
            PraiseWarm = 6f;
            AboutAgain = 1f;
            // Starts as an empty, non-null string, so string operations on it need no null check
            // before anything else is stored.
            PassonSaid = "";
            // Has five topics whose Ids match the suffixes of the c_ask_you_* nodes. Rain fits
            // when NpcVoice.Weather() is "rain" or "storm". Fight fits while Time.time minus
            // Senses.HitMonsterAt is below NpcVoice.YouFoughtFor: with HitMonsterAt 90 and
            // Time.time 100, the gap of 10 fits if YouFoughtFor exceeds 10. Sleep fits at night if
            // the string argument is "owl"; any other value, including "lark" or "none", uses the
            // morning test. Food fits in the evening. Land's lambda always returns false. Idle is
            // set only on food and land.
            Topics = new[]
            {
                new AskTopic { Id = "rain", Fits = (p, v) => { var w = NpcVoice.Weather(); return w == "rain" || w == "storm"; } },
                new AskTopic { Id = "fight", Fits = (p, v) => Time.time - Senses.HitMonsterAt < NpcVoice.YouFoughtFor },
                new AskTopic { Id = "sleep", Fits = (p, v) => v == "owl" ? EnvMan.IsNight() : NpcVoice.DayPart() == "morning" },
                new AskTopic { Id = "food", Fits = (p, v) => NpcVoice.DayPart() == "evening", Idle = true },
                new AskTopic { Id = "land", Fits = (p, v) => false, Idle = true }
            };
            // These are plain tuning numbers: SaidFits (46) is nearly twice SaidIdle (24), and
            // AskWeight sits between them at 34. SaidIdleChance, like every other field here
            // ending in Chance, lies between 0 and 1.
            AskWeight = 34f;
            SaidFits = 46f;
            SaidIdle = 24f;
            SaidIdleChance = 0.2f;
            // The only negative threshold in this group, at -15. Comparisons against it must allow
            // for values below zero.
            AskNotBelow = -15f;
            InsistAt = 50f;
            // These four numbers go together by name. IgnoredFor is 12 and IgnoredCost is 2, and
            // IgnoredMore (0.4) holds the same value as WalksOff.
            WalkedFor = 1f;
            IgnoredFor = 12f;
            IgnoredMore = 0.4f;
            IgnoredCost = 2f;
            // SorryChance is 0.5, so the Sorry numbers hold an even chance, a warmth of 5 and a
            // cost of 2. The c_mem_insulted node's answers clear the 'insulted' memory with
            // '!forget insulted'.
            SorryChance = 0.5f;
            SorryWarm = 5f;
            SorryCost = 2f;
            // This is an ordered array, not a dictionary, so the slots keep this order: Helmet,
            // Chest, Legs, Shoulder. Each label goes through Lang.K once, when the type loads, and
            // whatever Lang.K returns then is kept. In the script, the @favour node's 'dress'
            // answer requires '?dressok'.
            DressSlots = new KeyValuePair<ItemDrop.ItemData.ItemType, string>[]
            {
                new KeyValuePair<ItemDrop.ItemData.ItemType, string>(ItemDrop.ItemData.ItemType.Helmet, Lang.K("Голова")),
                new KeyValuePair<ItemDrop.ItemData.ItemType, string>(ItemDrop.ItemData.ItemType.Chest, Lang.K("Тулуб")),
                new KeyValuePair<ItemDrop.ItemData.ItemType, string>(ItemDrop.ItemData.ItemType.Legs, Lang.K("Ноги")),
                new KeyValuePair<ItemDrop.ItemData.ItemType, string>(ItemDrop.ItemData.ItemType.Shoulder, Lang.K("Плащ")),
            };
            // GiftLikedPatience and GiftIrk are both 6, and GiftPlainWarm is 1.5. 'gift_liked' is
            // also one of the Shared memory names below.
            GiftPlainWarm = 1.5f;
            GiftLikedPatience = 6f;
            GiftIrk = 6f;
            // Holds nine gift categories as plain strings. A lookup compares against them exactly,
            // so case and spelling must match.
            GiftKinds = new[] { "drink", "meat", "fish", "bread", "sweet", "mushroom", "flower", "shiny", "trophy" };
            // AlertAt (180) is lower than IdleFor (300), and AlertEvery is 35. The Irk values rise
            // from MoreIrk 2 through AlertIrk 4 to GoneIrk 6.
            AlertAt = 180f;
            IdleFor = 300f;
            AlertEvery = 35f;
            AlertIrk = 4f;
            MoreIrk = 2f;
            GoneIrk = 6f;
            StirMoved = 4f;
            ToldFor = 3f;
            FavourOff = 1f;
            // CutChance is 0.25. CutEvery (300) is the same number as IdleFor.
            CutChance = 0.25f;
            CutEvery = 300f;
            AgreeHugin = 0.7f;
            AgreeMunin = 1f;
            // ShutTrust is 20. SkipTrust copies the value of FriendNearM at the moment the type
            // loads. Because float is a value type, a later change to FriendNearM, if it is a
            // writable field, does not carry over to SkipTrust.
            ShutTrust = 20f;
            SkipTrust = FriendNearM;
            // Keyed by a uint, not a name, and starts empty.
            CutAfter = new Dictionary<uint, float>();
            // Each of these six names is an '@' header in Builtin, and each is reached from the
            // talk branch. Only 'talk' among them is also in NotCounted.
            CutPlaces = new HashSet<string> { "how", "home", "folk", "ravens", "wish", "talk" };
            // Holds nine memory names. 'rescued' is the word that the five rescue answers in the
            // start node pass to '!remember'. The talk node's recall answer requires '?shared' and
            // runs '!recall', which leads to the @recall node.
            Shared = new[] { "rescued", "revived", "hired", "request_done", "goal_done", "promise_kept", "secret_told", "stayed", "gift_liked" };
            // RecallWarm is 3. RecallSaid starts as an empty, non-null string, like PassonSaid and
            // SwaySaid.
            RecallWarm = 3f;
            RecallSaid = "";
            // SwayBase (0.45) is exactly half of SwayMost (0.9), so the base value sits midway
            // between zero and the top value. SwayWrong is 0.7. SwayCost and SwayThreatIrk are
            // both 6. The name 'swayed' is listed in NotCounted.
            SwayBase = 0.45f;
            SwayMost = 0.9f;
            SwayCost = 6f;
            SwayWrong = 0.7f;
            SwayThreatIrk = 6f;
            SwayAgain = 1f;
            SwaySaid = "";
            // Has three keys, favour, peace and leave. Each array holds five entries in the same
            // order: pride, gain, fear, friend and duty. Each entry is a tag, a colon, then
            // phrases separated by '||', the same separator that Builtin's answer texts use. For
            // example, SwayText["peace"][3] is the 'friend:' entry. Reading a key that is not
            // present, such as SwayText["hire"], throws KeyNotFoundException, and TryGetValue
            // avoids that.
            SwayText = new Dictionary<string, string[]>
            {
                { "favour", new[] { "pride:Ти ж не з тих, хто відступає. || Я дума{в|ла}, ти сміливіший|сміливіша.",
                    "gain:Тобі ж із цього буде користь. || Не прогадаєш, повір. || Подумай, що з того матимеш.",
                    "fear:Подумай, що буде, якщо ні. || Краще не зли мене. || Пошкодуєш, як відмовишся.",
                    "friend:Зроби це для мене. || Ми ж свої, правда? || Прошу тебе як друга.",
                    "duty:Так треба, для всіх. || Хтось мусить. Чому не ти? || Ти ж обіцяв|обіцяла допомагати." } },
                { "peace", new[] { "pride:Перший крок робить сильніший. || Покажи, хто з вас мудріший.",
                    "gain:Мир вигідний обом. || Помиритесь — і житиметься легше.",
                    "fear:Не помиритесь — обом буде гірше. || Я довго цього терпіти не буду.",
                    "friend:Помирись. Заради мене. || Зроби це для мене, прошу.",
                    "duty:Ви ж одна оселя. || Нам тут разом жити." } },
                { "leave", new[] { "pride:Ти ж не з тих, хто тікає. || Підеш — і всі скажуть, що не витримав|витримала.",
                    "gain:Тут тобі буде краще, ніж деінде. Я подбаю. || Лишайся. Не прогадаєш.",
                    "fear:Сам|Сама в дорозі пропадеш. || Там, за стінами, гірше, ніж тут.",
                    "friend:Лишайся. Заради мене. || Не йди. Ти мені тут потрібен|потрібна.",
                    "duty:Без тебе оселя не впорається. || Тебе тут чекають. Хто ж буде замість тебе?" } },
            };
            // ThirdChance (0.3) lies between 0 and 1. ThirdNear (6) is set beside ThirdHear, and
            // ThirdEvery (600) is twice CutEvery.
            ThirdChance = 0.3f;
            ThirdNear = 6f;
            // Copies FriendNearM at load, the same value SkipTrust copied above. The two fields
            // start equal but are separate copies.
            ThirdHear = FriendNearM;
            ThirdEvery = 600f;
            ThirdWarm = 3f;
            ThirdLookEvery = 5f;
            // Starts at -100, well below zero, while its interval ThirdLookEvery is 5.
            _thirdLookAt = -100f;
            // ThirdAfter holds float values keyed by name. PairWarmed holds int values, so
            // anything stored there is a whole number. Both start empty.
            ThirdAfter = new Dictionary<string, float>();
            PairWarmed = new Dictionary<string, int>();
            // The script's '!tone' tokens use the words warm, cold and rude, which match ToneWarm,
            // ToneCold and ToneRude. Some also add soft, blunt or joke, or a number such as 0.5,
            // 1.5 or 2. TonePatience and ToneWarm are both 3, and ToneIrk, at 12, is the largest.
            TonePatience = 3f;
            ToneWarm = 3f;
            ToneCold = 4f;
            ToneIrk = 12f;
            ToneRude = 3f;
            // TakeMiss (0.65) is exactly half of TakeHit (1.3). MissPatience is 2.
            TakeHit = 1.3f;
            TakeMiss = 0.65f;
            MissPatience = 2f;
        }

        internal sealed partial class Node
        {
            /// <summary>
            /// Node is partial, and this part adds only this flag. It has no initializer here, so
            /// it is false unless other code sets it.
            /// </summary>
            public bool Adds;
        }

        /// <summary>
        /// Holds one reply option. It has its text, the node it leads to, the conditions and
        /// actions attached to it, two flags, and an optional next Answer.
        /// </summary>
        internal sealed class Answer
        {
            /// <summary>
            /// Starts as an empty, non-null string, so an Answer built without text can still be
            /// shown or compared without a null check.
            /// </summary>
            public string Text = "";
            public string To = "end";
            /// <summary>
            /// Starts as an empty list rather than null, so code can add conditions to it or loop
            /// over it without a null check.
            /// </summary>
            public List<Cond> When = new List<Cond>();
            /// <summary>
            /// Starts empty and non-null for the same reason as When. The actions are plain
            /// strings, matched by exact spelling.
            /// </summary>
            public List<string> Acts = new List<string>();
            public bool Once;
            /// <summary>
            /// Both flags are false unless set. In the script, a 'dim' word follows the target of
            /// some answers, as in '=&gt; ask dim' and '=&gt; more dim'.
            /// </summary>
            public bool Dim;
            /// <summary>
            /// Points to another Answer or is null, so following Else links stops at the first
            /// Answer whose Else is null. In Builtin, the only '&gt;|' lines are in c_complaint,
            /// and they follow a '&gt;' line with the same text, each naming a different target:
            /// need, goal and nohelp.
            /// </summary>
            public Answer Else;
        }
    }
}
