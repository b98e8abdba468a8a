/*
 * Runs a tutorial guide for the local player that tells one topic per visit. Every 5 seconds Tick
 * checks each topic's condition and queues the topics whose condition holds. When the visit timer
 * has run out and the player is outdoors, awake and out of combat, Tick picks the first eligible
 * queued topic in list order and asks the plugin to fly a messenger with its title and text.
 * Talked must follow each visit: it marks the topic done and sets the gap before the next one.
 * Progress is kept as comma-joined id lists and timestamps in the player's custom data, so it
 * persists with the character, and only three static fields are held in memory.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// All members are static, so the in-memory fields _current, _nextLook and _replay are shared
    /// across characters, while everything else is read from and written to the player passed in.
    /// </summary>
    internal static class Guide
    {
        /// <summary>
        /// Custom-data key for the comma-separated ids of topics waiting to be told.
        /// </summary>
        const string QueueKey = "RavenWatch_guideQueue";
        /// <summary>
        /// Ids already told, or marked done by CatchUp or by the Bought and NoBook rules in Tick;
        /// Queue refuses any id found here.
        /// </summary>
        const string DoneKey = "RavenWatch_guideDone";
        /// <summary>
        /// WorldTime timer for the earliest next visit; Tick returns early while it has time left,
        /// and Queue only ever pushes it later.
        /// </summary>
        const string AtKey = "RavenWatch_guideAt";
        /// <summary>
        /// Version marker; CatchUp does its work only while this is not "2".
        /// </summary>
        const string VerKey = "RavenWatch_guideV";
        /// <summary>
        /// World time of the last non-replay visit, which MinorOk uses to space minor topics at
        /// least one in-game day apart.
        /// </summary>
        const string LastKey = "RavenWatch_guideLast";
        /// <summary>
        /// Ids that Tick actually dispatched, kept so Told can list a topic even if Talked never
        /// ran for it.
        /// </summary>
        const string ShownKey = "RavenWatch_guideShown";

        /// <summary>
        /// Master switch checked by both Queue and Tick.
        /// </summary>
        internal static bool Enabled = true;
        /// <summary>
        /// Tick sets the visit timer to this when it dispatches, so a topic left unheard because
        /// Talked never ran is offered again after this delay, floored to 60 s.
        /// </summary>
        internal static float RetrySeconds = 720f; // 12 хв, якщо летів у невідповідний момент
        /// <summary>
        /// Talked sets the visit timer to this after a topic is heard, also floored to 60 s.
        /// </summary>
        internal static float GapSeconds = 1200f;  // 20 хв між темами
        /// <summary>
        /// Length of the quiet window measured by Quiet; inside it only Urgent topics pass Tick's
        /// filter.
        /// </summary>
        internal static float QuietSeconds = 1800f; // 30 хв після того, як стихло
        /// <summary>
        /// Key holding the world time the quiet window started; Quiet writes it once, when it is
        /// missing or unparsable.
        /// </summary>
        const string FromKey = "RavenWatch_guideFrom";
        /// <summary>
        /// Speaker id passed to plugin.Visit for every guide visit.
        /// </summary>
        internal const string Who = "guide";
        internal const string Name = "Провідник";

        // Теми.
        internal const int Bought = 1, Woke = 2, Gear = 3, Gifts = 6, Food = 7, Orders = 8;
        /// <summary>
        /// Only uniqueness matters for these ids: the order in which topics are told follows the
        /// Topics list, not the numbers.
        /// </summary>
        internal const int Perches = 9, Strong = 10, Rune = 11, Gold = 13, Death = 14, Lost = 15;
        internal const int Mail = 16, NestErrands = 17, Binds = 18, Habit = 19, Wish = 20, Nature = 21;
        internal const int Home = 22, Bath = 23, Words = 24, Judge = 25, Arm = 26;
        internal const int PeopleHeart = 27, PeopleRescue = 28, PeopleJobs = 29, PeopleUpkeep = 30;
        internal const int PeopleDown = 31, PeopleAsk = 32, NoBook = 33;

        /// <summary>
        /// List order is priority, because Tick picks the first pending topic that passes its
        /// filters; NoBook is first and both Urgent and Bookless, so it can go out before anything
        /// else. Topics with no When are never queued by Tick and arrive only through Queue calls:
        /// Died queues Death, and Reset queues Bought or Woke.
        /// </summary>
        static readonly List<Topic> Topics = new List<Topic>
        {
            new Topic { Id = NoBook, Known = true, Bookless = true, Urgent = true,
                Title = Lang.K("Ворон без книги"),
                Text = Lang.K("Ворон тепер твій, але ще спить і тебе не знає. Посади його на плече (ПКМ по ворону в сумці): хай звикає до тебе.\n\nГоворити з ним, будити й водити за собою вчить Книга воронів. Її в тебе ще нема, і жоден торговець її не продасть: вона давно чекає на того, кого кличуть.\n\nСлухай небо. Чужий ворон знає дорогу до неї: іди на його поклик.") },
            new Topic { Id = Bought, Known = true, Title = Lang.K("Ворон спить"),
                Text = Lang.K("Ворон ще спить і тебе не знає.\n\nЩоб збудити: посади його на плече (ПКМ по ворону в сумці), іди до Жертовних каменів, повісь трофей Ейктюра на його камінь, май у сумці ще {wake} — і проведи обряд: B → «Розвиток».\n\nНе до вподоби благо чи тягар — Камінь долі ворона (у Хальдора) їх перекине.") },
            new Topic { Id = Woke, Known = true, Title = Lang.K("Ворон твій"),
                Text = Lang.K("Ворон прокинувся і тепер твій. Чужих він клює.\n\nКнига воронів — B: «Ворони» (стан і норов), «Дари», «Розвиток» (довіра й обряди).\n\nСпершу він дичиться й інколи відлітає. Звикне.") },
            new Topic { Id = Gifts, Known = true, Title = Lang.K("Дари і сила"), When = p => Done(p, Woke) && TopLevel(p) >= 1,
                Text = Lang.K("Дари — у колі Q. Кожен коштує сили.\n\nОбидва ворони щодня набирають трохи самі. Хугін — ще в мирі й роботі, Мунін — у бою.\n\nУдари ворона ростуть із вишколом: B → «Розвиток».") },
            new Topic { Id = Food, Known = true, Title = Lang.K("Ворон голодний"), When = p => Hungry(p),
                Text = Lang.K("Ворон голодний. Хугін їсть ягоди, мед, гриби й рибу, Мунін — сире м'ясо. Підходить лише їжа його рівня — яка, видно в книзі.\n\nГодуй з кола J («Погодувати»). Їжа — головний шлях до довіри. Улюблену він має свою й сам натякне на неї.\n\nГолодний ворон краде їжу із сумки, а на нулі слабне й клює тебе.") },
            new Topic { Id = Death, Known = true, Title = Lang.K("Смерть"),
                Text = Lang.K("Смерть забирає у ворона довіру (на 1–2 рівнях — менше).\n\nВорони лягають у могилу з речами й стережуть її. Ворон із плеча, щойно забереш його, сяде назад на плече. Прийдеш по нього за 10 хвилин — він поверне половину втраченої довіри.\n\nЗагуби{в|ла} ворона зовсім — поверни його обрядом: B → «Ворони», сторінка ворона. Раз на 5 днів.") },
            new Topic { Id = Lost, Title = Lang.K("Чужий ворон"), When = p => HoldsStranger(p),
                Text = Lang.K("Цей ворон не твій: дарів не дає, не росте, нічого не пам'ятає й клює тебе.\n\nСвого загубленого ворона поверни обрядом: B → «Ворони», сторінка ворона. Старий тоді розсиплеться пір'ям.") },
            new Topic { Id = Orders, Title = Lang.K("Накази"), When = p => Done(p, Gifts) && TopLevel(p) >= 1,
                Text = Lang.K("Коло J — накази ворону: «Поруч», «Кружляй», «Облетіти», трюки й «Усіх назад».\n\n«Туди»: наведи приціл на гравця, тварину, річ чи будову, і ворон полетить туди.\n\nГолодний ворон (ситість до 15) наказів не слухає.") },
            new Topic { Id = Wish, Title = Lang.K("Прохання ворона"), When = p => HasWish(),
                Text = Lang.K("Ворон про щось попросив. Це його власне бажання, не доручення Одіна: приймати не треба, просто зроби.\n\nЩо саме — у книзі: печатка біля його імені на «Ворони». За виконане — довіра й іскринки. Не встигнеш — прохання мине саме.") },
            new Topic { Id = Gear, Title = Lang.K("Спорядження"), When = p => TopLevel(p) >= 3,
                Text = Lang.K("Ворон дасть себе вбрати: B → «Образ». Чотири місця — голова, шия, спина, лапи. Кожна річ дає свою силу.\n\nРечі роблять на столах ворона (молоток → RavenWatch): простий — біля кузні, просунутий — біля столу ґалдра. Речі з просунутого надіваються з 5-го рівня.\n\nТорба на спині годує ворона сама.") },
            new Topic { Id = Perches, Title = Lang.K("Жердини"), When = p => Done(p, Gear),
                Text = Lang.K("Молоток → RavenWatch: жердини для воронів.\n\nE біля жердини садить Хугіна, Shift+E — Муніна. Там ворон відпочиває й набирається сили. Під дахом і в затишку — швидше.\n\nПокликати його назад можна звідусіль.") },
            new Topic { Id = NestErrands, Title = Lang.K("Доручення Одіна"), When = p => TopLevel(p) >= 1 && Stage.Has(p, "defeated_eikthyr"),
                Text = Lang.K("Посади воронів у Вороняче гніздо (E угорі), тоді E на чашу — вікно гнізда. Там можна дати Одінові дари (з ними він охочіше відповідає) і покликати його.\n\nОдін приходить не завжди: не прийшов — клич наступного дня. Прийняв — ворон полетить і повернеться з дорученням. З довірою доручення частішають.\n\nГнізда нема — молоток → RavenWatch, треба ще 2 роги Ейктюра. Виконані доручення запалюють руни: «Шлях Одіна» в книзі.") },
            new Topic { Id = Strong, Title = Lang.K("Ворон береже тебе"), When = p => TopLevel(p) >= 4,
                Text = Lang.K("Тепер ворон береже тебе в скруті: Хугін рятує від смертельного удару, Мунін люто б'ється, коли тобі погано.\n\nДалі — більші дари: з 5-го рівня Хугін віщує ранками, а Мунін мститься твоєму вбивці; з 6-го — Крила Одіна і Звір Муніна.") },
            new Topic { Id = Rune, Title = Lang.K("Перша руна"), When = p => RuneBook.Of(p).Opened >= 1,
                Text = Lang.K("Загорілася руна. Руни Фреї фарбують ворона, руни Бальдра дають ефект, руни Геймдаля — слід у польоті.\n\nПовісити руну: B → «Образ», ромби довкола ворона. Усі руни — у «Шляху Одіна».\n\nРуна твоя, не ворона: віддаси ворона — він її не понесе.") },
            new Topic { Id = Binds, Title = Lang.K("Воронячі в'язі"), When = p => FoundTree(p) && RuneBook.Of(p).Opened >= 2,
                Text = Lang.K("Ти знайш{ов|ла} Вороняче дерево. Біля коріння руни сплітаються у в'язь — силу, що діє на тобі: Бальдр — що станеться, Геймдаль — коли, Фрея підсилює.\n\nЗелене дерево бере 2 руни (ворон із довірою від 2), крижане — 3 (від 4), горіле — 4 (від 6).\n\nПосади воронів на жердину на верхівці й встій на арені. В'язь одна; вмикає її коло Q чи книга, розплітають — біля дерева.") },
            new Topic { Id = Gold, Title = Lang.K("Золото Одіна"), When = p => Golden(p),
                Text = Lang.K("Одін кличе на золоті доручення. За кожне — золота руна.\n\nЇї вкладають у дар ворона назавжди: I — дар сильнішає, II — дістає свій прийом, III — свою грань.\n\nДо п'яти золотих рун на ворона, усього десять. Коли отримаєш десяту, золоті доручення скінчаться.") },
            new Topic { Id = Mail, Title = Lang.K("Пошта воронів"), When = p => OtherRavenNear(p) && Post.LockedWhy(p) == null && (Trust.Worn(false) != null || Trust.Worn(true) != null),
                Text = Lang.K("Поруч гравець із воронами. Йому можна слати листи й посилки.\n\nКонверт у кутку книги (B). Лист — 20 сили й пергамент (у Хальдора), з 2-го рівня довіри ворона; посилка — 30 сили й одна річ до 2 кг, з 3-го.") },
            new Topic { Id = PeopleDown, Title = Lang.K("Без тями"), When = p => PeopleNear(p, 40f, a => NpcVitals.IsDown(a)), Bookless = true,
                Text = Lang.K("Мешканця побили, і він лежить без тями. Не помре.\n\nМедовуха зцілення одразу поставить його на ноги. Без неї він згодом підведеться сам і поплентається додому відлежуватись.") },
            new Topic { Id = PeopleRescue, Title = Lang.K("Люди в біді"), When = p => RumourNear(p), Bookless = true,
                Text = Lang.K("На дошці Серця оселі з'явилась чутка про людину в біді, а на мапі — позначка.\n\nНе барись: допоможи їй і поговори з нею. Врятованих можна покликати жити у свою оселю.") },
            new Topic { Id = PeopleHeart, Title = Lang.K("Серце оселі"), When = p => HeartNear(p), Bookless = true,
                Text = Lang.K("Серце оселі — домівка для людей, яких ти врятуєш.\n\nДай йому назву, інакше сюди нікого не покличеш. На дошці серця видно, хто тут живе, чого бракує і які ходять чутки.\n\nУ скарбничку внизу клади монети — з неї робітники беруть платню.") },
            new Topic { Id = PeopleJobs, Title = Lang.K("Робота мешканців"), When = p => PeopleNear(p, 20f, a => NpcResident.Is(a) && NpcTalk.Hired(a)), Bookless = true,
                Text = Lang.K("Кожному мешканцю можна дати роботу, ящик і ліжко. Більшості робіт потрібен ящик: звідти беруть і туди складають.\n\nДеяким роботам треба ще щось: лісорубу — сокира й ділянка, вартовому — пост, слузі — дім.") },
            new Topic { Id = Nature, Minor = true, Title = Lang.K("Норов"), When = p => Done(p, Gifts) && TopLevel(p) >= 1,
                Text = Lang.K("У кожного ворона свій норов: характер (як поводиться й куди літає), хист (його сильна сторона) і примха (маленька вада).\n\nУсе це — у книзі: B → «Ворони». Наведи на картку — там пояснення. Примху довіра не змінить, до неї просто звикають.") },
            new Topic { Id = Home, Minor = true, Title = Lang.K("Ворон удома"), When = p => Done(p, Perches),
                Text = Lang.K("Ворона можна лишити вдома: глянь на жердину й натисни {home} (із Shift — Муніна). Він житиме там і стерегтиме, що бачить, а плече звільниться для іншого.\n\nНа вартовій жердині він лише вартує й б'є ворогів довкола. Б'є тільки ситий — не забувай його годувати.\n\nЗабрати — E біля тієї жердини: звідусіль його не покличеш.") },
            new Topic { Id = Habit, Minor = true, Title = Lang.K("Звички ворона"), When = p => HasHabit(),
                Text = Lang.K("Твій ворон набув звички — від того, як ти граєш останні дні.\n\nКожна дає і плюс, і мінус. Тримається щонайменше п'ять днів, а тоді минає, якщо граєш інакше. Не більше двох разом.\n\nУ книзі (B → «Ворони») — картка «Звичка» біля норову. Наведи на неї: там написано, як її позбутися або зберегти.") },
            new Topic { Id = Bath, Minor = true, Title = Lang.K("Брудний ворон"), When = p => Dirty(),
                Text = Lang.K("Ворон забруднився: болото, попіл, кров чи земля. Часом він сам злітає митися до води поруч.\n\nПомити можна й самому: стань у воду — у колі J з'явиться «Помити». Гаряча купіль іще краща.\n\nВідмитий ворон якийсь час б'є сильніше.") },
            new Topic { Id = Words, Minor = true, Title = Lang.K("Слова ворона"), When = p => LearnsWords(),
                Text = Lang.K("Ворон учиться слів: підхоплює їх із чату поруч або просить навчити.\n\nНове слово чекає в книзі (печатка ᚨ біля імені): його можна лишити чи викинути й обрати, коли казати. Спершу ворон слово перекручує, а що частіше каже — то чистіше.") },
            new Topic { Id = Judge, Minor = true, Title = Lang.K("Суддя бою"),
                Text = Lang.K("Після доброго бою ворон оцінює його — від однієї до п'яти зірок. Хугін підкаже, що було не так, Мунін покепкує.\n\nБій як у сагах дає трохи довіри, а після доброго бою ворон часом покаже свою схованку.") },
            new Topic { Id = Arm, Minor = true, Title = Lang.K("На руку"), When = p => TopLevel(p) >= ArmPerch.MinTrust,
                Text = Lang.K("Тепер ворон сідає на руку. У колі J біля його крила — кнопки: на руку й назад, погладити, нагодувати з руки, глянути в очі, підкинути.\n\nЗброю з тієї руки буде прибрано. Рушиш у бій — ворон сам стрибне на плече.") },
            new Topic { Id = PeopleUpkeep, Title = Lang.K("Ціна праці"), When = p => Done(p, PeopleJobs) && PeopleNear(p, 30f, a => a.Worker != null && a.Worker.Works), Minor = true, Bookless = true,
                Text = Lang.K("Мешканцям треба їсти, відпочивати й отримувати платню.\n\nЇдять вони готову їжу з комори — ящика кухаря чи ящика біля столу. Ситі, відпочилі й вчасно оплачені працюють краще, а довго невдоволені колись підуть.") },
            new Topic { Id = PeopleAsk, Title = Lang.K("Прохання мешканців"), When = p => PeopleNear(p, 30f, a => NpcRequests.Of(a) != null && !NpcLevers.IsProtected(a)), Minor = true, Bookless = true,
                Text = Lang.K("Мешканець про щось просить. Спитай його сам або глянь на дошку серця.\n\nПринесеш — віддячить.") },
        };

        // Одна тема на візит: кілька разом зливаються в білий шум.
        static int _current;
        /// <summary>
        /// Time.time threshold that limits Tick's condition scan to once every 5 seconds; it is not
        /// persisted.
        /// </summary>
        static float _nextLook;
        /// <summary>
        /// True while the current visit is a replay, so Talked skips stamping LastKey and a replay
        /// does not delay the next minor topic.
        /// </summary>
        static bool _replay;

        /// <summary>
        /// Linear search by id that returns null for ids not in Topics; Queue rejects such ids and
        /// Tick prunes them from the queue.
        /// </summary>
        static Topic Find(int id)
        {
            foreach (var t in Topics) if (t.Id == id) return t;
            return null;
        }

        // Тільки свої.
        static List<ItemDrop.ItemData> Owned(Player p)
        {
            // Collects non-stranger ravens from the inventory and then from RavenSeat.Shelved; a
            // null player gives an empty list.
            var r = new List<ItemDrop.ItemData>();
            if (p == null) return r;
            foreach (var it in p.GetInventory().GetAllItems())
            {
                if (RavenItem.IsRaven(it, out _) && !Trust.Stranger(it, p)) r.Add(it);
            }
            foreach (var it in RavenSeat.Shelved(p))
            {
                // The Contains check stops an item that appears in both sources from being counted
                // twice.
                if (!r.Contains(it) && RavenItem.IsRaven(it, out _) && !Trust.Stranger(it, p))
                    r.Add(it);
            }
            return r;
        }

        /// <summary>
        /// Highest settled trust level among owned ravens, or 0 with none; for example, ravens at 2
        /// and 4 give 4. Most When conditions compare against this value.
        /// </summary>
        static int TopLevel(Player p)
        {
            int m = 0;
            foreach (var it in Owned(p)) m = Mathf.Max(m, Trust.SettledLevel(it));
            return m;
        }

        /// <summary>
        /// Looks only at the two worn slots, non-shoulder first; inactive or stranger ravens are
        /// skipped, and satiety zone 1 or lower counts as hungry.
        /// </summary>
        static bool Hungry(Player p)
        {
            foreach (bool shoulder in new[] { false, true })
            {
                var it = Trust.Worn(shoulder);
                if (it == null || !Trust.Active(it) || Trust.Stranger(it, p)) continue;
                if (Satiety.Zone(it) <= 1) return true;
            }
            return false;
        }

        /// <summary>
        /// Unlike Hungry and WornAwake, this check does not exclude stranger ravens.
        /// </summary>
        static bool HasHabit()
        {
            foreach (bool shoulder in new[] { false, true })
            {
                var it = Trust.Worn(shoulder);
                if (it != null && Trust.Active(it) && Habits.Now(it).Count > 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Yields up to two worn ravens that are active and not strangers, judged against
        /// Player.m_localPlayer rather than a passed player.
        /// </summary>
        static IEnumerable<ItemDrop.ItemData> WornAwake()
        {
            Player p = Player.m_localPlayer;
            foreach (bool shoulder in new[] { false, true })
            {
                var it = Trust.Worn(shoulder);
                if (it != null && Trust.Active(it) && !Trust.Stranger(it, p)) yield return it;
            }
        }

        static bool HasWish() { foreach (var it in WornAwake()) if (Requests.Of(it) != null) return true; return false; }

        static bool Dirty() { foreach (var it in WornAwake()) if (WeldaVex.Bath.Dirty(it)) return true; return false; }

        /// <summary>
        /// True when an awake worn raven has word learning open and has either a stored word or at
        /// least one heard entry.
        /// </summary>
        static bool LearnsWords()
        {
            foreach (var it in WornAwake())
                if (WeldaVex.Words.Open(it) && (WeldaVex.Words.Of(it).Count > 0 || WeldaVex.Words.Heard(it).Length > 0)) return true;
            return false;
        }

        /// <summary>
        /// Placeholders are replaced at visit time with the current wake-cost text and key labels,
        /// so a rebound key shows its new label.
        /// </summary>
        static string Fill(string text) =>
            text.Replace("{wake}", Trust.WakeText()).Replace("{home}", RavenKeys.LabelOf("home")).Replace("{q}", RavenKeys.LabelOf("gifts"));

        /// <summary>
        /// Minor topics are allowed when there is no valid last-visit time, or once a full day has
        /// passed. Day length comes from EnvMan, floored to 60 s, or is 1800 s without it. For
        /// example, with a 1800 s day, last at 1000 and now 2500, the gap of 1500 holds the topic;
        /// at 2800 it passes. A negative gap also passes.
        /// </summary>
        static bool MinorOk(Player p)
        {
            string s;
            double at;
            if (!p.m_customData.TryGetValue(LastKey, out s) ||
                !double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out at))
                return true;
            double day = EnvMan.instance != null ? Mathf.Max(60f, EnvMan.instance.m_dayLengthSec) : 1800f;
            double gap = WorldTime.Now - at;
            return gap < 0 || gap >= day;
        }

        /// <summary>
        /// Searches the same two sources as Owned but stops at the first stranger raven.
        /// </summary>
        static bool HoldsStranger(Player p)
        {
            foreach (var it in p.GetInventory().GetAllItems())
                if (RavenItem.IsRaven(it, out _) && Trust.Stranger(it, p)) return true;
            foreach (var it in RavenSeat.Shelved(p))
                if (RavenItem.IsRaven(it, out _) && Trust.Stranger(it, p)) return true;
            return false;
        }

        /// <summary>
        /// Counts only live actors strictly closer than range and stops at the first one the
        /// predicate accepts; null entries are skipped.
        /// </summary>
        static bool PeopleNear(Player p, float range, Func<NpcActor, bool> ok)
        {
            foreach (var a in NpcActor.Live)
            {
                if (a == null || Vector3.Distance(a.transform.position, p.transform.position) >= range) continue;
                if (ok(a)) return true;
            }
            return false;
        }

        /// <summary>
        /// Fixed 25 m radius around any loaded heart.
        /// </summary>
        static bool HeartNear(Player p)
        {
            foreach (var h in NpcHeart.Loaded)
                if (h != null && Vector3.Distance(h.transform.position, p.transform.position) < 25f) return true;
            return false;
        }

        /// <summary>
        /// A rumour counts when a loaded heart within 40 m (inclusive) has a non-empty KInfo string
        /// in its ZDO; invalid net views are skipped.
        /// </summary>
        static bool RumourNear(Player p)
        {
            foreach (var h in NpcHeart.Loaded)
            {
                if (h == null || Vector3.Distance(h.transform.position, p.transform.position) > 40f) continue;
                var z = h.GetComponent<ZNetView>();
                if (z != null && z.IsValid() && z.GetZDO().GetString(NpcRescue.KInfo, "").Length > 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Strips the "v2|" prefix and surrounding separators from the stored list, so any
        /// remaining character means at least one tree. For example, "v2|" becomes "" (false) and
        /// "v2|abc|" becomes "abc" (true).
        /// </summary>
        static bool FoundTree(Player p)
        {
            string s;
            if (p.m_customData.TryGetValue("RavenWatch_trees", out s))
                return s.Replace("v2|", "").Trim('|').Length > 0;
            return false;
        }

        /// <summary>
        /// True once any gold rune is held or has ever been obtained, or while the current errand's
        /// definition is golden.
        /// </summary>
        static bool Golden(Player p)
        {
            var b = RuneBook.Of(p);
            if (b.Gold > 0 || b.GoldEver > 0) return true;
            var r = Errands.Of(p);
            return r != null && r.Def != null && r.Def.Golden;
        }

        /// <summary>
        /// Looks for another player within 40 m whose ZDO shoulder value is nonzero; the player
        /// itself is excluded.
        /// </summary>
        static bool OtherRavenNear(Player p)
        {
            foreach (var pl in Player.GetAllPlayers())
            {
                if (pl == null || pl == p || Vector3.Distance(pl.transform.position, p.transform.position) > 40f) continue;
                var z = pl.GetComponent<ZNetView>();
                if (z != null && z.IsValid() && z.GetZDO().GetInt("RavenWatch_Shoulder", 0) != 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Parses a comma list, silently dropping parts that are not integers; for example, "3,x,7"
        /// gives [3, 7]. A null player or a missing or empty key gives an empty list.
        /// </summary>
        static List<int> Read(Player p, string key)
        {
            var list = new List<int>();
            string s;
            if (p == null || !p.m_customData.TryGetValue(key, out s) || string.IsNullOrEmpty(s)) return list;
            foreach (string part in s.Split(','))
            {
                int v;
                if (int.TryParse(part, out v)) list.Add(v);
            }
            return list;
        }

        /// <summary>
        /// Overwrites the key; an empty list writes an empty string, which Read treats as no
        /// entries.
        /// </summary>
        static void Write(Player p, string key, List<int> list)
        {
            var parts = new List<string>();
            foreach (int v in list) parts.Add(v.ToString());
            p.m_customData[key] = string.Join(",", parts.ToArray());
        }

        /// <summary>
        /// Re-parses the done list on every call, so the result always reflects writes made earlier
        /// in the same tick.
        /// </summary>
        static bool Done(Player p, int id) => Read(p, DoneKey).Contains(id);

        internal static bool IsGuide(string key) => key == "WeldaVex_guide";

        /// <summary>
        /// Acts only for the local player, and ignores ids that are unknown, already told or
        /// already queued. The delay can only push the timer later: with 300 s left, a delay of 20
        /// leaves 300; with 10 s left, a delay of 60 sets 60.
        /// </summary>
        internal static void Queue(Player p, int id, float delaySeconds)
        {
            if (!Enabled || p == null || p != Player.m_localPlayer || Find(id) == null) return;
            if (Read(p, DoneKey).Contains(id)) return;
            var list = Read(p, QueueKey);
            if (list.Contains(id)) return;
            list.Add(id);
            Write(p, QueueKey, list);
            if (WorldTime.Left(p.m_customData, AtKey) < delaySeconds) WorldTime.Set(p.m_customData, AtKey, delaySeconds);
        }

        /// <summary>
        /// Queues Death with a one-minute delay only if an awake, owned raven is worn at the moment
        /// of death.
        /// </summary>
        internal static void Died(Player p)
        {
            if (p == null || p != Player.m_localPlayer) return;
            foreach (bool shoulder in new[] { false, true })
            {
                var it = Trust.Worn(shoulder);
                if (it != null && Trust.Active(it) && !Trust.Stranger(it, p))
                {
                    Queue(p, Death, 60f);
                    break;
                }
            }
        }

        /// <summary>
        /// One-time catch-up for characters that already have ravens. The version is stamped first,
        /// so a character without ravens never re-runs this and instead gets topics the normal way.
        /// </summary>
        static void CatchUp(Player p)
        {
            string had;
            if (p.m_customData.TryGetValue(VerKey, out had) && had == "2") return;
            p.m_customData[VerKey] = "2";
            bool any = TopLevel(p) >= 1;
            // With no raven at trust level 1 or higher, any custom-data key with the copy prefix
            // still marks the character as existing.
            if (!any)
                foreach (var k in p.m_customData.Keys)
                    if (k.StartsWith("RavenWatch_copy_")) { any = true; break; }
            if (!any) return;
            var done = Read(p, DoneKey);
            var queue = Read(p, QueueKey);
            foreach (var t in Topics)
            {
                bool met = false;
                // A condition that throws is treated as not met here, with nothing logged.
                try { met = t.When != null && t.When(p); } catch (Exception) { }
                // Known topics and topics whose condition holds right now are marked done, so
                // existing players are not walked through basics again.
                if (t.Known || met) { if (!done.Contains(t.Id)) done.Add(t.Id); }
                // Every topic id is cleared from the queue, including unmet ones; Tick can queue
                // those again later once their conditions hold.
                queue.Remove(t.Id);
            }
            Write(p, DoneKey, done);
            Write(p, QueueKey, queue);
        }

        /// <summary>
        /// Returns true while the quiet window is still running.
        /// </summary>
        static bool Quiet(Player p)
        {
            string s;
            double from;
            if (!p.m_customData.TryGetValue(FromKey, out s) ||
                !double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out from))
            {
                // With no stored start, a character with a raven at level 1 or higher gets a start
                // backdated by QuietSeconds, so the window is already over; others start it now.
                // For example, at now 5000, level 0 is quiet until 6800, while level 1 stores 3200
                // and is not quiet.
                from = WorldTime.Now - (TopLevel(p) >= 1 ? QuietSeconds : 0f);
                p.m_customData[FromKey] = from.ToString("R", CultureInfo.InvariantCulture);
            }
            return WorldTime.Now - from < QuietSeconds;
        }

        /// <summary>
        /// Returns true only when it starts a visit; every blocking case returns false without
        /// changing the queue.
        /// </summary>
        internal static bool Tick(Plugin plugin, Player p)
        {
            if (!Enabled || plugin == null || p == null || p.IsDead() || Mute.SelfMuted) return false;
            CatchUp(p);
            // The scan below can be expensive, so it runs at most every 5 seconds, while the
            // dispatch part runs on every call.
            if (Time.time >= _nextLook)
            {
                _nextLook = Time.time + 5f;
                var done = Read(p, DoneKey);
                var queue = Read(p, QueueKey);
                foreach (var t in Topics)
                {
                    // Topics without When, and those already done or queued, are skipped, so each
                    // topic is queued at most once until it is told.
                    if (t.When == null || done.Contains(t.Id) || queue.Contains(t.Id)) continue;
                    bool met = false;
                    try { met = t.When(p); }
                    catch (Exception e)
                    {
                        // An exception is logged with the topic id and treated as not met, and the
                        // scan continues with the next topic.
                        if (Plugin.Instance != null) Plugin.Instance.Log("Guide " + t.Id + ": " + e.Message);
                    }
                    // Newly met topics wait at least 20 s, through Queue's rule that only pushes
                    // the timer later.
                    if (met) Queue(p, t.Id, 20f);
                }
            }
            if (plugin.RavenBusy || p.InInterior() || p.IsSleeping() || Senses.Fight) return false;
            // Quiet runs here, before the story checks, so its start time is recorded on the first
            // tick that gets past the activity guards.
            bool quiet = Quiet(p);
            if (StoryScenes.Playing.Length > 0) return false;
            if (StoryQuests.WantsScene(p) || Locs.Holding(p.transform.position)) return false;
            bool hasBook = RavenBook.Given(p);
            var pending = Read(p, QueueKey);
            // Nothing happens while the queue is empty or the visit timer still has time left.
            if (pending.Count == 0 || WorldTime.Left(p.m_customData, AtKey) > 0f) return false;
            var told = Read(p, DoneKey);
            // Once Woke is pending or told, Bought no longer applies, so it is marked done and is
            // not shown for an awake raven.
            if (!told.Contains(Bought) && (pending.Contains(Woke) || told.Contains(Woke)))
            {
                told.Add(Bought);
                Write(p, DoneKey, told);
            }
            // Once the book has been given, a pending NoBook is marked done instead of being told.
            if (hasBook && pending.Contains(NoBook) && !told.Contains(NoBook))
            {
                told.Add(NoBook);
                Write(p, DoneKey, told);
            }
            Topic next = null;
            bool minorOk = MinorOk(p);
            // Records whether a pending topic was blocked by a filter, which separates "waiting"
            // from "nothing valid left".
            bool held = false;
            foreach (var t in Topics)
            {
                if (!pending.Contains(t.Id) || told.Contains(t.Id)) continue;
                // Filters apply in order: the quiet window blocks non-Urgent topics, a missing
                // book blocks topics that are not Bookless, and MinorOk gates Minor topics. The
                // first topic that clears all three is chosen.
                if (quiet && !t.Urgent) held = true;
                else if (!hasBook && !t.Bookless) held = true;
                else if (t.Minor && !minorOk) held = true;
                else { next = t; break; }
            }
            if (next == null)
            {
                // When topics are only held, the queue is left intact so they can go out once
                // their block lifts.
                if (held) return false;
                // With nothing held and nothing chosen, the pending list holds only unknown or
                // told ids, so it is pruned.
                pending.RemoveAll(id => Find(id) == null || told.Contains(id));
                Write(p, QueueKey, pending);
                return false;
            }
            // Sets the retry timer before the visit starts; Talked replaces it with the longer gap
            // once the topic is heard.
            WorldTime.Set(p.m_customData, AtKey, Mathf.Max(60f, RetrySeconds));
            _current = next.Id;
            _replay = false;
            // Recorded at dispatch, so Told lists the topic even if the visit is cut short.
            var shown = Read(p, ShownKey);
            if (!shown.Contains(next.Id))
            {
                shown.Add(next.Id);
                Write(p, ShownKey, shown);
            }
            plugin.Visit(false, Lang.T(next.Title), Fill(Lang.T(next.Text)), Who);
            return true;
        }

        /// <summary>
        /// Returns (id, localized title) pairs for topics that were told or dispatched, in Topics
        /// order; an empty list for a null player.
        /// </summary>
        internal static List<System.Collections.Generic.KeyValuePair<int, string>> Told(Player p)
        {
            var res = new List<System.Collections.Generic.KeyValuePair<int, string>>();
            if (p == null) return res;
            var done = Read(p, DoneKey);
            var shown = Read(p, ShownKey);
            foreach (var t in Topics)
                if (done.Contains(t.Id) || shown.Contains(t.Id)) res.Add(new System.Collections.Generic.KeyValuePair<int, string>(t.Id, Grammar.Fix(Lang.T(t.Title))));
            return res;
        }

        /// <summary>
        /// Returns null on success, or a localized reason, with checks in this order: missing
        /// plugin, player or topic; dead or sleeping; indoors; fighting; another raven busy. It
        /// does not check the queue or the timer, but Talked afterwards still marks the topic done
        /// and sets the gap timer.
        /// </summary>
        internal static string Replay(Player p, int id)
        {
            Plugin pl = Plugin.Instance;
            var t = Find(id);
            if (pl == null || p == null || t == null) return Lang.T("Провідника зараз нема.");
            if (p.IsDead() || p.IsSleeping()) return Lang.T("Не зараз.");
            if (p.InInterior()) return Lang.T("Під дах Провідник не залітає. Вийди надвір.");
            if (Senses.Fight) return Lang.T("Посеред бою Провідник не прилетить.");
            if (pl.RavenBusy) return pl.GuideOnWay ? Lang.T("Провідник уже летить до тебе: вислухай його спершу.") : Lang.T("Зараз говорить інший ворон. Спробуй за хвилину.");
            _current = id;
            _replay = true;
            pl.Visit(false, Lang.T(t.Title), Fill(Lang.T(t.Text)), Who);
            return null;
        }

        /// <summary>
        /// Uses the topic set by the last Tick or Replay; _current of 0 means nothing is pending,
        /// so repeated calls do nothing.
        /// </summary>
        internal static void Talked()
        {
            Player p = Player.m_localPlayer;
            if (_current == 0 || p == null) return;
            var queue = Read(p, QueueKey);
            queue.Remove(_current);
            Write(p, QueueKey, queue);
            var done = Read(p, DoneKey);
            if (!done.Contains(_current)) done.Add(_current);
            Write(p, DoneKey, done);
            _current = 0;
            bool replay = _replay;
            _replay = false;
            // The gap applies after replays too, so replaying a topic also delays the next queued
            // one.
            WorldTime.Set(p.m_customData, AtKey, Mathf.Max(60f, GapSeconds));
            // Only real visits stamp LastKey, so MinorOk holds the next minor topic for a day only
            // after an actual new topic.
            if (!replay) p.m_customData[LastKey] = WorldTime.Now.ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Clears told, queued, shown, timer and last-minor data, but leaves the quiet-start key
        /// untouched. It stamps the version so CatchUp does not mark everything done again.
        /// </summary>
        internal static string Reset(Player p)
        {
            if (p == null) return Lang.T("персонажа нема");
            p.m_customData.Remove(DoneKey);
            p.m_customData.Remove(QueueKey);
            p.m_customData.Remove(AtKey);
            p.m_customData.Remove(LastKey);
            p.m_customData.Remove(ShownKey);
            p.m_customData[VerKey] = "2";
            _current = 0;
            // Each owned raven queues Bought while inactive or Woke once active, with zero delay;
            // repeats are ignored by Queue, so several ravens queue each topic at most once.
            foreach (var it in Owned(p))
            {
                if (!Trust.Active(it)) Queue(p, Bought, 0f);
                else Queue(p, Woke, 0f);
            }
            return Lang.F("Провідник розповість усе знову ({0} тем, коли до них дійде).", Topics.Count);
        }

        /// <summary>
        /// Known marks a topic done in CatchUp, Minor limits such topics to one per in-game day,
        /// Bookless lets a topic show before the raven book is given, and Urgent bypasses the quiet
        /// window. When is polled by Tick, and null means the topic is only queued by direct calls.
        /// </summary>
        sealed class Topic
        {
            public int Id;
            public string Title;
            public string Text;
            public Func<Player, bool> When;
            public bool Known;
            public bool Minor;
            public bool Bookless;
            public bool Urgent;
        }
    }
}
