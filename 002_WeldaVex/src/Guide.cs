/*
 * Runs a one-time tutorial for the local player. Each topic is queued in one of two ways: another
 * part of the code calls Queue or Died, or Tick finds, on its five-second poll, that the topic's
 * When check has become true. Once the world-time delay under AtKey runs out, Tick shows the
 * earliest topic in list order that is queued but not yet told, through plugin.Visit. Progress
 * lives in the player's m_customData: comma-separated id lists for the queue and for told topics,
 * a timer, and a version marker. The static _current field links a shown topic to the later Talked
 * call, which marks it told and starts the quiet gap.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Провідник: по черзі розповідає теми про воронів, кожну — лише раз.
    /// Розказане й черга зберігаються в даних персонажа.
    /// </summary>
    internal static class Guide
    {
        /// <summary>
        /// QueueKey and DoneKey hold comma-separated topic ids, AtKey is a WorldTime countdown, and
        /// VerKey set to "2" records that CatchUp has already run for this character.
        /// </summary>
        private const string QueueKey = "RavenWatch_guideQueue";
        private const string DoneKey = "RavenWatch_guideDone";
        private const string AtKey = "RavenWatch_guideAt";
        private const string VerKey = "RavenWatch_guideV";
        internal const string Who = "guide";
        internal const string Name = "Провідник";

        /// <summary>
        /// Topic ids are saved as plain numbers in the queue and told lists, so renumbering one
        /// re-labels saved progress. No topic uses 0, because _current == 0 means nothing is being
        /// shown.
        /// </summary>
        internal const int Bought = 1;
        internal const int Woke = 2;
        internal const int Gear = 3;
        internal const int NestTrial = 4;
        internal const int TrialLost = 5;
        internal const int Gifts = 6;
        internal const int Food = 7;
        internal const int Orders = 8;
        internal const int Perches = 9;
        internal const int Strong = 10;
        internal const int Rune = 11;
        internal const int Tree = 12;
        internal const int Gold = 13;
        internal const int Death = 14;
        internal const int Lost = 15;
        internal const int Mail = 16;
        internal const int NestErrands = 17;

        /// <summary>
        /// When false, Queue and Tick both return at once, so nothing new is queued or shown.
        /// </summary>
        internal static bool Enabled = true;
        /// <summary>Скільки секунд чекати, якщо показану тему не дослухали.</summary>
        internal static float RetrySeconds = 720;
        /// <summary>Після показаної теми — тиша, у секундах.</summary>
        internal static float GapSeconds = 600;

        /// <summary>
        /// One tutorial entry. Topics without When only reach the queue through explicit Queue
        /// calls, such as Died queueing Death.
        /// </summary>
        private sealed class Topic
        {
            public int Id;
            public string Title;
            public string Text;
            /// <summary>Коли тему пора ставити в чергу.</summary>
            public Func<Player, bool> When;
            /// <summary>При переході вважається вже розказаною.</summary>
            public bool Known;
        }

        /// <summary>
        /// Order matters: Tick always shows the first queued topic in this list, not the oldest one
        /// in the queue. For example, if NestTrial and TrialLost are both queued, TrialLost is
        /// shown first. CatchUp marks Known topics as told.
        /// </summary>
        private static readonly List<Topic> Topics = new List<Topic>
        {
            new Topic(){ Id=Bought, Known=true,
                Title=Lang.K("Ворон спить"),
                Text=Lang.K("Ворон ще спить і тебе не знає.\n\nЩоб збудити: повісь трофей Ейктюра на його Жертовний камінь, візьми ще {wake} і проведи обряд у книзі (B → «Розвиток»).\n\nНа плече — ПКМ по ворону в сумці. Хугін сідає праворуч, Мунін — ліворуч.\n\nНе до вподоби благо чи тягар — Камінь долі ворона (у Хальдора) їх перекине.")},
            new Topic(){ Id=TrialLost,
                Title=Lang.K("Одін пішов"),
                Text=Lang.K("Випробування не виконано. Вдруге Одін його не дасть.\n\nВорона тепер можна лише купити — у Хальдора.\n\nГніздо не розбирай: з вороном у ньому Одін даватиме доручення.")},
            new Topic(){ Id=NestTrial,
                Title=Lang.K("Гніздо для Одіна"),
                When=p=>Trial.Open(p),
                Text=Lang.K("Ейктюр упав — тепер можна звести Вороняче гніздо: молоток → RavenWatch. Окрім дерева, живиці й пір'я, треба 2 роги Ейктюра.\n\nЗбудуй і натисни E на гніздо — Одін прийде з випробуванням і дасть тобі книгу воронів (B): там видно, що робити й скільки лишилось. Виконаєш вчасно — дасть ворона.\n\nНе хочеш чекати — у Хальдора ворони продаються.")},
            new Topic(){ Id=Woke, Known=true,
                Title=Lang.K("Ворон твій"),
                Text=Lang.K("Ворон прокинувся і тепер твій. Чужих він клює.\n\nКнига воронів — B: стан, дари, довіра, образ.\n\nСпершу він дичиться й інколи відлітає. Звикне.")},
            new Topic(){ Id=Gifts, Known=true, When=p=>Done(p,Woke) && TopLevel(p)>=1,
                Title=Lang.K("Дари і сила"),
                Text=Lang.K("Дари — у колі Q. Кожен коштує сили.\n\nОбидва ворони щодня набирають трохи самі. Хугін — ще в мирі й роботі, Мунін — у бою.\n\nУдари ворона ростуть із вишколом: B → «Розвиток».")},
            new Topic(){ Id=Food, Known=true, When=p=>Hungry(p),
                Title=Lang.K("Ворон голодний"),
                Text=Lang.K("Ворон голодний. Хугін їсть ягоди, мед, гриби й рибу, Мунін — сире м'ясо. Підходить лише їжа його рівня — яка, видно в книзі.\n\nГодуй з кола J («Погодувати»). Їжа — головний шлях до довіри. Улюблену він має свою й сам натякне на неї.\n\nГолодний ворон краде їжу із сумки, а на нулі слабне й клює тебе.")},
            new Topic(){ Id=Death, Known=true,
                Title=Lang.K("Смерть"),
                Text=Lang.K("Смерть забирає в ворона довіру.\n\nВорон із плеча одразу повертається на плече. Ворон із сумки лягає в могилу й стереже її, доки не забереш.\n\nЗагубив ворона зовсім — поверни його обрядом: B → «Ворони», сторінка ворона. Раз на 5 днів.")},
            new Topic(){ Id=Lost, When=p=>HoldsStranger(p),
                Title=Lang.K("Чужий ворон"),
                Text=Lang.K("Цей ворон не твій. Дари він дає, але не росте, нічого не пам'ятає й клює тебе.\n\nСвого загубленого ворона поверни обрядом: B → «Ворони», сторінка ворона. Старий тоді розсиплеться пір'ям.")},
            new Topic(){ Id=Orders,
                Title=Lang.K("Накази"),
                When=p=>TopLevel(p)>=2,
                Text=Lang.K("Тепер ворон слухає наказів — коло J.\n\n«Туди»: наведи приціл на гравця, тварину, річ чи будову, і ворон полетить туди. Ще є «Поруч», «Кружляй», трюки й «Відкликати».\n\nЯкщо ситість нижча за 15, ворон наказів не виконує.")},
            new Topic(){ Id=Gear,
                Title=Lang.K("Спорядження"),
                When=p=>TopLevel(p)>=3,
                Text=Lang.K("Ворон дасть себе вбрати: B → «Образ». Чотири місця — голова, шия, спина, лапи. Кожна річ дає свою силу.\n\nРечі роблять на столах ворона (молоток → RavenWatch): простий — біля кузні, просунутий — біля столу ґалдра, його речі — з 5-го рівня.\n\nТорба на спині годує ворона сама.")},
            new Topic(){ Id=Perches, Known=false, When=p=>Done(p,Gear),
                Title=Lang.K("Жердини"),
                Text=Lang.K("Молоток → RavenWatch: жердини для воронів.\n\nE біля жердини садить Хугіна, Shift+E — Муніна. Там ворон відпочиває й набирається сили. Під дахом і в затишку — швидше.\n\nПокликати його назад можна звідусіль.")},
            new Topic(){ Id=NestErrands,
                Title=Lang.K("Доручення Одіна"),
                When=p=>TopLevel(p)>=1 && Stage.Has(p, "defeated_eikthyr"),
                Text=Lang.K("Посади воронів у Вороняче гніздо (E угорі), поклади дари в чашу й поклич Одіна. Він дає доручення — раз на день.\n\nГнізда нема — молоток → RavenWatch, треба ще 2 роги Ейктюра.\n\nВиконані доручення запалюють руни. Усе — у книзі (B), «Шлях Одіна».")},
            new Topic(){ Id=Strong,
                Title=Lang.K("Ворон береже тебе"),
                When=p=>TopLevel(p)>=4,
                Text=Lang.K("Тепер ворон береже тебе в скруті: Хугін рятує від смертельного удару, Мунін люто б'ється, коли тобі погано.\n\nДалі — більші дари, а з 6-го рівня Крила Одіна і Звір Муніна.\n\nДорогу ти вже знаєш. Прилітатиму рідше.")},
            new Topic(){ Id=Rune,
                Title=Lang.K("Перша руна"),
                When=p=>RuneBook.Of(p).Opened>=1,
                Text=Lang.K("Загорілася руна. Руни Фреї фарбують ворона, руни Бальдра дають ефект, руни Геймдаля — слід у польоті.\n\nПовісити руну: B → «Образ», ромби довкола ворона. Усі руни — у «Шляху Одіна».\n\nРуна твоя, не ворона: віддаси ворона — він її не понесе.")},
            new Topic(){ Id=Tree,
                Title=Lang.K("Вороняче дерево"),
                When=p=>RuneBook.Of(p).Opened>=3 || FoundTree(p),
                Text=Lang.K("У світі три Воронячі дерева: у Луках, у Горах і в Попелястих землях.\n\nE на коріння — поклади дві-три руни й сплети в'язь: колір чи ефект, якого не дає жодна руна.\n\nПісля в'язі дерево спить три дні.")},
            new Topic(){ Id=Gold,
                Title=Lang.K("Золото Одіна"),
                When=p=>Golden(p),
                Text=Lang.K("Одін кличе на золоті доручення. За кожне — золота руна.\n\nЇї вкладають у дар ворона назавжди: дар сильнішає, дешевшає, а на третьому рівні отримує свою грань.\n\nДо трьох рівнів на дар, до п'яти золотих рун на ворона.")},
            new Topic(){ Id=Mail,
                Title=Lang.K("Пошта воронів"),
                When=p=>OtherRavenNear(p) && Post.LockedWhy(p)==null && (Trust.Worn(false)!=null || Trust.Worn(true)!=null),
                Text=Lang.K("Поруч гравець із воронами. Йому можна слати листи й посилки.\n\nКонверт у кутку книги (B). Лист — 20 сили й пергамент (у Хальдора), посилка — 30 сили й одна річ до 2 кг, з 3-го рівня довіри ворона.")},
        };

        /// <summary>
        /// _current is the id of the topic now shown, or 0 when none; it is not saved, so a topic
        /// shown before a reload stays queued. _nextLook is the Time.time after which Tick polls
        /// the When checks again.
        /// </summary>
        private static int _current;
        private static float _nextLook;

        // ---------- утиліти ----------

        private static Topic Find(int id)
        {
            // Linear search. It returns null for an unknown id, which Queue uses to reject the id
            // and Tick uses to prune the queue.
            foreach (Topic t in Topics) if (t.Id == id) return t;
            return null;
        }

        /// <summary>
        /// Collects the player's own ravens from both the inventory and RavenSeat.Shelved, skipping
        /// strangers. The Contains check keeps an item found in both places from being counted
        /// twice. A null player gives an empty list.
        /// </summary>
        private static List<ItemDrop.ItemData> Owned(Player p)
        {
            var list = new List<ItemDrop.ItemData>();
            if (p == null) return list;
            bool m;
            foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
                if (RavenItem.IsRaven(it, out m) && !Trust.Stranger(it, p)) list.Add(it);
            foreach (ItemDrop.ItemData it in RavenSeat.Shelved(p))
                if (!list.Contains(it) && RavenItem.IsRaven(it, out m) && !Trust.Stranger(it, p)) list.Add(it);
            return list;
        }

        /// <summary>
        /// Returns the highest settled level among owned ravens, or 0 when there are none; ravens
        /// at levels 2 and 4 give 4.
        /// </summary>
        private static int TopLevel(Player p)
        {
            int level = 0;
            foreach (ItemDrop.ItemData it in Owned(p)) level = Mathf.Max(level, Trust.SettledLevel(it));
            return level;
        }

        /// <summary>
        /// Checks both worn slots (false, then true). The player counts as hungry only when an
        /// active raven that is not a stranger has a satiety zone of 1 or lower.
        /// </summary>
        private static bool Hungry(Player p)
        {
            foreach (bool muninSlot in new[] { false, true })
            {
                ItemDrop.ItemData it = Trust.Worn(muninSlot);
                if (it != null && Trust.Active(it) && !Trust.Stranger(it, p) && Satiety.Zone(it) <= 1) return true;
            }
            return false;
        }

        /// <summary>
        /// Looks only at the inventory, so a stranger raven that is shelved does not trigger the
        /// Lost topic.
        /// </summary>
        private static bool HoldsStranger(Player p)
        {
            bool m;
            foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
                if (RavenItem.IsRaven(it, out m) && Trust.Stranger(it, p)) return true;
            return false;
        }

        /// <summary>
        /// A saved value that reduces to nothing after stripping "v2|" and the pipes means no tree
        /// was found. For example, "v2|" gives an empty string and returns false, while "v2|a|"
        /// gives "a" and returns true.
        /// </summary>
        private static bool FoundTree(Player p)
        {
            string s;
            return p.m_customData.TryGetValue("RavenWatch_trees", out s) &&
                   s.Replace("v2|", "").Trim('|').Length > 0;
        }

        /// <summary>
        /// True if the rune book holds or has ever held gold, or if the current errand's definition
        /// is golden.
        /// </summary>
        private static bool Golden(Player p)
        {
            RuneBook.Data d = RuneBook.Of(p);
            if (d.Gold > 0 || d.GoldEver > 0) return true;
            ErrandRun run = Errands.Of(p);
            return run != null && run.Def != null && run.Def.Golden;
        }

        /// <summary>
        /// True when another player within 40 units has a nonzero "RavenWatch_Shoulder" value on
        /// their ZDO.
        /// </summary>
        private static bool OtherRavenNear(Player p)
        {
            foreach (Player other in Player.GetAllPlayers())
            {
                if (other == null || other == p || Vector3.Distance(other.transform.position, p.transform.position) > 40) continue;
                ZNetView zv = other.GetComponent<ZNetView>();
                if (zv != null && zv.IsValid() && zv.GetZDO().GetInt("RavenWatch_Shoulder", 0) != 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Each call parses a fresh list, so callers must Write any change back. Tokens that are
        /// not integers are dropped, and a missing or empty value gives an empty list.
        /// </summary>
        private static List<int> Read(Player p, string key)
        {
            var list = new List<int>();
            string s;
            if (p == null || !p.m_customData.TryGetValue(key, out s) || string.IsNullOrEmpty(s)) return list;
            foreach (string tok in s.Split(','))
            {
                int n;
                if (int.TryParse(tok, out n)) list.Add(n);
            }
            return list;
        }

        /// <summary>
        /// Keeps the list order. An empty list is stored as an empty string, which Read treats as
        /// empty.
        /// </summary>
        private static void Write(Player p, string key, List<int> list)
        {
            var parts = new List<string>();
            foreach (int n in list) parts.Add(n.ToString());
            p.m_customData[key] = string.Join(",", parts.ToArray());
        }

        private static bool Done(Player p, int id) { return Read(p, DoneKey).Contains(id); }

        internal static bool IsGuide(string key) { return key == "WeldaVex_guide"; }

        // ---------- чергування ----------

        /// <summary>Ставить тему в чергу, якщо її ще не розповідали, і відкладає показ щонайменше на delaySeconds.</summary>
        internal static void Queue(Player p, int id, float delaySeconds)
        {
            // Works only for the local player and for known ids. Ids that are already told or
            // queued are ignored, so a re-queued topic keeps its original place.
            if (!Enabled || p == null || p != Player.m_localPlayer || Find(id) == null) return;
            if (Read(p, DoneKey).Contains(id)) return;
            var q = Read(p, QueueKey);
            if (q.Contains(id)) return;
            q.Add(id);
            Write(p, QueueKey, q);
            // The delay is only ever extended, never shortened. With 100 s left, a call with delay
            // 20 leaves the timer alone; with 5 s left, the same call sets it to 20.
            if (WorldTime.Left(p.m_customData, AtKey) < delaySeconds) WorldTime.Set(p.m_customData, AtKey, delaySeconds);
        }

        /// <summary>
        /// Death is queued with a 60 s delay, and only if an active raven that is not a stranger is
        /// worn in either slot.
        /// </summary>
        internal static void Died(Player p)
        {
            if (p == null || p != Player.m_localPlayer) return;
            foreach (bool muninSlot in new[] { false, true })
            {
                ItemDrop.ItemData it = Trust.Worn(muninSlot);
                if (it != null && Trust.Active(it) && !Trust.Stranger(it, p)) { Queue(p, Death, 60); break; }
            }
        }

        /// <summary>Одноразово: хто вже має воронів, тому теми про те, що вже є, позначаються розказаними.</summary>
        private static void CatchUp(Player p)
        {
            string v;
            // The marker is written before any work is done, so this runs once per character even
            // when there is nothing to mark. Reset also writes it, so a reset is not undone by a
            // later catch-up.
            if (p.m_customData.TryGetValue(VerKey, out v) && v == "2") return;
            p.m_customData[VerKey] = "2";
            // A player counts as already having ravens if one is at level 1 or higher, or if any
            // custom-data key starts with "RavenWatch_copy_".
            bool any = TopLevel(p) >= 1;
            if (!any) foreach (string k in p.m_customData.Keys)
                if (k.StartsWith("RavenWatch_copy_")) { any = true; break; }
            if (!any) return;
            var told = Read(p, DoneKey);
            var queue = Read(p, QueueKey);
            foreach (Topic t in Topics)
            {
                bool when = false;
                // An exception thrown by a When check is swallowed here and treated as false.
                try { when = t.When != null && t.When(p); } catch (Exception) { }
                // Known topics and topics whose condition already holds are marked told. Every
                // topic is removed from the queue either way, so anything still untold must be
                // queued again by Tick or Queue.
                if ((t.Known || when) && !told.Contains(t.Id)) told.Add(t.Id);
                queue.Remove(t.Id);
            }
            Write(p, DoneKey, told);
            Write(p, QueueKey, queue);
        }

        internal static bool Tick(Plugin plugin, Player p)
        {
            // Returns true only when this call started a visit.
            if (!Enabled || plugin == null || p == null || p.IsDead() || Mute.SelfMuted) return false;
            CatchUp(p);
            // Polling is limited to once every 5 s. Topics that are told or already queued are
            // skipped, and a true condition queues the topic with a 20 s delay.
            if (Time.time >= _nextLook)
            {
                _nextLook = Time.time + 5;
                List<int> told = Read(p, DoneKey), queue = Read(p, QueueKey);
                foreach (Topic t in Topics)
                {
                    if (t.When == null || told.Contains(t.Id) || queue.Contains(t.Id)) continue;
                    bool now = false;
                    try { now = t.When(p); } catch (Exception e) { if (Plugin.Instance != null) Plugin.Instance.Log("Guide " + t.Id + ": " + e.Message); }
                    if (now) Queue(p, t.Id, 20);
                }
            }
            // Polling above still runs in these states; only the showing of a topic waits.
            if (plugin.RavenBusy || p.InInterior() || p.IsSleeping() || Senses.Fight) return false;
            List<int> q = Read(p, QueueKey);
            if (q.Count == 0 || WorldTime.Left(p.m_customData, AtKey) > 0) return false;
            List<int> told2 = Read(p, DoneKey);
            // Once Woke is queued or told, Bought is marked told so the sleeping-raven topic never
            // appears after the raven has woken.
            if (!told2.Contains(Bought) && (q.Contains(Woke) || told2.Contains(Woke)))
            { told2.Add(Bought); Write(p, DoneKey, told2); }

            // перша за списком тема з черги; розказані — мовчки геть
            Topic next = null;
            foreach (Topic t in Topics)
                if (q.Contains(t.Id) && !told2.Contains(t.Id)) { next = t; break; }
            // If every queued id is either told or unknown, those ids are cleared from the queue.
            if (next == null)
            {
                q.RemoveAll(id => Find(id) == null || told2.Contains(id));
                Write(p, QueueKey, q);
                return false;
            }
            // Before showing, the timer is set to RetrySeconds, with a floor of 60. If Talked
            // never follows, the topic stays queued and is shown again after that time, 720 s by
            // default.
            WorldTime.Set(p.m_customData, AtKey, Mathf.Max(60f, RetrySeconds));
            _current = next.Id;
            // The {wake} placeholder is filled with Trust.WakeText. The topic stays in the queue
            // until Talked.
            plugin.Visit(false, Lang.T(next.Title), Lang.T(next.Text).Replace("{wake}", Trust.WakeText()), Who);
            return true;
        }

        /// <summary>Усе, що Провідник уже розповів.</summary>
        internal static List<KeyValuePair<string, string>> Told(Player p)
        {
            // Results follow the order of the Topics list, not the order in which topics were
            // told.
            var list = new List<KeyValuePair<string, string>>();
            if (p == null) return list;
            List<int> done = Read(p, DoneKey);
            foreach (Topic t in Topics)
                if (done.Contains(t.Id))
                    list.Add(new KeyValuePair<string, string>(Grammar.Fix(Lang.T(t.Title)), Grammar.Fix(Lang.T(t.Text).Replace("{wake}", Trust.WakeText()))));
            return list;
        }

        /// <summary>
        /// Ends the shown topic: removes it from the queue, adds it to the told list, and starts a
        /// quiet gap of GapSeconds with a floor of 60. A GapSeconds of 30 therefore still waits 60
        /// s.
        /// </summary>
        internal static void Talked()
        {
            Player p = Player.m_localPlayer;
            // Does nothing when no topic is being shown.
            if (_current == 0 || p == null) return;
            List<int> q = Read(p, QueueKey);
            q.Remove(_current);
            Write(p, QueueKey, q);
            List<int> told = Read(p, DoneKey);
            if (!told.Contains(_current)) told.Add(_current);
            Write(p, DoneKey, told);
            _current = 0;
            WorldTime.Set(p.m_customData, AtKey, Mathf.Max(60f, GapSeconds));
        }

        /// <summary>Забуває розказане й ставить у чергу першу тему для кожного свого ворона.</summary>
        internal static string Reset(Player p)
        {
            if (p == null) return Lang.T("персонажа нема");
            p.m_customData.Remove(DoneKey);
            p.m_customData.Remove(QueueKey);
            p.m_customData.Remove(AtKey);
            // Setting the marker here keeps CatchUp from immediately marking everything told
            // again.
            p.m_customData[VerKey] = "2";
            _current = 0;
            foreach (ItemDrop.ItemData it in Owned(p))
            {
                // Queues Bought for each inactive raven and Woke for each active one, with no
                // delay. Queue drops duplicates and ignores anyone who is not the local player.
                // Tick later marks Bought told whenever Woke is present.
                if (!Trust.Active(it)) Queue(p, Bought, 0);
                else Queue(p, Woke, 0);
            }
            return Lang.F("Провідник розповість усе знову ({0} тем, коли до них дійде).", Topics.Count);
        }
    }
}
