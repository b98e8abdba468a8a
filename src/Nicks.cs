/*
 * Keeps each raven's nicknames and the counters that unlock them. The counters, the unlocked ids
 * and the chosen id are stored as strings in the raven item's m_customData. The On* hooks and the
 * once-per-second Tick add to counters on the ravens the player owns. Every five seconds Earn runs
 * each deed condition through Due, appends newly met ids to the open list, queues announcement
 * lines in Told and may grant a free rename. First seeds three random simple nicknames once a
 * raven has been active long enough. Choose switches the chosen nickname, and Publish copies the
 * current name into the player's ZDO so that Of can show it for other players' ravens.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace WeldaVex {
  /// <summary>
  /// All state is static, so the cooldown timers, position trackers and message queue are shared by
  /// every caller in the process rather than kept per player.
  /// </summary>
  internal static class Nicks {
    /// <summary>
    /// Holds the chosen nickname id. First may write an empty string here, and Current then falls
    /// back to the first open id.
    /// </summary>
    private const string ChosenKey = "RavenWatch_nick";
    /// <summary>
    /// Holds the comma-joined list of unlocked ids. Tick and Cmd treat a missing key, not an empty
    /// one, as a raven that has never been named, and run First only in that case.
    /// </summary>
    private const string OpenKey = "RavenWatch_nicks";
    /// <summary>
    /// Holds a copy of the OpenKey string taken by MarkSeen; any open id that is missing from this
    /// copy counts as new.
    /// </summary>
    private const string SeenKey = "RavenWatch_nickSeen";
    /// <summary>
    /// Holds "id:day" entries written by Dated. First records day -1 for deeds already met at
    /// naming time, so they can be told apart from deeds earned later.
    /// </summary>
    private const string DaysKey = "RavenWatch_nickDays";
    /// <summary>
    /// The player ZDO keys under which Publish writes the encoded current nickname of the first
    /// raven (ZdoH) and the second raven (ZdoM).
    /// </summary>
    private const string ZdoH = "RavenWatch_NickH";
    private const string ZdoM = "RavenWatch_NickM";
    /// <summary>
    /// The number of simple nicknames First draws for a new raven. It is also the smallest pool
    /// size before taken names are added back.
    /// </summary>
    private const int SimpleCount = 3;
    /// <summary>
    /// The number of recorded boss kills each boss deed in Deeds requires.
    /// </summary>
    internal const int BossTimes = 3;
    /// <summary>
    /// Stored on the player, not on a raven: the world time of a death that left items in the
    /// inventory. A further death within 1800 seconds of it counts as a graverun.
    /// </summary>
    private const string GraveKey = "RavenWatch_graveOwed";
    /// <summary>
    /// A latch that lets one filthy episode count only once. OnFilthy sets it and OnClean clears
    /// it.
    /// </summary>
    private const string FilthyKey = "RavenWatch_n_filthyNow";
    /// <summary>
    /// The world time at which NameDue started its countdown toward the first naming.
    /// </summary>
    private const string AwakeKey = "RavenWatch_nickAwake";
    /// <summary>
    /// The fraction of Trust.Need that a paid rename costs. For example, a Need of 40 gives ceil(40
    /// × 0.2) = 8 points, before the cap in RenameCost applies.
    /// </summary>
    internal const float RenameLoss = 0.2f;
    /// <summary>
    /// The rename cooldown in game days. Choose converts it to seconds and caps the result at
    /// 14340.
    /// </summary>
    internal const int RenameDays = 3;
    /// <summary>
    /// Holds "1" while a free rename is available. It is granted once on the first roll, whenever a
    /// Deed or Legend nickname is earned, and by Cmd; Choose consumes it.
    /// </summary>
    private const string FreeKey = "RavenWatch_nickFree";
    /// <summary>
    /// Marks that the one-time initial free rename has already been granted, so that Tick does not
    /// grant it again after it is spent.
    /// </summary>
    private const string FreeGivenKey = "RavenWatch_nickFree0";
    /// <summary>
    /// The WorldTime entry that holds when the paid-rename cooldown ends.
    /// </summary>
    private const string NextKey = "RavenWatch_nickNext";

    /// <summary>
    /// Simple nicknames are drawn only by First and never pass through Due. A For value of 1 limits
    /// a name to the first raven and 2 to the second, through Nick.Fits.
    /// </summary>
    private static readonly Nick[] Simple = new[] {
      N("s_syvoper",Lang.K("Сивопер"),Lang.K("Сивопере"),Kind.Simple,1,null),
      N("s_tykhokryl",Lang.K("Розумака"),Lang.K("Розумако"),Kind.Simple,1,null),
      N("s_vitrolet",Lang.K("Всезнайко"),Lang.K("Всезнайку"),Kind.Simple,1,null),
      N("s_yasnovyd",Lang.K("Мудрагель"),Lang.K("Мудрагелю"),Kind.Simple,1,null),
      N("s_sribnoper",Lang.K("Дзьобик"),Lang.K("Дзьобику"),Kind.Simple,1,null),
      N("s_mudrodziob",Lang.K("Філософ"),Lang.K("Філософе"),Kind.Simple,1,null),
      N("s_lehkokryl",Lang.K("Пухнастик"),Lang.K("Пухнастику"),Kind.Simple,1,null),
      N("s_khmarnyk",Lang.K("Зануда"),Lang.K("Занудо"),Kind.Simple,1,null),
      N("s_shepotun",Lang.K("Книжник"),Lang.K("Книжнику"),Kind.Simple,1,null),
      N("s_zoreper",Lang.K("Зорепер"),Lang.K("Зорепере"),Kind.Simple,1,null),
      N("s_synoper",Lang.K("Каркуша"),Lang.K("Каркушо"),Kind.Simple,1,null),
      N("s_tumanovyd",Lang.K("Тумановид"),Lang.K("Тумановиде"),Kind.Simple,1,null),
      N("s_kryvdziob",Lang.K("Шибеник"),Lang.K("Шибенику"),Kind.Simple,2,null),
      N("s_chornokryl",Lang.K("Чорнокрил"),Lang.K("Чорнокриле"),Kind.Simple,2,null),
      N("s_rvanoper",Lang.K("Хуліган"),Lang.K("Хулігане"),Kind.Simple,2,null),
      N("s_chornodziob",Lang.K("Бандюга"),Lang.K("Бандюго"),Kind.Simple,2,null),
      N("s_burevii",Lang.K("Буревій"),Lang.K("Буревію"),Kind.Simple,2,null),
      N("s_sazhoper",Lang.K("Головоріз"),Lang.K("Головорізе"),Kind.Simple,2,null),
      N("s_hromokryl",Lang.K("Розбишака"),Lang.K("Розбишако"),Kind.Simple,2,null),
      N("s_shkrebun",Lang.K("Злюка"),Lang.K("Злюко"),Kind.Simple,2,null),
      N("s_karkun",Lang.K("Каркало"),Lang.K("Каркало"),Kind.Simple,2,null),
      N("s_nichokryl",Lang.K("Нічокрил"),Lang.K("Нічокриле"),Kind.Simple,2,null),
      N("s_chortoper",Lang.K("Кусака"),Lang.K("Кусако"),Kind.Simple,2,null),
      N("s_h_professor",Lang.K("Професор"),Lang.K("Професоре"),Kind.Simple,1,null),
      N("s_h_mudryk",Lang.K("Мудрик"),Lang.K("Мудрику"),Kind.Simple,1,null),
      N("s_h_pidkazka",Lang.K("Підказка"),Lang.K("Підказко"),Kind.Simple,1,null),
      N("s_h_poradnyk",Lang.K("Порадник"),Lang.K("Порадниче"),Kind.Simple,1,null),
      N("s_h_vchenyi",Lang.K("Вчений"),Lang.K("Вчений"),Kind.Simple,1,null),
      N("s_h_mriinyk",Lang.K("Мрійник"),Lang.K("Мрійнику"),Kind.Simple,1,null),
      N("s_h_skromniaha",Lang.K("Скромняга"),Lang.K("Скромняго"),Kind.Simple,1,null),
      N("s_h_chystiulia",Lang.K("Чистюля"),Lang.K("Чистюле"),Kind.Simple,1,null),
      N("s_h_pushok",Lang.K("Пушок"),Lang.K("Пушку"),Kind.Simple,1,null),
      N("s_h_sychyk",Lang.K("Сичик"),Lang.K("Сичику"),Kind.Simple,1,null),
      N("s_h_lektor",Lang.K("Лектор"),Lang.K("Лекторе"),Kind.Simple,1,null),
      N("s_h_tsytatnyk",Lang.K("Цитатник"),Lang.K("Цитатнику"),Kind.Simple,1,null),
      N("s_h_zadumlyvyi",Lang.K("Задумливий"),Lang.K("Задумливий"),Kind.Simple,1,null),
      N("s_h_didus",Lang.K("Дідусь"),Lang.K("Дідусю"),Kind.Simple,1,null),
      N("s_h_erudyt",Lang.K("Ерудит"),Lang.K("Ерудите"),Kind.Simple,1,null),
      N("s_h_poet",Lang.K("Поет"),Lang.K("Поете"),Kind.Simple,1,null),
      N("s_h_movchun",Lang.K("Мовчун"),Lang.K("Мовчуне"),Kind.Simple,1,null),
      N("s_h_akuratyst",Lang.K("Акуратист"),Lang.K("Акуратисте"),Kind.Simple,1,null),
      N("s_h_misiatseper",Lang.K("Місяцепер"),Lang.K("Місяцепере"),Kind.Simple,1,null),
      N("s_h_svitanok",Lang.K("Світанок"),Lang.K("Світанку"),Kind.Simple,1,null),
      N("s_h_sribnokryl",Lang.K("Сріблокрил"),Lang.K("Сріблокриле"),Kind.Simple,1,null),
      N("s_m_beshketnyk",Lang.K("Бешкетник"),Lang.K("Бешкетнику"),Kind.Simple,2,null),
      N("s_m_shkidnyk",Lang.K("Шкідник"),Lang.K("Шкіднику"),Kind.Simple,2,null),
      N("s_m_proidysvit",Lang.K("Пройдисвіт"),Lang.K("Пройдисвіте"),Kind.Simple,2,null),
      N("s_m_khalamydnyk",Lang.K("Халамидник"),Lang.K("Халамиднику"),Kind.Simple,2,null),
      N("s_m_shmarkach",Lang.K("Шмаркач"),Lang.K("Шмаркачу"),Kind.Simple,2,null),
      N("s_m_burchalo",Lang.K("Бурчало"),Lang.K("Бурчало"),Kind.Simple,2,null),
      N("s_m_harchun",Lang.K("Гарчун"),Lang.K("Гарчуне"),Kind.Simple,2,null),
      N("s_m_dziobach",Lang.K("Дзьобач"),Lang.K("Дзьобачу"),Kind.Simple,2,null),
      N("s_m_svarlyvets",Lang.K("Сварливець"),Lang.K("Сварливцю"),Kind.Simple,2,null),
      N("s_m_skandalist",Lang.K("Скандаліст"),Lang.K("Скандалісте"),Kind.Simple,2,null),
      N("s_m_batiar",Lang.K("Батяр"),Lang.K("Батяре"),Kind.Simple,2,null),
      N("s_m_khartsyziaka",Lang.K("Харцизяка"),Lang.K("Харцизяко"),Kind.Simple,2,null),
      N("s_m_zabiiaka",Lang.K("Забіяка"),Lang.K("Забіяко"),Kind.Simple,2,null),
      N("s_m_buian",Lang.K("Буян"),Lang.K("Буяне"),Kind.Simple,2,null),
      N("s_m_mordobii",Lang.K("Мордобій"),Lang.K("Мордобою"),Kind.Simple,2,null),
      N("s_m_zlyden",Lang.K("Злидень"),Lang.K("Злидню"),Kind.Simple,2,null),
      N("s_m_kryvavokryl",Lang.K("Кривавокрил"),Lang.K("Кривавокриле"),Kind.Simple,2,null),
      N("s_m_popelokryl",Lang.K("Попелокрил"),Lang.K("Попелокриле"),Kind.Simple,2,null),
      N("s_m_temnoper",Lang.K("Темнопер"),Lang.K("Темнопере"),Kind.Simple,2,null),
    };
    /// <summary>
    /// Due matches these ids against the rolled temperament: "c_&lt;character id&gt;_" as a prefix,
    /// and "k_&lt;knack id&gt;" or "q_&lt;quirk id&gt;" exactly. For is 0, so both ravens can
    /// receive them, and Why becomes the small second line of the announcement.
    /// </summary>
    private static readonly Nick[] ByNorov = new[] {
      N("c_homebody_1",Lang.K("Пічкур"),Lang.K("Пічкуре"),Kind.Norov,0,Lang.K("Характер: Домосід")),
      N("c_homebody_2",Lang.K("Хатник"),Lang.K("Хатнику"),Kind.Norov,0,Lang.K("Характер: Домосід")),
      N("c_wanderer_1",Lang.K("Вітролов"),Lang.K("Вітролове"),Kind.Norov,0,Lang.K("Характер: Мандрівник")),
      N("c_wanderer_2",Lang.K("Бурлака"),Lang.K("Бурлако"),Kind.Norov,0,Lang.K("Характер: Мандрівник")),
      N("c_fidget_1",Lang.K("Вертихвіст"),Lang.K("Вертихвосте"),Kind.Norov,0,Lang.K("Характер: Непосида")),
      N("c_fidget_2",Lang.K("Дзиґа"),Lang.K("Дзиґо"),Kind.Norov,0,Lang.K("Характер: Непосида")),
      N("c_calm_1",Lang.K("Тюлень"),Lang.K("Тюленю"),Kind.Norov,0,Lang.K("Характер: Спокійний")),
      N("c_calm_2",Lang.K("Флегма"),Lang.K("Флегмо"),Kind.Norov,0,Lang.K("Характер: Спокійний")),
      N("c_watchful_1",Lang.K("Пильнозор"),Lang.K("Пильнозоре"),Kind.Norov,0,Lang.K("Характер: Сторожкий")),
      N("c_watchful_2",Lang.K("Параноїк"),Lang.K("Параноїку"),Kind.Norov,0,Lang.K("Характер: Сторожкий")),
      N("c_bold_1",Lang.K("Задирака"),Lang.K("Задирако"),Kind.Norov,0,Lang.K("Характер: Зухвалий")),
      N("c_bold_2",Lang.K("Шибайголова"),Lang.K("Шибайголово"),Kind.Norov,0,Lang.K("Характер: Зухвалий")),
      N("c_devoted_1",Lang.K("Вірнопер"),Lang.K("Вірнопере"),Kind.Norov,0,Lang.K("Характер: Відданий")),
      N("c_devoted_2",Lang.K("Хвостик"),Lang.K("Хвостику"),Kind.Norov,0,Lang.K("Характер: Відданий")),
      N("c_curious_1",Lang.K("Носопхай"),Lang.K("Носопхаю"),Kind.Norov,0,Lang.K("Характер: Цікавий")),
      N("c_curious_2",Lang.K("Чомучка"),Lang.K("Чомучко"),Kind.Norov,0,Lang.K("Характер: Цікавий")),
      N("c_proud_1",Lang.K("Павич"),Lang.K("Павичу"),Kind.Norov,0,Lang.K("Характер: Гордій")),
      N("c_proud_2",Lang.K("Чепурун"),Lang.K("Чепуруне"),Kind.Norov,0,Lang.K("Характер: Гордій")),
      N("c_tender_1",Lang.K("Голубок"),Lang.K("Голубку"),Kind.Norov,0,Lang.K("Характер: Лагідний")),
      N("c_tender_2",Lang.K("Лагідько"),Lang.K("Лагідьку"),Kind.Norov,0,Lang.K("Характер: Лагідний")),
      N("c_grumpy_1",Lang.K("Сич"),Lang.K("Сичу"),Kind.Norov,0,Lang.K("Характер: Буркотун")),
      N("c_grumpy_2",Lang.K("Сухар"),Lang.K("Сухарю"),Kind.Norov,0,Lang.K("Характер: Буркотун")),
      N("c_huntsman_1",Lang.K("Кігтяр"),Lang.K("Кігтярю"),Kind.Norov,0,Lang.K("Характер: Ловчий")),
      N("c_huntsman_2",Lang.K("Слідопит"),Lang.K("Слідопите"),Kind.Norov,0,Lang.K("Характер: Ловчий")),
      N("c_sweettooth_1",Lang.K("Ласоїд"),Lang.K("Ласоїде"),Kind.Norov,0,Lang.K("Характер: Ласогуб")),
      N("c_sweettooth_2",Lang.K("Смакун"),Lang.K("Смакуне"),Kind.Norov,0,Lang.K("Характер: Ласогуб")),
      N("k_heavy",Lang.K("Кувалда"),Lang.K("Кувалдо"),Kind.Norov,0,Lang.K("Хист: Важкий удар")),
      N("k_far",Lang.K("Ракета"),Lang.K("Ракето"),Kind.Norov,0,Lang.K("Хист: Далекий виліт")),
      N("k_quick",Lang.K("Метеор"),Lang.K("Метеоре"),Kind.Norov,0,Lang.K("Хист: Швидке крило")),
      N("k_thrifty",Lang.K("Скнара"),Lang.K("Скнаро"),Kind.Norov,0,Lang.K("Хист: Ощадний")),
      N("k_keen",Lang.K("Влучко"),Lang.K("Влучку"),Kind.Norov,0,Lang.K("Хист: Влучний")),
      N("k_eye",Lang.K("Підглядач"),Lang.K("Підглядачу"),Kind.Norov,0,Lang.K("Хист: Пильне око")),
      N("k_frugal",Lang.K("Аскет"),Lang.K("Аскете"),Kind.Norov,0,Lang.K("Хист: Невибагливий")),
      N("k_light",Lang.K("Лінивець"),Lang.K("Лінивцю"),Kind.Norov,0,Lang.K("Хист: Легке крило")),
      N("q_thief",Lang.K("Хапко"),Lang.K("Хапку"),Kind.Norov,0,Lang.K("Примха: Злодюжка")),
      N("q_picky",Lang.K("Вередун"),Lang.K("Вередуне"),Kind.Norov,0,Lang.K("Примха: Перебірливий")),
      N("q_grumbler",Lang.K("Буркун"),Lang.K("Буркуне"),Kind.Norov,0,Lang.K("Примха: Бурчун")),
      N("q_wet",Lang.K("Мокрохвіст"),Lang.K("Мокрохвосте"),Kind.Norov,0,Lang.K("Примха: Мокрий")),
      N("q_loud",Lang.K("Горлань"),Lang.K("Горланю"),Kind.Norov,0,Lang.K("Примха: Галасливий")),
      N("q_showoff",Lang.K("Хизун"),Lang.K("Хизуне"),Kind.Norov,0,Lang.K("Примха: Задавака")),
      N("q_jealous",Lang.K("Ревнивець"),Lang.K("Ревнивцю"),Kind.Norov,0,Lang.K("Примха: Ревнивий")),
      N("q_sleepy",Lang.K("Дрімко"),Lang.K("Дрімку"),Kind.Norov,0,Lang.K("Примха: Сонько")),
      N("q_chilly",Lang.K("Тремтун"),Lang.K("Тремтуне"),Kind.Norov,0,Lang.K("Примха: Мерзляк")),
      N("q_magpie",Lang.K("Барахольник"),Lang.K("Барахольнику"),Kind.Norov,0,Lang.K("Примха: Сорока")),
      N("q_willful",Lang.K("Упертюх"),Lang.K("Упертюху"),Kind.Norov,0,Lang.K("Примха: Свавільний")),
      N("q_timid",Lang.K("Боягуз"),Lang.K("Боягузе"),Kind.Norov,0,Lang.K("Примха: Боязкий")),
    };
    /// <summary>
    /// Each entry carries a predicate Earned(item, munin) that Due evaluates. Time-based counters
    /// grow by one per Tick second, so 10*3600 means ten hours and 120*60 means two hours. Distance
    /// counters are in metres. The e_ entries are Kind.Simple even though they are earned, so Earn
    /// never treats them as best and they grant no free rename. d_cutin asks 100 of the second
    /// raven and 40 of the first.
    /// </summary>
    private static readonly Nick[] Deeds = new[] {
      D("d_eikthyr",Lang.K("Оленеїд"),Lang.K("Оленеїде"),Kind.Deed,0,Lang.K("Тричі ви разом здолали Ейктюра"),(i,m)=>Bosses(i,"Eikthyr")>=BossTimes),
      D("d_elder",Lang.K("Лісоруб"),Lang.K("Лісорубе"),Kind.Deed,0,Lang.K("Тричі ви разом здолали Прадавнього"),(i,m)=>Bosses(i,"gd_king")>=BossTimes),
      D("d_bonemass",Lang.K("Смердюк"),Lang.K("Смердюче"),Kind.Deed,0,Lang.K("Тричі ви разом здолали Кістянку"),(i,m)=>Bosses(i,"Bonemass")>=BossTimes),
      D("d_moder",Lang.K("Ящірколов"),Lang.K("Ящірколове"),Kind.Deed,0,Lang.K("Тричі ви разом здолали Модера"),(i,m)=>Bosses(i,"Dragon")>=BossTimes),
      D("d_yagluth",Lang.K("Кістогриз"),Lang.K("Кістогризе"),Kind.Deed,0,Lang.K("Тричі ви разом здолали Яглута"),(i,m)=>Bosses(i,"GoblinKing")>=BossTimes),
      D("d_queen",Lang.K("Тарганобій"),Lang.K("Тарганобою"),Kind.Deed,0,Lang.K("Тричі ви разом здолали Королеву"),(i,m)=>Bosses(i,"SeekerQueen")>=BossTimes),
      D("d_fader",Lang.K("Вогнегасник"),Lang.K("Вогнегаснику"),Kind.Deed,0,Lang.K("Тричі ви разом здолали Фейдера"),(i,m)=>Bosses(i,"Fader")>=BossTimes),
      D("d_trust4",Lang.K("Підлиза"),Lang.K("Підлизо"),Kind.Deed,0,Lang.K("Довіра 5-го рівня"),(i,m)=>Trust.Level(i)>=5),
      D("d_strikes_m",Lang.K("Мордоклюй"),Lang.K("Мордоклюю"),Kind.Deed,2,Lang.K("Двісті влучних ударів"),(i,m)=>Strike.Flights(i)>=200),
      D("d_strikes_h",Lang.K("Снайпер"),Lang.K("Снайпере"),Kind.Deed,1,Lang.K("Двісті влучних ударів"),(i,m)=>Strike.Flights(i)>=200),
      D("d_deaths",Lang.K("Вдівець"),Lang.K("Вдівцю"),Kind.Deed,0,Lang.K("Тридцять разів бачив твою смерть"),(i,m)=>Count(i,"deaths")>=30),
      D("d_days",Lang.K("Старпер"),Lang.K("Старпере"),Kind.Deed,0,Lang.K("Сто двадцять днів разом"),(i,m)=>Count(i,"days")>=120),
      D("d_outings",Lang.K("Гуляка"),Lang.K("Гуляко"),Kind.Deed,0,Lang.K("Шістдесят прогулянок у небі"),(i,m)=>Count(i,"outs")>=60),
      D("d_sail",Lang.K("Шкіпер"),Lang.K("Шкіпере"),Kind.Deed,0,Lang.K("Сто кілометрів під вітрилом"),(i,m)=>Count(i,"sail")>=100*1000),
      D("d_thief",Lang.K("Клептоман"),Lang.K("Клептомане"),Kind.Deed,0,Lang.K("Тридцять крадіжок"),(i,m)=>Count(i,"thefts")>=30),
      D("d_chase",Lang.K("Ловець"),Lang.K("Ловцю"),Kind.Deed,0,Lang.K("П'ятдесят перемог у догонялках із чужими воронами"),(i,m)=>Count(i,"chasewins")>=50),
      D("d_perch",Lang.K("Сидень"),Lang.K("Сидню"),Kind.Deed,0,Lang.K("Десять годин на жердині"),(i,m)=>Count(i,"perch")>=10*3600),
      D("d_talker",Lang.K("Пліткар"),Lang.K("Пліткарю"),Kind.Deed,0,Lang.K("Говорив із воронами п'ятьох різних людей"),(i,m)=>Talkers(i,1)>=5),
      D("d_brother",Lang.K("Кум"),Lang.K("Куме"),Kind.Deed,0,Lang.K("П'ятнадцять розмов із воронами однієї людини"),(i,m)=>Talkers(i,15)>=1),
      D("e_trees",Lang.K("Лісник"),Lang.K("Ліснику"),Kind.Simple,0,Lang.K("Сто зрубаних дерев"),(i,m)=>Count(i,"trees")>=100),
      D("e_logs",Lang.K("Колун"),Lang.K("Колуне"),Kind.Simple,0,Lang.K("Сто розколотих колод"),(i,m)=>Count(i,"logs")>=100),
      D("e_rocks",Lang.K("Каменяр"),Lang.K("Каменярю"),Kind.Simple,0,Lang.K("Двісті розбитих каменів і жил"),(i,m)=>Count(i,"rocks")>=200),
      D("e_pickups",Lang.K("Підбирайло"),Lang.K("Підбирайло"),Kind.Simple,0,Lang.K("П'ятсот разів ти щось підня{в|ла} із землі"),(i,m)=>Count(i,"pickups")>=500),
      D("e_berries",Lang.K("Чорничник"),Lang.K("Чорничнику"),Kind.Simple,0,Lang.K("Сто зібраних ягід"),(i,m)=>Count(i,"berries")>=100),
      D("e_mushrooms",Lang.K("Грибник"),Lang.K("Грибнику"),Kind.Simple,0,Lang.K("Сто зібраних грибів"),(i,m)=>Count(i,"mushrooms")>=100),
      D("e_crops",Lang.K("Городник"),Lang.K("Городнику"),Kind.Simple,0,Lang.K("Сто зібраних з грядки"),(i,m)=>Count(i,"crops")>=100),
      D("e_bees",Lang.K("Бджоляр"),Lang.K("Бджолярю"),Kind.Simple,0,Lang.K("Двадцять разів брав мед у бджіл"),(i,m)=>Count(i,"bees")>=20),
      D("e_sap",Lang.K("Смоляк"),Lang.K("Смоляче"),Kind.Simple,0,Lang.K("Двадцять разів збирав сік"),(i,m)=>Count(i,"sap")>=20),
      D("e_jumps",Lang.K("Стрибунець"),Lang.K("Стрибунцю"),Kind.Simple,0,Lang.K("Тисяча стрибків. Йому на плечі — кожен"),(i,m)=>Count(i,"jumps")>=1000),
      D("e_arrows",Lang.K("Лучник"),Lang.K("Лучнику"),Kind.Simple,0,Lang.K("П'ятсот пущених стріл"),(i,m)=>Count(i,"arrows")>=500),
      D("e_doors",Lang.K("Воротар"),Lang.K("Воротарю"),Kind.Simple,0,Lang.K("Триста відчинених дверей"),(i,m)=>Count(i,"doors")>=300),
      D("e_tamed",Lang.K("Пастух"),Lang.K("Пастуше"),Kind.Simple,0,Lang.K("П'ятеро приручених звірів"),(i,m)=>Count(i,"tamed")>=5),
      D("e_crafts",Lang.K("Майстер"),Lang.K("Майстре"),Kind.Simple,0,Lang.K("Сто зроблених і покращених речей"),(i,m)=>Count(i,"crafts")>=100),
      D("e_grill",Lang.K("Шашличник"),Lang.K("Шашличнику"),Kind.Simple,0,Lang.K("П'ятдесят шматків м'яса з вогню"),(i,m)=>Count(i,"grill")>=50),
      D("e_graves",Lang.K("Гробар"),Lang.K("Гробарю"),Kind.Simple,0,Lang.K("П'ять разів забирав свої речі з могили"),(i,m)=>Count(i,"graves")>=5),
      D("e_build",Lang.K("Тесля"),Lang.K("Теслю"),Kind.Simple,0,Lang.K("Триста збудованих шматків"),(i,m)=>Count(i,"build")>=300),
      D("e_fish",Lang.K("Вудкар"),Lang.K("Вудкарю"),Kind.Simple,0,Lang.K("Десять спійманих риб"),(i,m)=>Count(i,"fish")>=10),
      D("e_portal",Lang.K("Порталник"),Lang.K("Порталнику"),Kind.Simple,0,Lang.K("Тридцять порталів"),(i,m)=>Count(i,"portal")>=30),
      D("e_sleep",Lang.K("Подушка"),Lang.K("Подушко"),Kind.Simple,0,Lang.K("Десять ночей у ліжку"),(i,m)=>Count(i,"sleep")>=10),
      D("e_eat",Lang.K("Їдок"),Lang.K("Їдоку"),Kind.Simple,0,Lang.K("Сто разів ти поїв"),(i,m)=>Count(i,"eat")>=100),
      D("e_falls",Lang.K("Падало"),Lang.K("Падало"),Kind.Simple,0,Lang.K("Десять падінь"),(i,m)=>Count(i,"fall")>=10),
      D("e_swim",Lang.K("Плавунець"),Lang.K("Плавунцю"),Kind.Simple,0,Lang.K("П'ять хвилин у воді"),(i,m)=>Count(i,"swim")>=60*5),
      D("e_dungeon",Lang.K("Печерник"),Lang.K("Печернику"),Kind.Simple,0,Lang.K("П'ять разів під землею"),(i,m)=>Count(i,"dungeon")>=5),
      D("e_fed",Lang.K("Ласунчик"),Lang.K("Ласунчику"),Kind.Simple,0,Lang.K("Двадцять разів ти його нагодував"),(i,m)=>Count(i,"fed")>=20),
      D("e_days",Lang.K("Приятель"),Lang.K("Приятелю"),Kind.Simple,0,Lang.K("Двадцять днів разом"),(i,m)=>Count(i,"days")>=20),
      D("e_level",Lang.K("Учень"),Lang.K("Учню"),Kind.Simple,0,Lang.K("Двадцять разів ти чогось навчився"),(i,m)=>Count(i,"level")>=20),
      D("e_cook",Lang.K("Кухарчук"),Lang.K("Кухарчуку"),Kind.Simple,0,Lang.K("Тридцять приготованих страв"),(i,m)=>Count(i,"cook")>=30),
      D("d_falls",Lang.K("Гепало"),Lang.K("Гепало"),Kind.Deed,0,Lang.K("Сто разів бачив, як ти гепаєшся"),(i,m)=>Count(i,"fall")>=100),
      D("d_neardeath",Lang.K("Везунчик"),Lang.K("Везунчику"),Kind.Deed,0,Lang.K("Тридцять разів ти ледь не вме{р|рла} — і вижи{в|ла}"),(i,m)=>Count(i,"near")>=30),
      D("d_flee",Lang.K("Драпака"),Lang.K("Драпако"),Kind.Deed,0,Lang.K("Тридцять разів ви разом драпали від ворога"),(i,m)=>Count(i,"flee")>=30),
      D("d_escaped",Lang.K("Мазило"),Lang.K("Мазило"),Kind.Deed,0,Lang.K("П'ятдесят разів поранений звір утік від тебе"),(i,m)=>Count(i,"escaped")>=50),
      D("d_eat",Lang.K("Ненажера"),Lang.K("Ненажеро"),Kind.Deed,0,Lang.K("Чотириста разів дивився, як ти їси. Сам не їв"),(i,m)=>Count(i,"eat")>=400),
      D("d_sleep",Lang.K("Будильник"),Lang.K("Будильнику"),Kind.Deed,0,Lang.K("П'ятдесят ночей ти спа{в|ла}, а він стеріг"),(i,m)=>Count(i,"sleep")>=50),
      D("d_portal",Lang.K("Фокусник"),Lang.K("Фокуснику"),Kind.Deed,0,Lang.K("Сто п'ятдесят разів зникав і з'являвся з тобою в порталі"),(i,m)=>Count(i,"portal")>=150),
      D("d_fish",Lang.K("Рибалка"),Lang.K("Рибалко"),Kind.Deed,0,Lang.K("Сто риб — і жодної йому"),(i,m)=>Count(i,"fish")>=100),
      D("d_build",Lang.K("Виконроб"),Lang.K("Виконробе"),Kind.Deed,0,Lang.K("Три тисячі збудованих тобою шматків під його наглядом"),(i,m)=>Count(i,"build")>=3000),
      D("d_cook",Lang.K("Кухар"),Lang.K("Кухарю"),Kind.Deed,0,Lang.K("Двісті страв, приготованих при ньому"),(i,m)=>Count(i,"cook")>=200),
      D("d_pet",Lang.K("Цуцик"),Lang.K("Цуцику"),Kind.Deed,0,Lang.K("П'ятдесят разів ти глади{в|ла} тварин. Не його"),(i,m)=>Count(i,"pet")>=50),
      D("d_pick",Lang.K("Ягодоїд"),Lang.K("Ягодоїде"),Kind.Deed,0,Lang.K("Три тисячі ягід, грибів і всякого зібраного"),(i,m)=>Count(i,"pick")>=3000),
      D("d_dungeon",Lang.K("Підвальник"),Lang.K("Підвальнику"),Kind.Deed,0,Lang.K("Тридцять разів лазив з тобою під землю"),(i,m)=>Count(i,"dungeon")>=30),
      D("d_chop",Lang.K("Бобер"),Lang.K("Бобре"),Kind.Deed,0,Lang.K("Десять тисяч ударів сокирою при ньому"),(i,m)=>Count(i,"chop")>=10000),
      D("d_mine",Lang.K("Шахтар"),Lang.K("Шахтарю"),Kind.Deed,0,Lang.K("Десять тисяч ударів кайлом при ньому"),(i,m)=>Count(i,"mine")>=10000),
      D("d_level",Lang.K("Ботан"),Lang.K("Ботане"),Kind.Deed,0,Lang.K("Триста разів ти чогось навчився"),(i,m)=>Count(i,"level")>=300),
      D("d_heavy",Lang.K("Віслюк"),Lang.K("Віслюче"),Kind.Deed,0,Lang.K("Годину ви разом тягли більше, ніж можна"),(i,m)=>Count(i,"heavy")>=3600),
      D("d_swim",Lang.K("Качка"),Lang.K("Качко"),Kind.Deed,0,Lang.K("Півгодини плавав з тобою. На плечі. Мокрий"),(i,m)=>Count(i,"swim")>=1800),
      D("d_fed",Lang.K("Годованець"),Lang.K("Годованцю"),Kind.Deed,0,Lang.K("Сто п'ятдесят разів ти його нагодував"),(i,m)=>Count(i,"fed")>=150),
      D("d_offs",Lang.K("Перекотиполе"),Lang.K("Перекотиполе"),Kind.Deed,0,Lang.K("П'ятдесят разів ти знима{в|ла} його з плеча"),(i,m)=>Count(i,"offs")>=50),
      D("d_crits",Lang.K("Критикан"),Lang.K("Критикане"),Kind.Deed,0,Lang.K("Сто критичних ударів"),(i,m)=>Count(i,"crits")>=100),
      D("d_raids",Lang.K("Партизан"),Lang.K("Партизане"),Kind.Deed,0,Lang.K("Десять набігів ви вистояли разом"),(i,m)=>Count(i,"raids")>=10),
      D("d_mead",Lang.K("Бражник"),Lang.K("Бражнику"),Kind.Deed,0,Lang.K("Вісімдесят медів, випитих при ньому"),(i,m)=>Count(i,"mead")>=80),
      D("d_stuffed",Lang.K("Пузань"),Lang.K("Пузаню"),Kind.Deed,0,Lang.K("Тридцять разів наївся донесхочу"),(i,m)=>Count(i,"stuffed")>=30),
      D("d_starve",Lang.K("Кощій"),Lang.K("Кощію"),Kind.Deed,0,Lang.K("П'ять днів голодував. Пам'ятає кожен"),(i,m)=>Count(i,"starveday")>=5),
      D("d_trusted",Lang.K("Повірник"),Lang.K("Повірнику"),Kind.Deed,0,Lang.K("Двадцять п'ять його власних прохань, виконаних тобою"),(i,m)=>Count(i,"reqs")>=Requests.NickAt),
      D("d_words",Lang.K("Тріпло"),Lang.K("Тріпло"),Kind.Deed,0,Lang.K("Вісім слів, яких ти його навчи{в|ла}, і всі каже чисто"),(i,m)=>Words.AllClean(i)),
      D("d_sips",Lang.K("Сомельє"),Lang.K("Сомельє"),Kind.Deed,0,Lang.K("Десять разів хильнув твоєї медовухи"),(i,m)=>Count(i,"sips")>=10),
      D("d_newton",Lang.K("Ньютон"),Lang.K("Ньютоне"),Kind.Deed,0,Lang.K("П'ять разів дерево впало тобі на голову"),(i,m)=>Count(i,"treehit")>=5),
      D("d_skydive",Lang.K("Парашутист"),Lang.K("Парашутисте"),Kind.Deed,0,Lang.K("Десять разів ти розби{вся|лася} на смерть, падаючи з висоти"),(i,m)=>Count(i,"falldeath")>=10),
      D("d_shame",Lang.K("Ганьба"),Lang.K("Ганьбо"),Kind.Deed,0,Lang.K("Тричі тебе вбила Шия, Грейлінг чи вепр"),(i,m)=>Count(i,"shame")>=3),
      D("d_donor",Lang.K("Донор"),Lang.K("Доноре"),Kind.Deed,0,Lang.K("П'ять разів тебе висмоктав смертоносний комар"),(i,m)=>Count(i,"squito")>=5),
      D("d_smoked",Lang.K("Копчений"),Lang.K("Копчений"),Kind.Deed,0,Lang.K("Дві години ви разом коптилися в диму"),(i,m)=>Count(i,"smoke")>=120*60),
      D("d_icicle",Lang.K("Бурулька"),Lang.K("Бурулько"),Kind.Deed,0,Lang.K("Дві години ви разом мерзли"),(i,m)=>Count(i,"cold")>=120*60),
      D("d_nudist",Lang.K("Нудист"),Lang.K("Нудисте"),Kind.Deed,0,Lang.K("Година пригод без жодної броні"),(i,m)=>Count(i,"naked")>=3600),
      D("d_statue",Lang.K("Пам'ятник"),Lang.K("Пам'ятнику"),Kind.Deed,0,Lang.K("Пів години ти стоя{в|ла} на одному місці, а він дивився"),(i,m)=>Count(i,"statue")>=1),
      D("d_boomerang",Lang.K("Бумеранг"),Lang.K("Бумерангу"),Kind.Deed,0,Lang.K("Десять разів ти вме{р|рла} дорогою до власної могили"),(i,m)=>Count(i,"graverun")>=10),
      D("d_titanic",Lang.K("Титанік"),Lang.K("Титаніку"),Kind.Deed,0,Lang.K("Тричі корабель розвалився просто під вами"),(i,m)=>Count(i,"wreck")>=3),
      D("d_cucumber",Lang.K("Огірок"),Lang.K("Огірку"),Kind.Deed,0,Lang.K("Годину ви разом ходили отруєні"),(i,m)=>Count(i,"poison")>=3600),
      D("d_punchbag",Lang.K("Груша"),Lang.K("Груше"),Kind.Deed,0,Lang.K("Десять разів тебе вбив бос"),(i,m)=>Count(i,"bossdeath")>=10),
      D("d_boxer",Lang.K("Боксер"),Lang.K("Боксере"),Kind.Deed,0,Lang.K("П'ятдесят ворогів убито голими руками"),(i,m)=>Count(i,"fists")>=50),
      D("d_hamster",Lang.K("Хом'як"),Lang.K("Хом'яче"),Kind.Deed,0,Lang.K("Сто разів щось не влізло в торбу"),(i,m)=>Count(i,"noroom")>=100),
      D("d_spender",Lang.K("Транжира"),Lang.K("Транжиро"),Kind.Deed,0,Lang.K("Десять тисяч монет лишилося в торговців"),(i,m)=>Count(i,"coins")>=10000),
      D("d_disco",Lang.K("Диско"),Lang.K("Диско"),Kind.Deed,0,Lang.K("Сто танців. Він теж танцював"),(i,m)=>Count(i,"dance")>=100),
      D("d_jockey",Lang.K("Жокей"),Lang.K("Жокею"),Kind.Deed,0,Lang.K("Година верхи на звірах"),(i,m)=>Count(i,"ride")>=3600),
      D("d_carter",Lang.K("Візник"),Lang.K("Візнику"),Kind.Deed,0,Lang.K("Десять кілометрів із возом"),(i,m)=>Count(i,"cart")>=10*1000),
      D("d_fishdive",Lang.K("Баклан"),Lang.K("Баклане"),Kind.Deed,0,Lang.K("П'ятдесят риб, яких сам вихопив з води"),(i,m)=>Count(i,"fishdive")>=50),
      D("d_beastplay",Lang.K("Нянька"),Lang.K("Нянько"),Kind.Deed,0,Lang.K("Сто разів грався в доганялки з твоїм звіром"),(i,m)=>Count(i,"beastplay")>=100),
      D("d_shipplay",Lang.K("Чайка"),Lang.K("Чайко"),Kind.Deed,0,Lang.K("Тридцять разів грався за кормою корабля"),(i,m)=>Count(i,"shipplay")>=30),
      D("d_newgear",Lang.K("Модник"),Lang.K("Моднику"),Kind.Deed,0,Lang.K("Сорок разів оглянув на тобі обнову"),(i,m)=>Count(i,"newgear")>=40),
      D("d_cutin",Lang.K("Перебивало"),Lang.K("Перебивало"),Kind.Deed,0,Lang.K("Багато разів перебив іншого ворона на півслові"),(i,m)=>Count(i,"cutins")>=(m?100:40)),
      D("d_siege",Lang.K("Оборонець"),Lang.K("Оборонцю"),Kind.Deed,0,Lang.K("Вистояв з тобою облогу гнізда"),(i,m)=>Count(i,"sieges")>=1),
      D("e_bath",Lang.K("Плюскало"),Lang.K("Плюскало"),Kind.Simple,0,Lang.K("Десять купань"),(i,m)=>Count(i,"baths")>=10),
      D("d_baths",Lang.K("Мийдодір"),Lang.K("Мийдодіре"),Kind.Deed,0,Lang.K("Сто купань"),(i,m)=>Count(i,"baths")>=100),
      D("d_scrub",Lang.K("Мазунчик"),Lang.K("Мазунчику"),Kind.Deed,0,Lang.K("Тридцять разів ти ми{в|ла} його власними руками"),(i,m)=>Count(i,"scrubs")>=30),
      D("d_tub",Lang.K("Барин"),Lang.K("Барине"),Kind.Deed,0,Lang.K("Двадцять разів купався з тобою в гарячій купелі"),(i,m)=>Count(i,"tubs")>=20),
      D("d_filthy",Lang.K("Замазура"),Lang.K("Замазуро"),Kind.Deed,0,Lang.K("Двадцять разів заріс брудом по самий дзьоб"),(i,m)=>Count(i,"filthy")>=20),
      D("d_mud",Lang.K("Болотяник"),Lang.K("Болотянику"),Kind.Deed,0,Lang.K("Десять разів вимазався болотом до краю"),(i,m)=>Count(i,"filthy_mud")>=10),
      D("d_ash",Lang.K("Сажотрус"),Lang.K("Сажотрусе"),Kind.Deed,0,Lang.K("Десять разів засипаний попелом до краю"),(i,m)=>Count(i,"filthy_ash")>=10),
      D("d_gore",Lang.K("Упир"),Lang.K("Упирю"),Kind.Deed,2,Lang.K("Десять разів по дзьоб у чужій крові"),(i,m)=>Count(i,"filthy_blood")>=10),
      D("d_bones",Lang.K("Могильник"),Lang.K("Могильнику"),Kind.Deed,0,Lang.K("Десять разів вивалявся в мертвечині до краю"),(i,m)=>Count(i,"filthy_bones")>=10),
      D("l_angel",Lang.K("Ангел"),Lang.K("Ангеле"),Kind.Legend,1,Lang.K("П'ятдесят разів витягнув тебе з того світу («Останній шанс»)"),(i,m)=>Count(i,"saved")>=50),
      D("l_berserk",Lang.K("Берсерк"),Lang.K("Берсерку"),Kind.Legend,2,Lang.K("Сто п'ятдесят разів впадав у криваву лють"),(i,m)=>Count(i,"fury")>=150),
      D("l_godslayer",Lang.K("Богоклюй"),Lang.K("Богоклюю"),Kind.Legend,0,Lang.K("Власним ударом добив трьох різних босів"),(i,m)=>List(i,"RavenWatch_n_felled").Count>=3),
      D("l_deathless",Lang.K("Талісман"),Lang.K("Талісмане"),Kind.Legend,0,Lang.K("Сто днів поспіль поруч із тобою — і жодної твоєї смерті"),(i,m)=>Count(i,"alive")>=100),
      D("l_lands",Lang.K("Турист"),Lang.K("Туристе"),Kind.Legend,0,Lang.K("Побував з тобою в усіх семи краях і пройшов тисячу кілометрів"),(i,m)=>Lands(i)>=Realms.Length && Count(i,"dist")>=1000*1000),
      D("l_reaper",Lang.K("М'ясник"),Lang.K("М'ясниче"),Kind.Legend,2,Lang.K("Три тисячі вбитих при ньому, з них сотня зіркових"),(i,m)=>Count(i,"kills")>=3000 && Count(i,"stars")>=100),
      D("l_allseer",Lang.K("Шпигун"),Lang.K("Шпигуне"),Kind.Legend,1,Lang.K("Сто розвідок і двадцять п'ять нових рунних каменів"),(i,m)=>Count(i,"scouts")>=100 && Count(i,"lore")>=25),
      D("l_eternal",Lang.K("Дідуган"),Lang.K("Дідугане"),Kind.Legend,0,Lang.K("Чотириста днів разом"),(i,m)=>Count(i,"days")>=400),
      D("l_envoy",Lang.K("Улюбленець"),Lang.K("Улюбленцю"),Kind.Legend,0,Lang.K("Сто днів поспіль на найвищій довірі — і жодного дня голоду"),(i,m)=>Count(i,"envoy")>=100),
      D("l_skald",Lang.K("Тамада"),Lang.K("Тамадо"),Kind.Legend,0,Lang.K("Говорив із воронами шістьох різних людей, і двоє з тих воронів мали заслужене ім'я"),(i,m)=>Talkers(i,1)>=6 && List(i,"RavenWatch_n_famed").Count>=2),
      D("l_errands",Lang.K("Посланець"),Lang.K("Посланцю"),Kind.Legend,0,Lang.K("Сто доручень Одіна, і серед них хоча б одне золоте"),(i,m)=>Count(i,"errands")>=100 && Count(i,"goldens")>=1),
      D("l_saga",Lang.K("Ярл"),Lang.K("Ярле"),Kind.Legend,0,Lang.K("Десять боїв, гідних саги"),(i,m)=>Count(i,"sagas")>=10),
      D("l_master",Lang.K("Сенсей"),Lang.K("Сенсею"),Kind.Legend,0,Lang.K("Довів вишкіл удару до кінця"),(i,m)=>Strike.Level(i)>=30),
      D("l_champions",Lang.K("Звіробій"),Lang.K("Звіробою"),Kind.Legend,0,Lang.K("П'ятнадцять ватажків упали при ньому"),(i,m)=>Count(i,"champs")>=15),
      D("l_post",Lang.K("Листоноша"),Lang.K("Листоноше"),Kind.Legend,0,Lang.K("П'ятдесят листів і посилок доніс до чужих рук"),(i,m)=>Count(i,"post")>=50),
      D("l_tamer",Lang.K("Приборкувач"),Lang.K("Приборкувачу"),Kind.Legend,2,Lang.K("Тридцять звірів приборкав, сидячи в них на голові"),(i,m)=>Count(i,"mtamed")>=30),
      D("l_revenge",Lang.K("Месник"),Lang.K("Меснику"),Kind.Legend,2,Lang.K("Двадцять разів помстився за твою смерть"),(i,m)=>Count(i,"revenge")>=20),
      D("l_seer",Lang.K("Віщун"),Lang.K("Віщуне"),Kind.Legend,1,Lang.K("П'ятдесят ранків віщував тобі небо й набіги"),(i,m)=>Count(i,"omens")>=50),
      D("l_brother",Lang.K("Побратим"),Lang.K("Побратиме"),Kind.Legend,0,Lang.K("Найближчий друг ворона іншої людини — і п'ятдесят боїв зграєю"),(i,m)=>Count(i,"pack")>=50 && Bonds.HasClose(i)),
      D("l_chosen",Lang.K("Обранець"),Lang.K("Обранцю"),Kind.Legend,0,Lang.K("Усі п'ять золотих рун у ньому, і один дар доведений до третьої"),(i,m)=>GiftUp.Used(i)>=5 && TopGift(i)),
    };
    // The second raven's own word for a deed: a deed open to both ravens is split into one per raven.
    private static readonly Dictionary<string,string[]> MuninWord =
      new Dictionary<string,string[]>() {
        {"d_eikthyr",Lang.Keys("Рогоклюй","Рогоклюю")},{"d_elder",Lang.Keys("Дуборіз","Дуборізе")},
        {"d_bonemass",Lang.Keys("Гнилоклюв","Гнилоклюве")},{"d_moder",Lang.Keys("Драконоїд","Драконоїде")},
        {"d_yagluth",Lang.Keys("Черепоклюй","Черепоклюю")},{"d_queen",Lang.Keys("Жукодав","Жукодаве")},
        {"d_fader",Lang.Keys("Попелюх","Попелюху")},{"d_trust4",Lang.Keys("Підлабузник","Підлабузнику")},
        {"d_deaths",Lang.Keys("Гробокоп","Гробокопе")},{"d_days",Lang.Keys("Хрич","Хричу")},
        {"d_outings",Lang.Keys("Волоцюга","Волоцюго")},{"d_sail",Lang.Keys("Боцман","Боцмане")},
        {"d_thief",Lang.Keys("Злодюга","Злодюго")},{"d_chase",Lang.Keys("Хвостоклюй","Хвостоклюю")},
        {"d_perch",Lang.Keys("Нероба","Неробо")},{"d_talker",Lang.Keys("Базікало","Базікало")},
        {"d_brother",Lang.Keys("Сват","Свате")},{"d_falls",Lang.Keys("Реготун","Реготуне")},
        {"d_neardeath",Lang.Keys("Живчик","Живчику")},{"d_flee",Lang.Keys("Дезертир","Дезертире")},
        {"d_escaped",Lang.Keys("Криворук","Криворуче")},{"d_eat",Lang.Keys("Обжора","Обжоро")},
        {"d_sleep",Lang.Keys("Вартовий","Вартовий")},{"d_portal",Lang.Keys("Шахрай","Шахраю")},
        {"d_fish",Lang.Keys("Рибожер","Рибожере")},{"d_build",Lang.Keys("Бригадир","Бригадире")},
        {"d_cook",Lang.Keys("Дегустатор","Дегустаторе")},{"d_pet",Lang.Keys("Ревнюк","Ревнюче")},
        {"d_pick",Lang.Keys("Обдирайло","Обдирайло")},{"d_dungeon",Lang.Keys("Кротяра","Кротяро")},
        {"d_chop",Lang.Keys("Дроворуб","Дроворубе")},{"d_mine",Lang.Keys("Довбня","Довбне")},
        {"d_level",Lang.Keys("Зубрила","Зубрило")},{"d_heavy",Lang.Keys("Ішак","Ішаче")},
        {"d_swim",Lang.Keys("Щур","Щуре")},{"d_fed",Lang.Keys("Ненаситний","Ненаситний")},
        {"d_offs",Lang.Keys("Скривджений","Скривджений")},{"d_crits",Lang.Keys("Різник","Різнику")},
        {"d_raids",Lang.Keys("Рубака","Рубако")},{"d_mead",Lang.Keys("П'яниця","П'янице")},
        {"d_sips",Lang.Keys("Алкаш","Алкашу")},
        {"d_stuffed",Lang.Keys("Черевань","Череваню")},{"d_starve",Lang.Keys("Скелет","Скелете")},
        {"d_trusted",Lang.Keys("Пахан","Пахане")},{"d_words",Lang.Keys("Пиздабол","Пиздоболе")},
        {"d_newton",Lang.Keys("Дубоголов","Дубоголове")},{"d_skydive",Lang.Keys("Млинець","Млинцю")},
        {"d_shame",Lang.Keys("Позорище","Позорище")},{"d_donor",Lang.Keys("Поколотий","Поколотий")},
        {"d_smoked",Lang.Keys("Ковбаса","Ковбасо")},{"d_icicle",Lang.Keys("Відморозок","Відморозку")},
        {"d_nudist",Lang.Keys("Голодупий","Голодупий")},{"d_statue",Lang.Keys("Пеньок","Пеньку")},
        {"d_boomerang",Lang.Keys("Повторюха","Повторюхо")},{"d_titanic",Lang.Keys("Бульк","Бульку")},
        {"d_cucumber",Lang.Keys("Блювун","Блювуне")},{"d_punchbag",Lang.Keys("Відбивна","Відбивна")},
        {"d_boxer",Lang.Keys("Костолом","Костоломе")},{"d_hamster",Lang.Keys("Жмот","Жмоте")},
        {"d_spender",Lang.Keys("Мажор","Мажоре")},{"d_disco",Lang.Keys("Тверкун","Тверкуне")},
        {"d_jockey",Lang.Keys("Ковбоїна","Ковбоїно")},{"d_carter",Lang.Keys("Конячка","Конячко")},
        {"e_trees",Lang.Keys("Сокирник","Сокирнику")},{"e_logs",Lang.Keys("Тріскун","Тріскуне")},
        {"e_rocks",Lang.Keys("Каменолом","Каменоломе")},{"e_pickups",Lang.Keys("Хапун","Хапуне")},
        {"e_berries",Lang.Keys("Чорнорот","Чорнороте")},{"e_mushrooms",Lang.Keys("Мухомор","Мухоморе")},
        {"e_crops",Lang.Keys("Бур'ян","Бур'яне")},{"e_bees",Lang.Keys("Покусаний","Покусаний")},
        {"e_sap",Lang.Keys("Липкий","Липкий")},{"e_jumps",Lang.Keys("Блоха","Блохо")},
        {"e_arrows",Lang.Keys("Стріляка","Стріляко")},{"e_doors",Lang.Keys("Скрипун","Скрипуне")},
        {"e_tamed",Lang.Keys("Псар","Псарю")},{"e_crafts",Lang.Keys("Халтурник","Халтурнику")},
        {"e_grill",Lang.Keys("Шкварка","Шкварко")},{"e_graves",Lang.Keys("Мародер","Мародере")},
        {"e_build",Lang.Keys("Цвяхоїд","Цвяхоїде")},{"e_fish",Lang.Keys("Рибоклюй","Рибоклюю")},
        {"e_portal",Lang.Keys("Зникайло","Зникайло")},{"e_sleep",Lang.Keys("Хропун","Хропуне")},
        {"e_eat",Lang.Keys("Жерун","Жеруне")},{"e_falls",Lang.Keys("Сміхун","Сміхуне")},
        {"e_swim",Lang.Keys("Утопленик","Утопленику")},{"e_dungeon",Lang.Keys("Кріт","Кроте")},
        {"e_fed",Lang.Keys("Ласун","Ласуне")},{"e_days",Lang.Keys("Сусіда","Сусідо")},
        {"e_level",Lang.Keys("Недоук","Недоуку")},{"e_cook",Lang.Keys("Нюхач","Нюхачу")},
        {"l_godslayer",Lang.Keys("Богоїд","Богоїде")},{"l_deathless",Lang.Keys("Безсмертник","Безсмертнику")},
        {"l_lands",Lang.Keys("Бродяга","Бродяго")},{"l_eternal",Lang.Keys("Пращур","Пращуре")},
        {"l_envoy",Lang.Keys("Пестунчик","Пестунчику")},{"l_skald",Lang.Keys("Горлодер","Горлодере")},
        {"d_fishdive",Lang.Keys("Пелікан","Пелікане")},{"d_beastplay",Lang.Keys("Дражнило","Дражнило")},
        {"d_shipplay",Lang.Keys("Альбатрос","Альбатросе")},{"d_newgear",Lang.Keys("Прискіпа","Прискіпо")},
        {"d_cutin",Lang.Keys("Встрявало","Встрявало")},{"d_siege",Lang.Keys("Цербер","Цербере")},
        {"l_chosen",Lang.Keys("Блатний","Блатний")},
        {"e_bath",Lang.Keys("Хлюпик","Хлюпику")},{"d_baths",Lang.Keys("Водолаз","Водолазе")},
        {"d_scrub",Lang.Keys("Мочалка","Мочалко")},{"d_tub",Lang.Keys("Буржуй","Буржую")},
        {"d_filthy",Lang.Keys("Свинота","Свиното")},{"d_mud",Lang.Keys("Жабоїд","Жабоїде")},
        {"d_ash",Lang.Keys("Головешка","Головешко")},{"d_bones",Lang.Keys("Трупоїд","Трупоїде")},
        {"l_errands",Lang.Keys("Наймит","Наймите")},{"l_saga",Lang.Keys("Отаман","Отамане")},
        {"l_master",Lang.Keys("Кат","Кате")},{"l_champions",Lang.Keys("Шкуродер","Шкуродере")},
        {"l_post",Lang.Keys("Кур'єр","Кур'єре")},{"l_brother",Lang.Keys("Корєш","Корєшу")},
      };

    /// <summary>
    /// _deeds is built lazily by AllDeeds and _byId by Find; both stay fixed for the rest of the
    /// process.
    /// </summary>
    private static List<Nick> _deeds;
    private static Dictionary<string,Nick> _byId;

    /// <summary>
    /// Biome names compared against GetCurrentBiome().ToString(). l_lands requires all of them,
    /// through Realms.Length.
    /// </summary>
    private static readonly string[] Realms = { "Meadows", "BlackForest", "Swamp",
      "Mountain", "Plains", "Mistlands", "AshLands" };
    /// <summary>
    /// Attacker prefab names whose kill of the player counts toward the "shame" counter.
    /// </summary>
    private static readonly string[] Weaklings = { "Neck", "Greyling", "Boar", "Boar_piggy" };
    /// <summary>
    /// Time.time stamps used to rate-limit OnTreeHit (3 s), OnNoRoom (20 s) and OnEmote (20 s). The
    /// limits are process-wide, not per player.
    /// </summary>
    private static float _treeAt;
    private static float _noRoomAt;
    private static float _danceAt;
    /// <summary>
    /// _next limits Tick to one pass per second, and _checkAt limits Earn to one pass every five
    /// seconds.
    /// </summary>
    private static float _next;
    private static float _checkAt;
    /// <summary>
    /// Positions from the previous Tick pass. Each tick's distance is measured from them, and they
    /// are overwritten on every pass.
    /// </summary>
    private static Vector3 _sailFrom;
    private static Vector3 _walkFrom;
    private static bool _sailing;
    /// <summary>
    /// The last satiety zone for each slot (0 is the first raven, 1 the second). A value of -1
    /// means unknown, so the first reading can never count as becoming stuffed.
    /// </summary>
    private static readonly int[] ZoneWas = { -1, -1 };
    /// <summary>
    /// The cached biome and zone for each slot belong to whichever item is stored in LandOf and
    /// ZoneOf. When a different item sits in that slot, Tick resets the cache.
    /// </summary>
    private static readonly string[] LandWas = new string[2];
    private static readonly ItemDrop.ItemData[] LandOf = new ItemDrop.ItemData[2];
    private static readonly ItemDrop.ItemData[] ZoneOf = new ItemDrop.ItemData[2];
    /// <summary>
    /// Seconds spent standing still. After the statue counter fires it is pushed to -1e9, so it
    /// cannot fire again until movement resets it to zero.
    /// </summary>
    private static float _stillFor;
    /// <summary>
    /// The ship and its health fraction as of the last tick, tracked for the player in _shipOf, and
    /// used to detect a wreck.
    /// </summary>
    private static Ship _ship;
    private static Player _shipOf;
    private static float _shipHp = 1f;
    /// <summary>
    /// The world-time seconds a raven must stay active and present before NameDue allows the first
    /// naming.
    /// </summary>
    internal static float NameAfter = 120f;
    /// <summary>
    /// Ids of deeds whose condition threw an exception, kept so that each one is logged only once.
    /// </summary>
    private static readonly HashSet<string> BrokenDeeds = new HashSet<string>();
    /// <summary>
    /// The best newly earned Deed or Legend nickname for each slot, waiting for SayProud to voice
    /// it.
    /// </summary>
    private static readonly Nick[] Proud = new Nick[2];
    /// <summary>
    /// The seconds between queued centre messages shown by TellNext.
    /// </summary>
    internal static float TellGap = 5f;
    /// <summary>
    /// A queue of announcement lines for _toldFor, capped at 20 entries. _tellAt is the earliest
    /// time the next line may be shown.
    /// </summary>
    private static readonly List<string> Told = new List<string>();
    private static float _tellAt;
    private static Player _toldFor;

    /// <summary>
    /// Builds a Nick through its property setters, which store the given strings as the
    /// untranslated sources.
    /// </summary>
    private static Nick N(string id, string name, string call, Kind k, int forWho, string why) {
      return new Nick { Id = id, Name = name, Call = call, K = k, For = forWho, Why = why };
    }

    /// <summary>
    /// Same as N but attaches the predicate that Due evaluates. A non-null Earned is also what Line
    /// and Dated use to tell an earned deed from a given nickname.
    /// </summary>
    private static Nick D(string id, string name, string call, Kind k, int forWho, string why,
                          Func<ItemDrop.ItemData,bool,bool> earned) {
      Nick n = N(id, name, call, k, forWho, why);
      n.Earned = earned;
      return n;
    }

    /// <summary>
    /// Expands Deeds into the list Due and Find use. A For 0 deed that has a MuninWord entry
    /// becomes two: the original id with For 1, and id+"_m" with For 2 and the alternate words. For
    /// example, d_eikthyr yields d_eikthyr for the first raven and d_eikthyr_m for the second, both
    /// sharing the same predicate and reason. Other entries are added unchanged.
    /// </summary>
    private static List<Nick> AllDeeds() {
      if (_deeds != null) return _deeds;
      var list = new List<Nick>();
      foreach (Nick n in Deeds) {
        string[] alt;
        if (n.For == 0 && MuninWord.TryGetValue(n.Id, out alt)) {
          list.Add(new Nick { Id = n.Id, NameSrc = n.NameSrc, CallSrc = n.CallSrc,
                              K = n.K, For = 1, WhySrc = n.WhySrc, Earned = n.Earned });
          list.Add(new Nick { Id = n.Id + "_m", NameSrc = alt[0], CallSrc = alt[1], K = n.K,
                              For = 2, WhySrc = n.WhySrc, Earned = n.Earned });
        } else list.Add(n);
      }
      _deeds = list;
      return list;
    }

    /// <summary>
    /// Builds the index on first use from Simple, ByNorov and the expanded deeds, in that order, so
    /// a later duplicate id replaces an earlier one. Null or empty ids, and unknown ids, return
    /// null.
    /// </summary>
    internal static Nick Find(string id) {
      if (string.IsNullOrEmpty(id)) return null;
      if (_byId == null) {
        _byId = new Dictionary<string,Nick>();
        foreach (Nick n in Simple) _byId[n.Id] = n;
        foreach (Nick n in ByNorov) _byId[n.Id] = n;
        foreach (Nick n in AllDeeds()) _byId[n.Id] = n;
      }
      Nick found;
      return _byId.TryGetValue(id, out found) ? found : null;
    }

    /// <summary>
    /// Returns null when the item, its custom data or the key is missing. Every reader in this
    /// class relies on that to treat absent data as zero or empty.
    /// </summary>
    private static string Get(ItemDrop.ItemData item, string key) {
      string value;
      if (item == null || item.m_customData == null || !item.m_customData.TryGetValue(key, out value)) return null;
      return value;
    }

    /// <summary>
    /// Parses a comma-joined value, dropping empty pieces and duplicates while keeping first-seen
    /// order. For example, "a,,b,a" becomes [a, b], and a missing key gives an empty list.
    /// </summary>
    private static List<string> List(ItemDrop.ItemData item, string key) {
      var list = new List<string>();
      string raw = Get(item, key);
      if (!string.IsNullOrEmpty(raw)) {
        foreach (string part in raw.Split(',')) {
          if (part.Length > 0 && !list.Contains(part)) list.Add(part);
        }
      }
      return list;
    }

    /// <summary>
    /// Writes the list back as one comma-joined string. The item's m_customData must be non-null
    /// here, and entries must not contain commas.
    /// </summary>
    private static void PutList(ItemDrop.ItemData item, string key, List<string> list) {
      item.m_customData[key] = string.Join(",", list.ToArray());
    }

    /// <summary>
    /// Ids that Find cannot resolve are skipped without error, and stored order is preserved, which
    /// is why Current can use open[0].
    /// </summary>
    internal static List<Nick> Open(ItemDrop.ItemData item) {
      var list = new List<Nick>();
      foreach (string id in List(item, OpenKey)) {
        Nick n = Find(id);
        if (n != null) list.Add(n);
      }
      return list;
    }

    /// <summary>
    /// Returns the chosen nickname if it resolves, otherwise the first open one, otherwise null for
    /// a raven not yet named.
    /// </summary>
    internal static Nick Current(ItemDrop.ItemData item) {
      Nick chosen = Find(Get(item, ChosenKey));
      if (chosen != null) return chosen;
      List<Nick> open = Open(item);
      return open.Count > 0 ? open[0] : null;
    }

    internal static bool IsNew(ItemDrop.ItemData item, Nick n) {
      return !List(item, SeenKey).Contains(n.Id);
    }

    /// <summary>
    /// Copies the raw open string as the seen snapshot, which marks every currently open id as seen
    /// at once. It writes only when the two strings differ.
    /// </summary>
    internal static void MarkSeen(ItemDrop.ItemData item) {
      if (item == null) return;
      string open = Get(item, OpenKey) ?? "";
      if (Get(item, SeenKey) != open) item.m_customData[SeenKey] = open;
    }

    /// <summary>
    /// Replaces any earlier entry for the same id. The match includes the colon, so "d_fish:" does
    /// not remove "d_fish_m:" entries.
    /// </summary>
    private static void Dated(ItemDrop.ItemData r, Nick n, int day) {
      List<string> days = List(r, DaysKey);
      days.RemoveAll(e => e.StartsWith(n.Id + ":"));
      days.Add(n.Id + ":" + day);
      PutList(r, DaysKey, days);
    }

    /// <summary>
    /// Builds a short state signature "chosen/openCount/state" that changes whenever the choice,
    /// the number of open ids or the rename state changes. The state is f for a free rename, w for
    /// a cooldown and p for a paid rename; for example "s_zoreper/4/w".
    /// </summary>
    internal static string Snapshot(ItemDrop.ItemData item) {
      return (Get(item, ChosenKey) ?? "") + "/" + List(item, OpenKey).Count + "/" +
             (FreeRename(item) ? "f" : RenameWait(item) > 0f ? "w" : "p");
    }

    /// <summary>
    /// Returns the open nicknames not present in the seen snapshot, in stored order.
    /// </summary>
    internal static List<Nick> NewOnes(ItemDrop.ItemData item) {
      var list = new List<Nick>();
      if (item == null) return list;
      List<string> seen = List(item, SeenKey);
      foreach (Nick n in Open(item)) {
        if (!seen.Contains(n.Id)) list.Add(n);
      }
      return list;
    }

    /// <summary>
    /// Same test as NewOnes but compares raw ids, so unknown ids in the open list also count as
    /// new.
    /// </summary>
    internal static bool HasNew(ItemDrop.ItemData item) {
      List<string> seen = List(item, SeenKey);
      foreach (string id in List(item, OpenKey)) {
        if (!seen.Contains(id)) return true;
      }
      return false;
    }

    /// <summary>
    /// Counters live under "RavenWatch_n_" + name. A missing or unparseable value reads as 0.
    /// </summary>
    internal static int Count(ItemDrop.ItemData item, string what) {
      int value;
      return int.TryParse(Get(item, "RavenWatch_n_" + what), out value) ? value : 0;
    }

    /// <summary>
    /// Ignores a null item and non-positive amounts, and clamps the stored value at 99999999. For
    /// example, 99999998 + 5 stores 99999999.
    /// </summary>
    internal static void Add(ItemDrop.ItemData item, string what, int amount) {
      if (item == null || amount <= 0) return;
      item.m_customData["RavenWatch_n_" + what] = Mathf.Min(Count(item, what) + amount, 99999999).ToString();
    }

    /// <summary>
    /// Takes the larger of the stored kill count and 1 when Strike has recorded the boss, so a boss
    /// known only to Strike counts as one kill.
    /// </summary>
    private static int Bosses(ItemDrop.ItemData item, string prefab) {
      return Mathf.Max(Count(item, "boss_" + prefab), Strike.BossesSeen(item).Contains(prefab) ? 1 : 0);
    }

    /// <summary>
    /// Adds one on top of Bosses rather than on the raw counter, so a Strike record already counted
    /// as 1 becomes 2 on the first call. Strangers' ravens are ignored.
    /// </summary>
    internal static void OnBoss(Player p, ItemDrop.ItemData item, string prefab) {
      if (item == null || string.IsNullOrEmpty(prefab) || Trust.Stranger(item, p)) return;
      int seen = Bosses(item, prefab);
      item.m_customData["RavenWatch_n_boss_" + prefab] = (seen + 1).ToString();
    }

    /// <summary>
    /// Counts only the visited names that appear in Realms; other stored strings are ignored.
    /// </summary>
    private static int Lands(ItemDrop.ItemData item) {
      int count = 0;
      List<string> lands = List(item, "RavenWatch_n_lands");
      foreach (string realm in Realms) {
        if (lands.Contains(realm)) count++;
      }
      return count;
    }

    /// <summary>
    /// Entries have the form "playerId:times". For example, "7:3,9:1" with atLeast 2 gives 1.
    /// Entries with no colon or a bad number are skipped.
    /// </summary>
    private static int Talkers(ItemDrop.ItemData item, int atLeast) {
      int count = 0;
      foreach (string entry in List(item, "RavenWatch_n_talks")) {
        int colon = entry.IndexOf(':');
        int times;
        if (colon > 0 && int.TryParse(entry.Substring(colon + 1), out times) && times >= atLeast) count++;
      }
      return count;
    }

    /// <summary>
    /// deaths and the cause counters go only to owned ravens that are present (Mine). The alive
    /// streak, however, is reset on every owned raven, even one that is away.
    /// </summary>
    internal static void OnDeath(Player p, HitData hit, Character attacker) {
      List<ItemDrop.ItemData> mine = Mine(p);
      foreach (ItemDrop.ItemData r in mine) Add(r, "deaths", 1);
      foreach (bool munin in new[] { false, true }) {
        ItemDrop.ItemData r = Own(p, munin);
        if (r != null) r.m_customData["RavenWatch_n_alive"] = "0";
      }
      string how = null;
      // A fall or a tree hit decides the cause before the attacker is looked at, so a fall death
      // caused by a boss counts as falldeath.
      if (hit != null && hit.m_hitType == HitData.HitType.Fall) how = "falldeath";
      else if (hit != null && hit.m_hitType == HitData.HitType.Tree) how = "treehit";
      else if (attacker != null && attacker != p && !(attacker is Player)) {
        string prefab = Utils.GetPrefabName(attacker.gameObject);
        if (Champions.TrueBoss(attacker)) how = "bossdeath";
        else if (prefab == "Deathsquito") how = "squito";
        else if (Array.IndexOf(Weaklings, prefab) >= 0) how = "shame";
      }
      if (how != null) {
        foreach (ItemDrop.ItemData r in mine) Add(r, how, 1);
      }
      // The graverun tracking below needs the player's own custom data; without it, only the
      // counters above are updated.
      if (p.m_customData == null) return;
      double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0d;
      string was;
      double diedAt;
      // Counts a graverun when the previous item-carrying death was less than 1800 world seconds
      // ago. The check for a difference of zero or more ignores a stored time that lies in the
      // future.
      if (p.m_customData.TryGetValue(GraveKey, out was) &&
          double.TryParse(was, NumberStyles.Float, CultureInfo.InvariantCulture, out diedAt) &&
          now - diedAt >= 0d && now - diedAt < 1800d) {
        foreach (ItemDrop.ItemData r in mine) Add(r, "graverun", 1);
      }
      // Records this death's time only if the player still held items. Otherwise any old mark is
      // removed, so an empty-handed death starts no new grave run.
      if (p.GetInventory().NrOfItems() > 0) {
        p.m_customData[GraveKey] = now.ToString("R", CultureInfo.InvariantCulture);
        return;
      }
      p.m_customData.Remove(GraveKey);
    }

    /// <summary>
    /// At most one tree hit counts every three seconds, which collapses the hits from a single
    /// falling tree into one.
    /// </summary>
    internal static void OnTreeHit(Player p) {
      if (Time.time - _treeAt < 3f) return;
      _treeAt = Time.time;
      foreach (ItemDrop.ItemData r in Mine(p)) Add(r, "treehit", 1);
    }

    internal static void OnNoRoom(Player p) {
      if (Time.time - _noRoomAt < 20f) return;
      _noRoomAt = Time.time;
      foreach (ItemDrop.ItemData r in Mine(p)) Add(r, "noroom", 1);
    }

    /// <summary>
    /// The amount goes through Add, so zero or negative coin amounts are dropped.
    /// </summary>
    internal static void OnSpent(Player p, int coins) {
      foreach (ItemDrop.ItemData r in Mine(p)) Add(r, "coins", coins);
    }

    /// <summary>
    /// Only these three emotes count, at most once every 20 seconds.
    /// </summary>
    internal static void OnEmote(Player p, string emote) {
      if (emote != "dance" && emote != "vibe" && emote != "headbang") return;
      if (Time.time - _danceAt < 20f) return;
      _danceAt = Time.time;
      foreach (ItemDrop.ItemData r in Mine(p)) Add(r, "dance", 1);
    }

    /// <summary>
    /// Unarmed kills by the player credit fists to every present raven. Kills and stars go only to
    /// the second raven, and only when it is owned and not away. A null p gives no weapon and no
    /// raven.
    /// </summary>
    internal static void OnKill(Player p, int stars, bool raven) {
      ItemDrop.ItemData weapon = p != null && !raven ? p.GetCurrentWeapon() : null;
      if (weapon != null && weapon.m_shared != null && weapon.m_shared.m_skillType == Skills.SkillType.Unarmed) {
        foreach (ItemDrop.ItemData r in Mine(p)) Add(r, "fists", 1);
      }
      ItemDrop.ItemData munin = Own(p, true);
      if (munin == null || Trust.Away(munin)) return;
      Add(munin, "kills", 1);
      if (stars > 0) Add(munin, "stars", 1);
    }

    /// <summary>
    /// Rune stones credit only the first raven, and only while it is not away.
    /// </summary>
    internal static void OnLore(Player p) {
      ItemDrop.ItemData r = Own(p, false);
      if (r != null && !Trust.Away(r)) Add(r, "lore", 1);
    }

    /// <summary>
    /// Maps the event to a counter and credits the local player's present ravens. Events not listed
    /// here are ignored, and value is not used.
    /// </summary>
    internal static void OnEvent(Ev type, int value) {
      string what;
      switch (type) {
        case Ev.Fall: what = "fall"; break;
        case Ev.NearDeath: what = "near"; break;
        case Ev.Flee: what = "flee"; break;
        case Ev.Escaped: what = "escaped"; break;
        case Ev.Eat: what = "eat"; break;
        case Ev.Sleep: what = "sleep"; break;
        case Ev.Portal: what = "portal"; break;
        case Ev.Fish: what = "fish"; break;
        case Ev.Build: what = "build"; break;
        case Ev.Cook: what = "cook"; break;
        case Ev.Pet: what = "pet"; break;
        case Ev.Pick: what = "pick"; break;
        case Ev.Dungeon: what = "dungeon"; break;
        case Ev.Chop: what = "chop"; break;
        case Ev.Mine: what = "mine"; break;
        default: return;
      }
      foreach (ItemDrop.ItemData r in Mine(Player.m_localPlayer)) Add(r, what, 1);
    }

    /// <summary>
    /// Stats flagged as cheated are ignored entirely.
    /// </summary>
    internal static void OnStat(PlayerStatType stat, float amount, bool cheated) {
      if (cheated) return;
      // Opening one's own tombstone clears the pending grave mark before counting, so a later
      // death is not treated as a graverun.
      if (stat == PlayerStatType.TombstonesOpenedOwn && Player.m_localPlayer != null && Player.m_localPlayer.m_customData != null) {
        Player.m_localPlayer.m_customData.Remove(GraveKey);
      }
      string what;
      switch (stat) {
        case PlayerStatType.Tree: what = "trees"; break;
        case PlayerStatType.Logs: what = "logs"; break;
        case PlayerStatType.Mines: what = "rocks"; break;
        case PlayerStatType.ItemsPickedUp: what = "pickups"; break;
        case (PlayerStatType)124: what = "berries"; break;
        case (PlayerStatType)125: what = "mushrooms"; break;
        case (PlayerStatType)123: what = "crops"; break;
        case PlayerStatType.BeesHarvested: what = "bees"; break;
        case PlayerStatType.SapHarvested: what = "sap"; break;
        case PlayerStatType.Jumps: what = "jumps"; break;
        case PlayerStatType.ArrowsShot: what = "arrows"; break;
        case PlayerStatType.DoorsOpened: what = "doors"; break;
        case PlayerStatType.CreatureTamed: what = "tamed"; break;
        case PlayerStatType.CraftsOrUpgrades: what = "crafts"; break;
        case (PlayerStatType)111: what = "grill"; break;
        case PlayerStatType.TombstonesOpenedOwn: what = "graves"; break;
        default: return;
      }
      // Rounds the stat amount and counts at least one. For example, 0.4 counts as 1 and 2.6
      // counts as 3.
      int times = Mathf.Max(1, Mathf.RoundToInt(amount));
      foreach (ItemDrop.ItemData r in Mine(Player.m_localPlayer)) Add(r, what, times);
    }

    /// <summary>
    /// Credits whatever raven item is passed in; this hook makes no ownership or presence check of
    /// its own.
    /// </summary>
    internal static void OnFed(ItemDrop.ItemData r) {
      Add(r, "fed", 1);
    }

    internal static void OnSkillUp(Player p) {
      foreach (ItemDrop.ItemData r in Mine(p)) Add(r, "level", 1);
    }

    /// <summary>
    /// Counted for any raven that is not a stranger's, whether or not Trust.Away is set.
    /// </summary>
    internal static void OnTakenOff(Player p, ItemDrop.ItemData r) {
      if (r != null && !Trust.Stranger(r, p)) Add(r, "offs", 1);
    }

    /// <summary>
    /// Own already filters out other players' ravens, so this hook and the single-raven hooks below
    /// only need a null check.
    /// </summary>
    internal static void OnCrit(Player p, bool munin) {
      ItemDrop.ItemData r = Own(p, munin);
      if (r != null) Add(r, "crits", 1);
    }

    internal static void OnRaid(Player p) {
      foreach (ItemDrop.ItemData r in Mine(p)) Add(r, "raids", 1);
    }

    internal static void OnMead(Player p) {
      foreach (ItemDrop.ItemData r in Mine(p)) Add(r, "mead", 1);
    }

    /// <summary>
    /// saved, like omens and lore, is credited only to the first raven.
    /// </summary>
    internal static void OnSaved(Player p) {
      ItemDrop.ItemData r = Own(p, false);
      if (r != null) Add(r, "saved", 1);
    }

    /// <summary>
    /// fury, mtamed, revenge and kills are credited only to the second raven, matching the deeds
    /// that read them.
    /// </summary>
    internal static void OnFury(Player p) {
      ItemDrop.ItemData r = Own(p, true);
      if (r != null) Add(r, "fury", 1);
    }

    internal static void OnScout(Player p, bool munin) {
      ItemDrop.ItemData r = Own(p, munin);
      if (r != null) Add(r, "scouts", 1);
    }

    /// <summary>
    /// Every errand counts, and golden ones also add to goldens; l_errands needs 100 errands and at
    /// least one golden.
    /// </summary>
    internal static void OnErrand(Player p, bool munin, bool golden) {
      ItemDrop.ItemData r = Own(p, munin);
      if (r == null) return;
      Add(r, "errands", 1);
      if (golden) Add(r, "goldens", 1);
    }

    internal static void OnSaga(Player p, bool munin) {
      ItemDrop.ItemData r = Own(p, munin);
      if (r != null) Add(r, "sagas", 1);
    }

    internal static void OnChampion(Player p) {
      foreach (ItemDrop.ItemData r in Mine(p)) Add(r, "champs", 1);
    }

    internal static void OnPost(Player p, ItemDrop.ItemData r) {
      if (r != null && !Trust.Stranger(r, p)) Add(r, "post", 1);
    }

    internal static void OnTamed(Player p) {
      ItemDrop.ItemData r = Own(p, true);
      if (r != null) Add(r, "mtamed", 1);
    }

    internal static void OnRevenge(Player p) {
      ItemDrop.ItemData r = Own(p, true);
      if (r != null) Add(r, "revenge", 1);
    }

    internal static void OnOmen(Player p) {
      ItemDrop.ItemData r = Own(p, false);
      if (r != null) Add(r, "omens", 1);
    }

    internal static void OnPack(Player p, ItemDrop.ItemData r) {
      if (r != null && !Trust.Stranger(r, p)) Add(r, "pack", 1);
    }

    /// <summary>
    /// A bath counts only when the raven was at least Bath.HandFrom dirty. "hand" also adds to
    /// scrubs and "tub" adds to tubs; any other method adds to baths alone.
    /// </summary>
    internal static void OnBath(Player p, ItemDrop.ItemData r, string how, float dirt) {
      if (r == null || dirt < Bath.HandFrom || Trust.Stranger(r, p)) return;
      Add(r, "baths", 1);
      if (how == "hand") {
        Add(r, "scrubs", 1);
        return;
      }
      if (how == "tub") Add(r, "tubs", 1);
    }

    /// <summary>
    /// Clearing the latch lets the next filthy episode count again.
    /// </summary>
    internal static void OnClean(ItemDrop.ItemData r) {
      if (r != null) r.m_customData.Remove(FilthyKey);
    }

    /// <summary>
    /// Counts once per episode, then also counts the dirt kind. The kind is clamped to 0..3 before
    /// indexing Bath.KindIds, so kind 7 uses index 3.
    /// </summary>
    internal static void OnFilthy(ItemDrop.ItemData r, int kind) {
      if (r == null || Get(r, FilthyKey) != null) return;
      r.m_customData[FilthyKey] = "1";
      Add(r, "filthy", 1);
      Add(r, "filthy_" + Bath.KindIds[Mathf.Clamp(kind, 0, 3)], 1);
    }

    internal static void OnFishDive(Player p, bool munin) {
      ItemDrop.ItemData r = Own(p, munin);
      if (r != null) Add(r, "fishdive", 1);
    }

    internal static void OnBeastPlay(Player p, bool munin) {
      ItemDrop.ItemData r = Own(p, munin);
      if (r != null) Add(r, "beastplay", 1);
    }

    internal static void OnShipPlay(Player p, bool munin) {
      ItemDrop.ItemData r = Own(p, munin);
      if (r != null) Add(r, "shipplay", 1);
    }

    internal static void OnNewGear(Player p, bool munin) {
      ItemDrop.ItemData r = Own(p, munin);
      if (r != null) Add(r, "newgear", 1);
    }

    internal static void OnCutIn(Player p, bool munin) {
      ItemDrop.ItemData r = Own(p, munin);
      if (r != null) Add(r, "cutins", 1);
    }

    internal static void OnSiege(Player p) {
      foreach (ItemDrop.ItemData r in Mine(p)) Add(r, "sieges", 1);
    }

    /// <summary>
    /// True when any gift level returned by GiftUp.Of reaches 3; used by l_chosen.
    /// </summary>
    private static bool TopGift(ItemDrop.ItemData item) {
      foreach (int level in GiftUp.Of(item).Values) {
        if (level >= 3) return true;
      }
      return false;
    }

    /// <summary>
    /// Keeps a set of boss prefab names the raven finished off itself; l_godslayer needs three
    /// different names.
    /// </summary>
    internal static void OnFelled(Player p, ItemDrop.ItemData r, string prefab) {
      if (r == null || Trust.Stranger(r, p) || string.IsNullOrEmpty(prefab)) return;
      List<string> felled = List(r, "RavenWatch_n_felled");
      if (!felled.Contains(prefab)) {
        felled.Add(prefab);
        PutList(r, "RavenWatch_n_felled", felled);
      }
    }

    internal static void OnOuting(Player p, bool munin) {
      ItemDrop.ItemData r = Own(p, munin);
      if (r != null) Add(r, "outs", 1);
    }

    internal static void OnTheft(Player p, bool munin) {
      ItemDrop.ItemData r = Own(p, munin);
      if (r != null) Add(r, "thefts", 1);
    }

    internal static void OnChaseWin(Player p, bool munin) {
      ItemDrop.ItemData r = Own(p, munin);
      if (r != null) Add(r, "chasewins", 1);
    }

    /// <summary>
    /// famed ids are appended to the end and the oldest are trimmed to 40. talks is kept
    /// most-recent-first: each listed player moves to the front with its count raised by one, and
    /// the tail is trimmed to 40. For example, [5:2, 9:1] with players [9] becomes [9:2, 5:2].
    /// players must not be null.
    /// </summary>
    internal static void OnTalk(Player p, bool munin, List<long> players, List<long> famed) {
      ItemDrop.ItemData r = Own(p, munin);
      if (r == null) return;
      if (famed != null && famed.Count > 0) {
        List<string> known = List(r, "RavenWatch_n_famed");
        foreach (long id in famed) {
          if (!known.Contains(id.ToString())) known.Add(id.ToString());
        }
        while (known.Count > 40) known.RemoveAt(0);
        PutList(r, "RavenWatch_n_famed", known);
      }
      List<string> talks = List(r, "RavenWatch_n_talks");
      foreach (long id in players) {
        string key = id + ":";
        int at = talks.FindIndex(e => e.StartsWith(key));
        int times = 0;
        if (at >= 0) {
          int.TryParse(talks[at].Substring(key.Length), out times);
          talks.RemoveAt(at);
        }
        talks.Insert(0, key + (times + 1));
      }
      while (talks.Count > 40) talks.RemoveAt(talks.Count - 1);
      PutList(r, "RavenWatch_n_talks", talks);
    }

    /// <summary>
    /// Returns the raven in the given seat only when it belongs to p. A missing seat or a
    /// stranger's raven gives null.
    /// </summary>
    private static ItemDrop.ItemData Own(Player p, bool munin) {
      ItemDrop.ItemData r = p != null ? RavenSeat.On(p, munin) : null;
      if (r == null || Trust.Stranger(r, p)) return null;
      return r;
    }

    /// <summary>
    /// Returns the owned ravens that are present, first raven then second, with zero, one or two
    /// entries.
    /// </summary>
    private static List<ItemDrop.ItemData> Mine(Player p) {
      var list = new List<ItemDrop.ItemData>(2);
      foreach (bool munin in new[] { false, true }) {
        ItemDrop.ItemData r = Own(p, munin);
        if (r != null && !Trust.Away(r)) list.Add(r);
      }
      return list;
    }

    /// <summary>
    /// A player counts as naked when no helmet, chest or legs item is equipped; other slots do not
    /// matter.
    /// </summary>
    private static bool Naked(Player p) {
      foreach (ItemDrop.ItemData item in p.GetInventory().GetEquippedItems()) {
        ItemDrop.ItemData.ItemType type = item != null && item.m_shared != null ? item.m_shared.m_itemType : ItemDrop.ItemData.ItemType.None;
        if (type == ItemDrop.ItemData.ItemType.Helmet || type == ItemDrop.ItemData.ItemType.Chest ||
            type == ItemDrop.ItemData.ItemType.Legs) return false;
      }
      return true;
    }

    /// <summary>
    /// Throttled to one pass per second of Time.time, so each per-second counter grows by one per
    /// pass. Every fifth second the pass also runs Earn.
    /// </summary>
    internal static void Tick(Player p) {
      if (p == null) return;
      float now = Time.time;
      if (now < _next) return;
      _next = now + 1f;
      bool check = now >= _checkAt;
      if (check) _checkAt = now + 5f;
      int day = EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
      bool sailing = Senses.Sailing;
      Vector3 pos = p.transform.position;
      // Sailing distance counts only when sailing now and on the previous pass. It is capped at 40
      // m so that a relocation adds little.
      float sailed = sailing && _sailing ? Mathf.Min(Vector3.Distance(pos, _sailFrom), 40f) : 0f;
      _sailing = sailing;
      _sailFrom = pos;
      // The first pass measures from Vector3.zero and gives 0. Steps over 40 m are discarded
      // entirely, so a 500 m portal jump adds no distance.
      float step = _walkFrom != Vector3.zero ? Vector3.Distance(pos, _walkFrom) : 0f;
      float walked = step <= 40f ? step : 0f;
      _walkFrom = pos;
      string biome = p.GetCurrentBiome().ToString();
      bool swimming = p.IsSwimming();
      bool heavy = p.IsEncumbered();
      SEMan effects = p.GetSEMan();
      bool smoked = effects != null && effects.HaveStatusEffect(SEMan.s_statusEffectSmoked);
      bool cold = effects != null && (effects.HaveStatusEffect(SEMan.s_statusEffectFreezing) ||
                                      effects.HaveStatusEffect(SEMan.s_statusEffectCold));
      bool poisoned = effects != null && effects.HaveStatusEffect(SEMan.s_statusEffectPoison);
      // Moving means more than 0.5 m since the last pass; naked, riding and cart time count only
      // while moving.
      bool moving = walked > 0.5f;
      bool naked = moving && Naked(p);
      bool riding = moving && p.IsRiding();
      int carted = moving && Diary.Carting(p) ? Mathf.RoundToInt(walked) : 0;
      // Under 0.2 m counts as standing still, except in bed, attached or dead, which reset the
      // count. 1800 passes (about half an hour) fire the statue counter once.
      if (walked < 0.2f && !p.InBed() && !p.IsAttached() && !p.IsDead()) _stillFor += 1f;
      else _stillFor = 0f;
      bool statue = _stillFor >= 1800f;
      if (statue) _stillFor = -1e9f;
      // A different player object resets the ship tracking, so a wreck seen by one player cannot
      // be blamed on another.
      if (!ReferenceEquals(_shipOf, p)) {
        _shipOf = p;
        _ship = null;
        _shipHp = 1f;
      }
      Ship ship = Ship.GetLocalShip();
      // _ship is not a real null but compares equal to null, meaning the Unity object was
      // destroyed since the last pass. Together with last-known health under 50% and a living
      // player, that counts as a wreck.
      bool wrecked = !ReferenceEquals(_ship, null) && _ship == null && _shipHp < 0.5f && !p.IsDead();
      _ship = ship;
      WearNTear wear = ship != null ? ship.GetComponent<WearNTear>() : null;
      _shipHp = wear != null ? wear.GetHealthPercentage() : 1f;

      foreach (bool munin in new[] { false, true }) {
        ItemDrop.ItemData r = Own(p, munin);
        // Ravens whose perks have not been rolled are skipped completely, including naming and
        // counters.
        if (r == null || !Perks.Rolled(r)) continue;
        // An unnamed raven is named only once NameDue allows it; until then nothing else is
        // tracked for it.
        if (Get(r, OpenKey) == null) {
          if (!NameDue(r)) continue;
          First(p, r, munin, true);
        }
        // Grants the initial free rename once per raven, after naming.
        if (Get(r, FreeGivenKey) == null) {
          GiveFree(r);
          r.m_customData[FreeGivenKey] = "1";
        }
        // An away raven still accrues perch time when it is perched, but no other counters.
        if (Trust.Away(r) && !Perches.On(r)) continue;
        if (Perches.On(r)) {
          Add(r, "perch", 1);
        } else {
          // The activity counters below accrue only while the raven is with the player rather than
          // on a perch.
          if (sailed > 0f) Add(r, "sail", Mathf.RoundToInt(sailed));
          if (walked > 0.5f) Add(r, "dist", Mathf.RoundToInt(walked));
          if (swimming) Add(r, "swim", 1);
          if (heavy) Add(r, "heavy", 1);
          if (smoked) Add(r, "smoke", 1);
          if (cold) Add(r, "cold", 1);
          if (poisoned) Add(r, "poison", 1);
          if (naked) Add(r, "naked", 1);
          if (riding) Add(r, "ride", 1);
          if (carted > 0) Add(r, "cart", carted);
          if (statue) Add(r, "statue", 1);
          if (wrecked) Add(r, "wreck", 1);
          // stuffed counts a move into zone 4 from a known lower zone. A raven first seen already
          // in zone 4 does not count.
          int zone = Satiety.Zone(Satiety.Value(r));
          int slot = munin ? 1 : 0;
          if (!ReferenceEquals(ZoneOf[slot], r)) {
            ZoneOf[slot] = r;
            ZoneWas[slot] = -1;
          }
          if (zone == 4 && ZoneWas[slot] >= 0 && ZoneWas[slot] < 4) Add(r, "stuffed", 1);
          ZoneWas[slot] = zone;
          // Any starving pass resets the envoy streak at once, not only at day end.
          if (Satiety.IsStarving(r)) r.m_customData["RavenWatch_n_envoy"] = "0";
          // Re-reads the visited list only when the biome or the item changes. Biomes not in
          // Realms leave the cache untouched.
          if (biome != LandWas[slot] || !ReferenceEquals(LandOf[slot], r)) {
            if (Array.IndexOf(Realms, biome) >= 0) {
              LandWas[slot] = biome;
              LandOf[slot] = r;
              List<string> lands = List(r, "RavenWatch_n_lands");
              if (!lands.Contains(biome)) {
                lands.Add(biome);
                PutList(r, "RavenWatch_n_lands", lands);
              }
            }
          }
        }
        int lastDay;
        // On a day change, counts one day if the previous day is known and smaller. For example,
        // lastDay 10 and day 13 add one day, not three. A failed parse leaves lastDay 0, which
        // only stores the current day.
        if (!int.TryParse(Get(r, "RavenWatch_n_day"), out lastDay) || lastDay != day) {
          if (lastDay > 0 && day > lastDay) {
            Add(r, "days", 1);
            Add(r, "alive", 1);
            if (Satiety.IsStarving(r)) Add(r, "starveday", 1);
            // The envoy streak grows only at maximum trust without starving; any other day resets
            // it to 0.
            if (Trust.Level(r) >= Trust.MaxLevel && !Satiety.IsStarving(r)) Add(r, "envoy", 1);
            else r.m_customData["RavenWatch_n_envoy"] = "0";
          }
          r.m_customData["RavenWatch_n_day"] = day.ToString();
        }
        if (check) Earn(p, r, munin);
      }
      // These run on every pass, even when no raven was updated. Publish writes only on change,
      // and the two message helpers return early when idle.
      Publish(p);
      SayProud(p);
      TellNext(p, now);
    }

    /// <summary>
    /// Needs an active raven with no remaining away time. The first call stores the current world
    /// time and returns false, and a stored time more than 14400 s in the future is replaced. For
    /// example, stored 1000 and now 1121 with NameAfter 120 returns true and removes the mark.
    /// </summary>
    private static bool NameDue(ItemDrop.ItemData r) {
      if (!Trust.Active(r) || Trust.AwayLeft(r) > 0f) return false;
      double now = WorldTime.Now;
      double awake;
      string raw = Get(r, AwakeKey);
      if (raw == null || !double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out awake) ||
          awake - now > 14400d) {
        r.m_customData[AwakeKey] = now.ToString("R", CultureInfo.InvariantCulture);
        return false;
      }
      if (now - awake < NameAfter) return false;
      r.m_customData.Remove(AwakeKey);
      return true;
    }

    /// <summary>
    /// Collects the names of other players' ravens and draws three fitting simple nicknames,
    /// preferring untaken ones. If fewer than three untaken names fit, taken ones are added back.
    /// Everything already due is added too, and deeds among them are dated -1. When announce is
    /// set, a summary line and one line per earned deed are queued.
    /// </summary>
    private static void First(Player p, ItemDrop.ItemData r, bool munin, bool announce) {
      var taken = new HashSet<string>();
      foreach (Player other in Player.GetAllPlayers()) {
        if (other == null || other == p) continue;
        foreach (bool otherMunin in new[] { false, true }) {
          string name, call;
          Kind kind;
          // Taken names are compared by translated display name, the same form n.Name returns.
          if (Of(other, otherMunin, out name, out call, out kind)) taken.Add(name);
        }
      }
      var pool = new List<Nick>();
      foreach (Nick n in Simple) {
        if (n.Fits(munin) && !taken.Contains(n.Name)) pool.Add(n);
      }
      if (pool.Count < SimpleCount) {
        foreach (Nick n in Simple) {
          if (n.Fits(munin) && !pool.Contains(n)) pool.Add(n);
        }
      }
      var open = new List<string>();
      // Draws without replacement, so the three ids are distinct, and stops early if the pool runs
      // out.
      for (int k = 0; k < SimpleCount && pool.Count > 0; k++) {
        int pick = UnityEngine.Random.Range(0, pool.Count);
        open.Add(pool[pick].Id);
        pool.RemoveAt(pick);
      }
      // The first draw becomes the choice. With an empty pool an empty string is stored, and
      // Current falls back.
      r.m_customData[ChosenKey] = open.Count > 0 ? open[0] : "";
      var earned = new List<Nick>();
      foreach (Nick n in Due(r, munin)) {
        if (open.Contains(n.Id)) continue;
        open.Add(n.Id);
        if (n.Earned != null) {
          earned.Add(n);
          Dated(r, n, -1);
        }
      }
      PutList(r, OpenKey, open);
      if (!announce) return;
      Nick first = Find(open.Count > 0 ? open[0] : null);
      if (first != null) {
        Tell(p, Lang.F("<color={0}>{1} має прізвисько — «{2}»</color>\n<size=75%>Ще {3} на вибір: книга воронів, «Образ»</size>",
                       new object[] { "#E6C77C", Plugin.RavenName(munin), first.Name, open.Count - 1 }));
      }
      foreach (Nick n in earned) Tell(p, Line(munin, n));
    }

    /// <summary>
    /// Temperament nicknames are considered only once Norov has rolled. Deeds are filtered by Fits
    /// and by the open list. A condition that throws counts as not earned and is logged once per
    /// id.
    /// </summary>
    private static List<Nick> Due(ItemDrop.ItemData r, bool munin) {
      var due = new List<Nick>();
      List<string> open = List(r, OpenKey);
      if (Norov.Rolled(r)) {
        Norov.Character character = Norov.CharOf(r);
        Norov.Knack knack = Norov.KnackOf(r);
        Norov.Quirk quirk = Norov.QuirkOf(r);
        foreach (Nick n in ByNorov) {
          if (open.Contains(n.Id)) continue;
          if ((character != null && n.Id.StartsWith("c_" + character.Id + "_")) ||
              (knack != null && n.Id == "k_" + knack.Id) ||
              (quirk != null && n.Id == "q_" + quirk.Id)) due.Add(n);
        }
      }
      foreach (Nick n in AllDeeds()) {
        if (open.Contains(n.Id) || !n.Fits(munin)) continue;
        bool earned = false;
        try {
          earned = n.Earned(r, munin);
        } catch (Exception e) {
          if (BrokenDeeds.Add(n.Id) && Plugin.Instance != null) {
            Plugin.Instance.Log("Nickname " + n.Id + ": its condition failed: " + e.Message);
          }
        }
        if (earned) due.Add(n);
      }
      return due;
    }

    /// <summary>
    /// Appends every due id, dates the earned ones with today's Memory.Day(), and saves a backup.
    /// Lines are queued highest kind first. A free rename is granted and a spoken line kept only
    /// when a Deed or Legend nickname was among them.
    /// </summary>
    private static void Earn(Player p, ItemDrop.ItemData r, bool munin) {
      List<Nick> due = Due(r, munin);
      if (due.Count == 0) return;
      List<string> open = List(r, OpenKey);
      Nick best = null;
      foreach (Nick n in due) {
        open.Add(n.Id);
        if (n.Earned != null) Dated(r, n, Memory.Day());
        // best is the highest kind at Deed or above, and the first one wins a tie. For example,
        // e_trees (Simple), d_fish (Deed) and l_saga (Legend) give l_saga.
        if (n.K >= Kind.Deed && (best == null || n.K > best.K)) best = n;
      }
      PutList(r, OpenKey, open);
      if (best != null) GiveFree(r);
      Backup.Save(p, r);
      due.Sort((x, y) => y.K.CompareTo(x.K));
      foreach (Nick n in due) Tell(p, Line(munin, n));
      if (best != null) Proud[munin ? 1 : 0] = best;
    }

    /// <summary>
    /// Voices at most one pending nickname per pass, first raven before second. While hushed
    /// nothing is voiced, but the pending entries stay until a later pass.
    /// </summary>
    private static void SayProud(Player p) {
      if (p != Player.m_localPlayer || (Proud[0] == null && Proud[1] == null) || RavenSkills.Hushed(p)) return;
      int slot = Proud[0] != null ? 0 : 1;
      Nick n = Proud[slot];
      Proud[slot] = null;
      Say(p, slot == 1, "nick_new", n);
    }

    /// <summary>
    /// "Earned" wording is used for nicknames with a condition and "new" wording for the rest. The
    /// colour comes from the kind, and the reason, if any, becomes a smaller second line.
    /// </summary>
    private static string Line(bool munin, Nick n) {
      string verb = n.Earned != null ? Lang.T(" заслужив прізвисько «") : Lang.T(" має нове прізвисько «");
      string why = n.Why ?? "";
      return "<color=" + Hex(n.K) + ">" + Plugin.RavenName(munin) + verb + n.Name + "»</color>" +
             (why.Length > 0 ? "\n<size=75%>" + why + "</size>" : "");
    }

    /// <summary>
    /// Only lines for the local player are queued. A change of player clears the queue, and lines
    /// past 20 are dropped.
    /// </summary>
    private static void Tell(Player p, string line) {
      if (p != Player.m_localPlayer) return;
      if (p != _toldFor) {
        Told.Clear();
        _toldFor = p;
      }
      if (Told.Count < 20) Told.Add(line);
    }

    /// <summary>
    /// Shows one queued line per TellGap, and only after both ravens have arrived on the shoulder
    /// and the player is not hushed.
    /// </summary>
    private static void TellNext(Player p, float now) {
      if (Told.Count == 0 || now < _tellAt || p != _toldFor || !Shoulder.Arrived(p, false) ||
          !Shoulder.Arrived(p, true) || RavenSkills.Hushed(p)) return;
      RavenMsg.Center(p, Told[0], 1);
      Told.RemoveAt(0);
      _tellAt = now + TellGap;
    }

    /// <summary>
    /// Passes the nickname to ComposeTagged through Composer.Extra. The finally block clears it
    /// even if composing throws, so the value does not leak into other lines.
    /// </summary>
    private static void Say(Player p, bool munin, string tag, Nick n) {
      if (Plugin.Instance == null) return;
      Composer.Extra.Clear();
      Composer.Extra["nick"] = n.Name;
      string line;
      try {
        line = Plugin.Instance.ComposeTagged(p, munin, tag);
      } finally {
        Composer.Extra.Clear();
      }
      if (!string.IsNullOrEmpty(line)) RavenSkills.SayFromShoulder(p, munin, line);
    }

    internal static bool FreeRename(ItemDrop.ItemData r) {
      return Get(r, FreeKey) == "1";
    }

    private static void GiveFree(ItemDrop.ItemData r) {
      if (r != null) r.m_customData[FreeKey] = "1";
    }

    /// <summary>
    /// Seconds left on the paid-rename cooldown, never negative.
    /// </summary>
    internal static float RenameWait(ItemDrop.ItemData r) {
      if (r == null) return 0f;
      return Mathf.Max(0f, WorldTime.Left(r.m_customData, NextKey));
    }

    /// <summary>
    /// Free at full trust or when Need is zero or less. Otherwise it is ceil(Need × 0.2) capped at
    /// the whole points held: Need 37 with 5.5 points gives min(8, 5) = 5.
    /// </summary>
    internal static int RenameCost(ItemDrop.ItemData r) {
      if (r == null || Trust.Full(r) || Trust.Need(r) <= 0f) return 0;
      return Mathf.Min(Mathf.CeilToInt(Trust.Need(r) * RenameLoss), Mathf.FloorToInt(Trust.Points(r)));
    }

    /// <summary>
    /// Under 60 s gives the short phrase. Otherwise minutes are rounded up: 61 s shows 2 minutes,
    /// 3600 s shows 1 hour, and 3700 s (62 minutes) shows 1 hour 2 minutes.
    /// </summary>
    internal static string WaitText(float seconds) {
      if (seconds < 60f) return Lang.T("менше хвилини");
      int minutes = Mathf.CeilToInt(seconds / 60f);
      if (minutes < 60) return Lang.F("{0} хв", new object[] { minutes });
      return Lang.F("{0} год{1}", new object[] { minutes / 60,
        minutes % 60 > 0 ? Lang.F(" {0} хв", new object[] { minutes % 60 }) : "" });
    }

    /// <summary>
    /// null means the rename may proceed. An empty string is returned for missing inputs. A free
    /// rename bypasses the away and cooldown checks, but not the stranger check.
    /// </summary>
    internal static string RenameBlock(Player p, ItemDrop.ItemData r, bool munin) {
      if (r == null || p == null) return "";
      if (Trust.Stranger(r, p)) return Lang.T("Це чужий ворон: ім'я йому дав власник.");
      if (FreeRename(r)) return null;
      if (Trust.Away(r)) {
        return Lang.F("{0} зараз не з тобою. Нове ім'я скажеш, коли повернеться.", new object[] { Plugin.RavenName(munin) });
      }
      float wait = RenameWait(r);
      if (wait > 0f) {
        return Lang.F("{0} ще не звик до свого імені. Нове — через {1}.", new object[] { Plugin.RavenName(munin), WaitText(wait) });
      }
      return null;
    }

    /// <summary>
    /// Returns null both on success and on a silent no-op (unknown or unopened id, or one already
    /// chosen); any other return is a message to show. A free rename only consumes the flag. A paid
    /// rename charges trust and sets the cooldown before saving, publishing and announcing.
    /// </summary>
    internal static string Choose(Player p, ItemDrop.ItemData r, bool munin, string id) {
      if (p == null || r == null) return null;
      Nick n = Find(id);
      if (n == null || !List(r, OpenKey).Contains(id)) return null;
      if (Get(r, ChosenKey) == id) return null;
      string block = RenameBlock(p, r, munin);
      if (block != null) return block;
      bool free = FreeRename(r);
      int cost = free ? 0 : RenameCost(r);
      r.m_customData[ChosenKey] = id;
      if (free) {
        r.m_customData.Remove(FreeKey);
      } else {
        Trust.OnRenamed(r, cost);
        // The cooldown is three game days in seconds, capped at 14340 s.
        WorldTime.Set(r.m_customData, NextKey, Mathf.Min(RenameDays * Power.GameDaySeconds(), 14340f));
      }
      Backup.Save(p, r);
      Publish(p);
      p.Message(MessageHud.MessageType.TopLeft,
        Lang.F("{0} тепер «{1}»{2}", new object[] { Plugin.RavenName(munin), n.Name,
          free ? Lang.T(" (безкоштовно)") : cost > 0 ? Lang.F(" (довіра −{0})", new object[] { cost }) : "" }),
        0, null, false);
      if (Trust.Active(r) && !Trust.Away(r)) Say(p, munin, "nick_change", n);
      return null;
    }

    /// <summary>
    /// Writes each raven's code only when it differs from the stored one, so unchanged names cause
    /// no ZDO writes.
    /// </summary>
    private static void Publish(Player p) {
      ZDO zdo = NetFlag.Zdo(p, true);
      if (zdo == null) return;
      string hugin = Code(RavenSeat.On(p, false));
      string munin = Code(RavenSeat.On(p, true));
      if (zdo.GetString(ZdoH, "") != hugin) zdo.Set(ZdoH, hugin);
      if (zdo.GetString(ZdoM, "") != munin) zdo.Set(ZdoM, munin);
    }

    /// <summary>
    /// Encodes "nameSource|callSource|kind", keeping the untranslated sources so that Of on the
    /// reading side can pass them through its own Lang.T. A raven with no nickname gives "".
    /// </summary>
    private static string Code(ItemDrop.ItemData r) {
      Nick n = r != null ? Current(r) : null;
      if (n == null) return "";
      return n.NameSrc + "|" + n.CallSrc + "|" + (int)n.K;
    }

    /// <summary>
    /// For the local player the item is read directly. Other players' ZDO codes are rejected if
    /// they have fewer than three parts, an empty name or parts over 24 characters. Angle brackets
    /// are removed before display, an empty call falls back to the name, and a kind outside 0..3
    /// becomes Simple.
    /// </summary>
    internal static bool Of(Player p, bool munin, out string name, out string call, out Kind kind) {
      name = call = null;
      kind = Kind.Simple;
      if (p == null) return false;
      if (p == Player.m_localPlayer) {
        ItemDrop.ItemData r = RavenSeat.On(p, munin);
        Nick n = r != null ? Current(r) : null;
        if (n == null) return false;
        name = n.Name;
        call = n.Call;
        kind = n.K;
        return true;
      }
      ZDO zdo = NetFlag.Zdo(p, false);
      string code = zdo != null ? zdo.GetString(munin ? ZdoM : ZdoH, "") : "";
      if (string.IsNullOrEmpty(code)) return false;
      string[] parts = code.Split('|');
      if (parts.Length < 3 || parts[0].Length == 0 || parts[0].Length > 24 || parts[1].Length > 24) return false;
      name = Lang.T(parts[0].Replace("<", "").Replace(">", ""));
      call = parts[1].Length > 0 ? Lang.T(parts[1].Replace("<", "").Replace(">", "")) : name;
      int k;
      kind = (Kind)(int.TryParse(parts[2], out k) && k >= 0 && k <= 3 ? k : 0);
      return true;
    }

    /// <summary>
    /// Falls back to the plain raven name when no nickname is known.
    /// </summary>
    internal static string Name(Player p, bool munin) {
      string name, call;
      Kind kind;
      return Of(p, munin, out name, out call, out kind) ? name : Plugin.RavenName(munin);
    }

    /// <summary>
    /// Falls back to the fixed vocative form of each raven's name when no nickname is known.
    /// </summary>
    internal static string Call(Player p, bool munin) {
      string name, call;
      Kind kind;
      if (!Of(p, munin, out name, out call, out kind)) return munin ? Lang.T("Муніне") : Lang.T("Хугіне");
      return call;
    }

    /// <summary>
    /// The bright colours for chat and HUD lines, keyed by kind; Simple and any unknown kind share
    /// the grey.
    /// </summary>
    internal static string Hex(Kind k) {
      switch (k) {
        case Kind.Legend: return "#FF9D5C";
        case Kind.Deed: return "#E8C35A";
        case Kind.Norov: return "#B48CE6";
        default: return "#9AA3AD";
      }
    }

    /// <summary>
    /// A second, darker palette with the same kind mapping as Hex.
    /// </summary>
    internal static string PaperHex(Kind k) {
      switch (k) {
        case Kind.Legend: return "#A8401C";
        case Kind.Deed: return "#8A6420";
        case Kind.Norov: return "#6A3F9E";
        default: return "#5A4A3A";
      }
    }

    internal static string KindName(Kind k) {
      switch (k) {
        case Kind.Legend: return Lang.T("Легендарне");
        case Kind.Deed: return Lang.T("Віха");
        case Kind.Norov: return Lang.T("За норовом");
        default: return Lang.T("Просте");
      }
    }

    /// <summary>
    /// Your own ravens show only the raven name; others show nickname · player name.
    /// </summary>
    internal static string Title(Player p, bool munin) {
      if (p == null || p == Player.m_localPlayer) return Plugin.RavenName(munin);
      return Name(p, munin) + " · " + p.GetPlayerName();
    }

    /// <summary>
    /// Only Deed and Legend nicknames get their kind colour; other kinds and the fallback use the
    /// raven colour passed in.
    /// </summary>
    internal static string Plain(Player p, bool munin, string ravenHex) {
      string name, call;
      Kind kind;
      if (!Of(p, munin, out name, out call, out kind)) {
        return "<color=" + ravenHex + ">" + Plugin.RavenName(munin) + "</color>";
      }
      return "<color=" + (kind >= Kind.Deed ? Hex(kind) : ravenHex) + ">" + name + "</color>";
    }

    /// <summary>
    /// Names the raven silently if needed. With an id, it grants that nickname directly, queuing
    /// its line, and for Deed or Legend also granting a free rename and voicing it. It then returns
    /// the open list, one per line, with ● marking the current one.
    /// </summary>
    internal static string Cmd(Player p, bool munin, string id) {
      ItemDrop.ItemData r = RavenSeat.On(p, munin);
      if (r == null) {
        return Lang.F("Нема {0} на плечі.", new object[] { munin ? Lang.T("Муніна") : Lang.T("Хугіна") });
      }
      if (Get(r, OpenKey) == null) First(p, r, munin, false);
      if (!string.IsNullOrEmpty(id)) {
        Nick n = Find(id);
        if (n == null) return Lang.F("Нема такого: {0}", new object[] { id });
        List<string> open = List(r, OpenKey);
        if (!open.Contains(id)) {
          open.Add(id);
          PutList(r, OpenKey, open);
          if (n.Earned != null) Dated(r, n, Memory.Day());
        }
        Tell(p, Line(munin, n));
        if (n.K >= Kind.Deed) {
          GiveFree(r);
          Say(p, munin, "nick_new", n);
        }
      }
      var lines = new List<string>();
      Nick current = Current(r);
      foreach (Nick n in Open(r)) {
        lines.Add((current == n ? "● " : "  ") + n.Name + " (" + n.Id + ", " + KindName(n.K) + ")");
      }
      return string.Join("\n", lines.ToArray());
    }

    /// <summary>
    /// The translated properties call Lang.T on every read, while the setters store the source
    /// strings that Code publishes.
    /// </summary>
    internal sealed class Nick {
      public string Id;
      public string NameSrc;
      public string CallSrc;
      public string WhySrc;
      public Kind K;
      /// <summary>
      /// 0 fits both ravens, 1 only the first (munin false), 2 only the second.
      /// </summary>
      public int For;
      /// <summary>
      /// Null for simple and temperament nicknames; non-null marks a deed that Line, Dated and Cmd
      /// treat as earned.
      /// </summary>
      public Func<ItemDrop.ItemData,bool,bool> Earned;

      public string Name {
        get { return Lang.T(NameSrc); }
        set { NameSrc = value; }
      }

      public string Call {
        get { return Lang.T(CallSrc); }
        set { CallSrc = value; }
      }

      public string Why {
        get { return Lang.T(WhySrc); }
        set { WhySrc = value; }
      }

      /// <summary>
      /// For 2 with munin true gives true; For 1 with munin true compares false to true and gives
      /// false.
      /// </summary>
      public bool Fits(bool munin) {
        return For == 0 || (For == 2) == munin;
      }
    }

    /// <summary>
    /// The numeric order matters: Earn and Plain test K &gt;= Deed, Earn sorts by it, Code writes
    /// it as an int, and Of accepts only 0..3.
    /// </summary>
    internal enum Kind {
      Simple = 0,
      Norov = 1,
      Deed = 2,
      Legend = 3,
    }
  }
}
