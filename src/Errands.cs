/*
 * Keeps the catalogue of errand templates, the local player's one running errand, and the link
 * between game events and that errand's steps. Templates come from the built-in texts and, when
 * RavenLooks.FromFiles allows, from .txt files under Dir, merged by id and cached until Reload.
 * The running errand is stored as text in the player's custom data under Key; Of parses it once
 * and caches it until that text or the world changes, and only Save writes it. Giving an errand
 * may first ask the server for locations and finish in a callback. After that, event handlers and
 * Tick feed the current step, and Moved advances, completes or saves the run. Complete, Fail and
 * Drop each clear marks, music and pins and record the id in the history list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Static class, so its caches hold one parsed run at a time: calls with different players keep
    /// reparsing each other's text.
    /// </summary>
    internal static class Errands
    {
        /// <summary>
        /// Custom-data key holding the running errand's text; Of reads it and Save alone writes or
        /// removes it.
        /// </summary>
        internal const string Key = "RavenWatch_errand";
        /// <summary>
        /// Custom-data key holding the comma-joined ids of recently ended errands, written by
        /// Remember and read by History.
        /// </summary>
        internal const string LogKey = "RavenWatch_errlog";
        /// <summary>
        /// When set, GiveNow adds the nodeath modifier to every errand it gives, unless the rolled
        /// modifiers already hold it.
        /// </summary>
        internal static bool ForceNoDeath = false;
        internal static string ForceMod;      // a modifier every new errand carries (test window), or null
        internal static float AheadChance = 0.15f;   // how often an errand of the next stage is let in
        internal static readonly char[] Bad = { ';', '=', ',', '/', '|', ' ', '\n' };
        internal static int HistoryKeep = 6;  // how many recently ended errands are not offered again

        /// <summary>
        /// The templates folder is RavenWatch/errands under the BepInEx config path; All reads only
        /// its *.txt files.
        /// </summary>
        internal static string Dir => Path.Combine(Path.Combine(Paths.ConfigPath, "RavenWatch"), "errands");

        // The built-in errands. A file in Dir with the same id replaces one of them.
        static readonly string[] Builtin = new[] {
            "[errand starter_hunt]\nname: Ловці в лісі\ntext: Одін хоче знати, чи не розучився ти полювати.\nwho: munin\nprice: 1 2\nupto: 2\nstep kill Boar,Deer,Neck,Greyling,Greydwarf 40\n",
            "[errand starter_trophy]\nname: Знак для Одіна\ntext: Вполюй трьох оленів і принеси ворону трофей оленя: Одін хоче бачити, що ти ходиш його лісами.\nwho: hugin\nprice: 1\nupto: 2\nstep kill Deer 3\nstep bring TrophyDeer 1\n",
            "[errand starter_walk]\nname: Подивись, що там\ntext: Хугін бачив щось у тому боці. Сходи й глянь сам.\nwho: hugin\nprice: 1 3\nslot place = around 200 600\nstep go place 40\n",
            "[errand starter_fish]\nname: Риба для ворона\ntext: Мунін хоче риби. Свіжої. Твоєї.\nwho: munin\nprice: 1\nstep do Fish 2\n",
            "[errand starter_fish_big]\nname: Улов для Одіна\ntext: Мунін каже, що двох риб мало навіть для ворона. Одін хоче бачити справжній улов.\nwho: munin\nprice: 2\nstep do Fish 10\n",
            "[errand starter_champion]\nname: Ватажок\ntext: Мунін бачив звіра, що виріс понад міру. Одін хоче, щоб його не стало.\nwho: munin\nprice: 2 3\nslot boss = champion around 300 1200\nstep kill_champion boss\n",
            "[errand starter_crypt]\nname: Старий склеп\ntext: Хугін хоче знати, чи спокійно спить той, хто лежить у склепі. Не спить — то впокой його. Зачисть це місце.\nwho: hugin\nprice: 1 3\nneeds: defeated_eikthyr\nslot place = location Crypt,SunkenCrypt,TrollCave 300 3000 fresh\nstep clear place 40\n",
            "[errand starter_runestone]\nname: Рунний камінь\ntext: На камені є слова, яких Хугін ще не читав. Дійди й прочитай їх.\nwho: hugin\nprice: 1 2\nfar: 2500 3\nslot place = location Runestone 200 2500\nstep read place 30\n",
            "[errand h_berries]\nname: Дари лісу\ntext: Хугін хоче, щоб ти зібрав те, що ліс дає задарма: ягоди, гриби, квіти. Багато.\nwho: hugin\nprice: 1 2\nupto: 3\nstep do Pick 100 forage\n",
            "[errand h_resin]\nname: Світло в домі\ntext: Одін любить, коли в домі світло. Заправ смолоскипи живицею — хоч свої, хоч чужі.\nwho: hugin\nprice: 1 2\nneeds: defeated_bonemass\nstep do Fuel 20-40 Resin\n",
            "[errand h_cook]\nname: Стіл для воїна\ntext: Хугін каже, що голодний воїн — поганий воїн. Приготуй щось путнє, і не одну страву.\nwho: hugin\nprice: 1 2\nneeds: defeated_eikthyr\nstep do Cook 20\n",
            "[errand h_trollcave]\nname: Печера троля\ntext: Хугін бачив печеру, з якої тягне холодом і тролем. Дійди до неї й здолай того, хто там живе.\nwho: hugin\nprice: 2 3\nneeds: defeated_eikthyr\nwithin: 2000\nslot place = location TrollCave 300 3000 fresh\nstep go place 25\nstep kill Troll 1 near place 150\n",
            "[errand h_smelt]\nname: Вогонь кузні\ntext: Одін хоче чути, як співає твоя плавильня. Переплав руду — багато руди.\nwho: hugin\nprice: 1 3\nneeds: defeated_gdking\nstep do Smelt 30\n",
            "[errand h_ooze]\nname: Слиз болотяний\ntext: Хугін збирає дивні речі. Цього разу йому треба болотяного слизу — і такого, що здобуто твоїми руками, а не вимінено.\nwho: hugin\nprice: 2\nneeds: defeated_gdking\nupto: 4\nstep loot Ooze 20\nstep bring Ooze 20\n",
            "[errand h_crystal]\nname: Холодне світло\ntext: Хугін хоче кришталю з гір: каже, в ньому видно те, чого не видно оком. Тільки той, що вибито з гори твоїми руками.\nwho: hugin\nprice: 2 3\nneeds: defeated_bonemass\nupto: 5\nstep loot Crystal 10\nstep bring Crystal 10\n",
            "[errand h_needles]\nname: Жала рівнин\ntext: Хугін хоче голок із тих комарів-вбивць. Обережно: вони кусають боляче.\nwho: hugin\nprice: 2 3\nneeds: defeated_dragon\nupto: 6\nstep kill Deathsquito 10\nstep bring Needle 10\n",
            "[errand h_pelts]\nname: Шкури для гнізда\ntext: Хугін хоче вистелити гніздо вовчими шкурами. Тільки не купленими — знятими з вовків твоїми руками.\nwho: hugin\nprice: 2\nneeds: defeated_bonemass\nupto: 6\nstep loot WolfPelt 5\nstep bring WolfPelt 5\n",
            "[errand h_trophywall]\nname: Трофеї на стіну\ntext: Одін любить, коли пам'ятають, кого здолано. Повісь трофеї на підставки.\nwho: hugin\nprice: 1\nstep do TrophyHang 3\n",
            "[errand h_mead]\nname: Мед для гостя\ntext: До тебе може зайти гість, якого ти не впізнаєш. Хай у бродильні буде мед.\nwho: hugin\nprice: 1 2\nneeds: defeated_gdking\nstep do Ferment 4\n",
            "[errand h_fire]\nname: Вогонь і ворони\ntext: Хугін каже, що найкращі думки приходять уночі біля вогню. Сядь, і хай обидва ворони будуть з тобою.\nwho: hugin\nprice: 1\nupto: 2\nstep rest 120\n",
            "[errand h_fire_late]\nname: Вогонь і ворони\ntext: Хугін каже, що найкращі думки приходять уночі біля вогню. Сядь, і хай обидва ворони будуть з тобою.\nwho: hugin\nprice: 1\nneeds: defeated_bonemass\nweight: 0.15\nstep rest 120\n",
            "[errand h_tree]\nname: Вороняче дерево\ntext: Хугін чув, як десь далеко збираються ворони. Там старе дерево, і руни біля нього шепочуться. Знайди його.\nwho: hugin\nprice: 2 3\nslot place = location RavenTree 300 6000\nstep go place 15\n",
            "[errand m_forest]\nname: Тіні Чорнолісся\ntext: Мунін хоче, щоб Чорнолісся стало тихішим. На добрих кілька десятків голів.\nwho: munin\nprice: 2 3\nneeds: defeated_eikthyr\nupto: 3\nstep kill Greydwarf,Greydwarf_Elite,Greydwarf_Shaman,Skeleton,Troll 20-40\n",
            "[errand m_troll]\nname: Голова троля\ntext: Мунін хоче бачити голову троля. Без троля — ніяк.\nwho: munin\nprice: 3\nneeds: defeated_eikthyr\nupto: 4\nstep kill Troll 1\nstep bring TrophyFrostTroll 1\n",
            "[errand m_swamp]\nname: Болото не спить\ntext: Мерці на болоті розлізлися. Мунін хоче, щоб їх поменшало.\nwho: munin\nprice: 2 3\nneeds: defeated_gdking\nupto: 4\nstep kill Draugr,Draugr_Elite,Blob,BlobElite,Leech,Wraith 20-40\n",
            "[errand m_mountain]\nname: Вовки на вершинах\ntext: У горах стало гамірно. Мунін хоче тиші — кривавої.\nwho: munin\nprice: 2 3\nneeds: defeated_bonemass\nupto: 5\nstep kill Wolf,Fenring,Hatchling,Ulv,StoneGolem 20-40\n",
            "[errand m_plains]\nname: Гоблінський рахунок\ntext: Мунін має з гоблінами давні рахунки. Допоможи їх закрити.\nwho: munin\nprice: 2 3\nneeds: defeated_dragon\nupto: 6\nstep kill Goblin,GoblinBrute,GoblinShaman,Deathsquito,Lox 20-40\n",
            "[errand m_blackmetal]\nname: Чорне залізо\ntext: Мунін хоче чорного металу з фулінгів. Знятого з них самих, а не з чужої скрині.\nwho: munin\nprice: 2 3\nneeds: defeated_dragon\nstep loot BlackMetalScrap 20\nstep bring BlackMetalScrap 20\n",
            "[errand m_ravenkill]\nname: Кігті й дзьоб\ntext: Мунін хоче, щоб вороги падали від воронячого удару, а не від твого. Добий їх дзьобом чи кігтями.\nwho: munin\nprice: 1 2\nstep kill * 10 raven\n",
            "[errand m_nests]\nname: Гнізда грейдворфів\ntext: Грейдворфи плодяться з гнізд у Чорноліссі. Мунін хоче, щоб їх поменшало — гнізд, а не грейдворфів.\nwho: munin\nprice: 1 2\nneeds: defeated_eikthyr\nupto: 3\nstep destroy Spawner_GreydwarfNest 3\n",
            "[errand m_mist]\nname: Те, що в тумані\ntext: У тумані щось ворушиться. Мунін хоче знати, чи воно помирає.\nwho: munin\nprice: 2 3\nneeds: defeated_goblinking\nstep kill Seeker,SeekerBrute,Tick,Gjall 10-20\n",
            "[errand m_ash]\nname: Попіл і кістки\ntext: Мунін хоче почути, як тріщать обвуглені кістки. Багато кісток.\nwho: munin\nprice: 2 3\nneeds: defeated_queen\nstep kill Charred_Melee,Charred_Archer,Charred_Mage,Morgen,Asksvin,FallenValkyrie 20-30\n",
            "[errand m_parry]\nname: Тримай удар\ntext: Мунін хоче бачити, як ти відбиваєш удари вчасно. Не щитом махаєш — а відбиваєш.\nwho: munin\nprice: 1 2\nstep do Parry 10-20\n",
            "[errand m_champion_far]\nname: Далекий ватажок\ntext: Мунін бачив ватажка далеко звідси. Дорога довга, бій — ще довший.\nwho: munin\nprice: 3\nslot boss = champion around 800 2000\nstep kill_champion boss\n",
            "[errand trial_hugin]\nname: Випробування Хугіна\ntext: Одін хоче знати, чи вмієш ти бачити. Збери, що дає ліс, вполюй оленів і поклади в чашу гнізда трофей оленя.\nwho: hugin\nkind: trial\nstep do Pick 20\nstep kill Deer 3\nstep bring TrophyDeer 1\n",
            "[errand trial_munin]\nname: Випробування Муніна\ntext: Одін хоче знати, чи не тремтить твоя рука. Убий грейдворфів у Чорноліссі й поклади в чашу гнізда трофей грейдворфа.\nwho: munin\nkind: trial\nstep kill Greydwarf,Greydwarf_Elite,Greydwarf_Shaman 10\nstep bring TrophyGreydwarf 1\n",
            "[errand golden_saga]\nname: Сага про камінь і звіра\ntext: Одін кличе сам. Прочитай рунний камінь, а тоді здолай звіра, про якого він мовчить.\nwho: any\nkind: golden\nslot place = location Runestone 400 3000\nslot boss = champion around 500 1800\nstep read place 30\nstep kill_champion boss\nmaymods: nodeath 30\n",
            "[errand golden_path]\nname: Три камені\ntext: Одін кличе сам. Три камені стоять неподалік один від одного, і кожен каже частину. Прочитай усі три — і побачиш, хто їх стереже.\nwho: any\nkind: golden\nmaymods: nodeath 30\nslot a = location Runestone 300 1000\nslot b = location Runestone 0 1500 near a nearest\nslot c = location Runestone 0 1500 near b nearest\nslot boss = champion near c 25 50\nstep read a 30\nstep read b 30\nstep read c 30\nstep kill_champion boss\n",
            "[errand golden_barrow]\nname: Курган мертвого конунга\ntext: Одін кличе сам. У затопленому кургані спить конунг, якого не впокоїли. Зачисть курган — і коли вийдеш, він вийде за тобою. Принеси Одіну його голову.\nwho: any\nkind: golden\nneeds: defeated_gdking\nmaymods: nodeath 30\nslot place = location SunkenCrypt 300 3000 fresh\nslot king = champion near place 10 16 lord who:Draugr_Elite title:Мертвий_конунг\nstep clear place 40\nstep kill_champion king guard place\nstep bring TrophyDraugrElite 1\n",
            "[errand golden_riddle]\nname: Загадка Одіна\ntext: Одін кличе сам. Він не скаже, чого хоче, — лише загадає. Відгадай і поклади відгадку в чашу гнізда.\nwho: any\nkind: golden\nweight: 1.5\nslot r = riddle\nstep riddle r\n",
            "[errand golden_wolfnight]\nname: Ніч вовка\ntext: Одін кличе сам. Уночі вбий десятьох вовків, а тоді сядь біля вогню з воронами й дочекайся ранку. Хто спить — той не бачить, як приходить світанок.\nwho: any\nkind: golden\nneeds: defeated_bonemass\nmaymods: nodeath 30\nstep kill Wolf 10 night\nstep rest dawn\n",
            "[errand golden_twins]\nname: Двоє ватажків\ntext: Одін кличе сам. Двоє звірів виросли понад міру і ходять разом. Здолай обох.\nwho: any\nkind: golden\nslot a = champion around 400 1500\nslot b = champion near a 20 40\nstep kill_champion a,b\nmaymods: nodeath 30\n",
            // 003's siege errand (its words stand in 003 ContentWords): the nest the ravens flew to Odin from, held by night.
            "[errand golden_siege]\nname: Облога гнізда\ntext: Одін кличе сам. Звірі зачули, що в твоєму гнізді сидять Одінові ворони. Уночі вони прийдуть по нього — три хвилі, і з останньою їхній ватажок. Стань біля гнізда й не дай його розламати.\nwho: any\nkind: golden\nslot nest = nest\nstep siege nest\n",
            // 003's errands with a follow and a vigil (hold) step (their words stand in 003 ContentWords): a raven leads the way, or the player keeps the ring by night.
            "[errand h_guide]\nname: Хугін знає дорогу\ntext: Хугін знайшов рунний камінь, якого ти ще не бачи{в|ла}, і поведе тебе до нього сам. Іди за ним і прочитай, що там написано.\ntext2: Хугін каже, що ти ходиш як заблуканий віл, тож цього разу дорогу покаже він. Іди за ним до рунного каменя.\nwho: hugin\nprice: 2\nslot place = location Runestone 300 2500\nslot way = route place\nstep follow way\nstep read place 30\n",
            "[errand m_guide]\nname: Мунін веде на звіра\ntext: Мунін вистежив звіра, що виріс понад міру. Він поведе тебе до нього — не відставай.\ntext2: Мунін каже, що знайшов тобі здобич до пари. Іди за ним і не відставай — він не чекатиме вічно.\nwho: munin\nprice: 2 3\nslot boss = champion around 300 900\nslot way = route boss\nstep follow way\nstep kill_champion boss\n",
            "[errand m_vigil]\nname: Нічна варта\ntext: Мунін хоче побачити, як ти тримаєш коло вночі. Стань біля рунного кілка й вартуй, а він подивиться, хто прийде.\ntext2: Мунін каже, що з тобою й ніч не така довга. Стань у рунне коло й вартуй — він уже кличе гостей.\nwho: munin\nprice: 1 2\nslot place = around 100 300\nstep hold place 180\n",
            "[errand h_vigil]\nname: Варта біля каменя\ntext: Хугін каже, що вночі біля рунного каменя ходять ті, кому не слід. Постій там на варті.\ntext2: Хугін каже, що камінь уночі шепоче, а на шепіт сходяться звірі. Постій на варті біля нього й відбийся.\nwho: hugin\nprice: 1 2\nslot place = location Runestone 200 2500\nstep hold place 180\n",
        };

        /// <summary>
        /// Merged template list, built lazily by All and dropped by Reload.
        /// </summary>
        static List<ErrandDef> _all;
        /// <summary>
        /// Cache for Of: the last stored text and world id it parsed, and the run it got. Returning
        /// that same object lets Lose and Keep tell by reference whether a run is still the current
        /// one.
        /// </summary>
        static string _raw; static ErrandRun _run; static long _world;
        /// <summary>
        /// Bumped on every Save, the null one included, so a reader can compare it with an earlier
        /// value to see that the run changed.
        /// </summary>
        internal static int Version;

        internal static List<ErrandDef> All()
        {
            // Built-ins go in first and files after, each into a dictionary by id. A file's errand
            // therefore replaces the built-in with the same id, and of two files with one id the
            // one read later wins; Directory.GetFiles promises no order.
            if (_all != null) return _all;
            Dictionary<string, ErrandDef> d = new Dictionary<string, ErrandDef>();
            foreach (string text in Builtin)
                foreach (ErrandDef e in ErrandDef.ParseAll(text, "built-in")) d[e.Id] = e;
            if (RavenLooks.FromFiles && Directory.Exists(Dir))
            {
                foreach (string f in Directory.GetFiles(Dir, "*.txt"))
                {
                    try
                    {
                        // A file that throws is logged and the remaining files still load.
                        foreach (ErrandDef e in ErrandDef.ParseAll(File.ReadAllText(f, Encoding.UTF8), Path.GetFileName(f))) d[e.Id] = e;
                    }
                    catch (Exception x) { Log("errands " + f + ": " + x.Message); }
                }
            }
            _all = new List<ErrandDef>(d.Values);
            // A step of unknown kind is only logged; its template stays in the list.
            foreach (ErrandDef e in _all)
                foreach (string[] s in e.Steps)
                    if (!ErrandSteps.Known(s[0])) Log("errand " + e.Id + ": unknown step «" + s[0] + "»");
            return _all;
        }

        /// <summary>
        /// The next All rebuilds from built-ins and files. A cached run keeps its old template
        /// until Of reparses it, which is why the reload command also clears _raw.
        /// </summary>
        internal static void Reload() { _all = null; }

        internal static ErrandDef Find(string id)
        {
            // Linear search over All, so the first call after Reload rebuilds the list; null when
            // no template has this id.
            foreach (ErrandDef d in All()) if (d.Id == id) return d;
            return null;
        }

        // ---------- the run ----------

        internal static ErrandRun Of(Player p)
        {
            // A null player and a missing key both read as the empty text.
            string raw; if (p == null || !p.m_customData.TryGetValue(Key, out raw)) raw = "";
            // The world id is 0 without a network instance, and then the world check below is
            // skipped.
            long w = ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0;
            // Same text in the same world: return the cached object rather than a fresh parse.
            if (raw == _raw && w == _world) return _run;
            _raw = raw; _world = w; _run = ErrandRun.Parse(raw);
            // The "w" mark holds the world id GiveNow stamped as invariant-culture digits; an
            // empty mark means the run names no world and is used anywhere.
            string mark = _run != null ? _run.Mark("w") : "";
            if (_run != null && mark.Length > 0 && w != 0 && mark != w.ToString(CultureInfo.InvariantCulture))
            {
                // The errand was put down in another world. Leave it alone; it comes back there.
                _run.Def = null; _run.Elsewhere = true;
            }
            return _run;
        }

        static void Save(Player p, ErrandRun r)
        {
            // A null player stores nothing and leaves the cache as it was.
            if (p == null) return;
            // Writing null removes the key, which is how Complete, Fail and Drop end a run.
            if (r == null) p.m_customData.Remove(Key); else p.m_customData[Key] = r.Code();
            // The cache is set to exactly what was stored, so the next Of matches it and returns r
            // itself.
            _raw = r != null ? p.m_customData[Key] : ""; _run = r; Version++;
        }

        /// <summary>
        /// This public form always leaves out recently ended errands; Pick calls the private form
        /// without that filter only when the filtered list comes out empty.
        /// </summary>
        internal static List<ErrandDef> Fitting(Player p, bool munin, bool golden) { return Fitting(p, munin, golden, true); }
        static List<ErrandDef> Fitting(Player p, bool munin, bool golden, bool notRecent)
        {
            // History holds up to HistoryKeep ids, so with the default 6 the last six ended
            // errands are skipped.
            List<string> recent = notRecent ? History(p) : new List<string>();
            List<ErrandDef> list = new List<ErrandDef>();
            foreach (ErrandDef d in All())
            {
                if (d.Golden != golden) continue;   // golden errands only when golden ones are asked for
                if (d.Trial) continue;              // a trial is never rolled
                // A who other than hugin or munin, such as the golden errands' any, passes both of
                // these checks.
                if (d.Who == "hugin" && munin) continue;
                if (d.Who == "munin" && !munin) continue;
                if (recent.Contains(d.Id)) continue;
                // A template whose needs are not all met can still come in when Ahead says only
                // the next boss is missing, and then only at AheadChance. The dice are thrown per
                // template on every call, so two calls can give different lists.
                if (!Stage.HasAll(p, d.Needs) && !(Ahead(p, d) && UnityEngine.Random.value < AheadChance)) continue;
                // Upto caps the stage: with upto 2, a player at stage 3 no longer gets the errand.
                if (Stage.Of(p) > d.Upto) continue;
                list.Add(d);
            }
            return list;
        }

        /// <summary>
        /// This overload keeps server-located errands in.
        /// </summary>
        internal static ErrandDef Pick(Player p, bool munin, bool golden) { return Pick(p, munin, golden, false); }

        // noServer: leave out errands whose slots need a location found by the server
        internal static ErrandDef Pick(Player p, bool munin, bool golden, bool noServer)
        {
            // With noServer, templates that have any location slot are removed, both here and
            // after the fallback.
            List<ErrandDef> from = Fitting(p, munin, golden);
            if (noServer) from.RemoveAll(delegate(ErrandDef d) { return NeedsServer(d); });
            // Everything that fits was done recently: fall back to the list without the history
            // filter rather than give nothing.
            if (from.Count == 0)
            {
                from = Fitting(p, munin, golden, false);
                if (noServer) from.RemoveAll(delegate(ErrandDef d) { return NeedsServer(d); });
            }
            // Weighted pick: each weight is raised to at least 0.01 and multiplied by Favour.Mul
            // for this player and template.
            float total = 0;
            foreach (ErrandDef d in from) total += Mathf.Max(0.01f, d.Weight) * Favour.Mul(p, d);
            // Example with a multiplier of 1 and weights 1, 1.5 and 0.15: the total is 2.65, and a
            // roll of 0.5 gives 1.325. Minus 1 leaves 0.325, minus 1.5 goes below zero, so the
            // second errand is taken.
            float at = UnityEngine.Random.value * total;
            foreach (ErrandDef d in from)
            {
                at -= Mathf.Max(0.01f, d.Weight) * Favour.Mul(p, d);
                if (at <= 0) return d;
            }
            // Falls to the last entry when rounding leaves a remainder above zero; an empty list
            // gives null.
            return from.Count > 0 ? from[from.Count - 1] : null;
        }

        // An errand of the next stage: all it needs is had but the very next boss.
        internal static bool Ahead(Player p, ErrandDef d)
        {
            // Stage.Of is used as an index into Stage.BossKeys: the key at that index is the one
            // boss that may still be missing.
            int stage = Stage.Of(p);
            // Past the last boss key, no template counts as ahead.
            if (stage >= Stage.BossKeys.Length) return false;
            // Every other need must already be had. For example, at stage 1 a template needing
            // BossKeys[0] and BossKeys[1] is ahead only when BossKeys[0] is had.
            foreach (string key in d.Needs) if (!Stage.Has(p, key) && key != Stage.BossKeys[stage]) return false;
            // At least one need must still be missing, so a template that is already fully open is
            // not ahead.
            return !Stage.HasAll(p, d.Needs);
        }

        // The raven's item comes along in the newer calls; the pick and the giving go by its side.
        internal static ErrandDef Pick(Player p, bool munin, bool golden, ItemDrop.ItemData raven) { return Pick(p, munin, golden, false); }
        internal static string Give(Player p, ErrandDef d, bool munin, Action<string> failed, ItemDrop.ItemData raven) { return Give(p, d, munin, failed); }

        // Things for the player: into the bag, or at the feet when the bag is full.
        internal static void Give(Player p, GameObject prefab, int n)
        {
            // Nothing happens for a null player or prefab or a count of zero or less. AddItem is
            // tried first, and a drop is spawned only when it returns false.
            if (p == null || prefab == null || n <= 0 || p.GetInventory().AddItem(prefab, n)) return;
            // The whole count lands as one drop, one unit in front of the player and one unit up.
            ItemDrop drop = UnityEngine.Object.Instantiate(prefab, p.transform.position + p.transform.forward + Vector3.up, Quaternion.identity).GetComponent<ItemDrop>();
            if (drop != null) drop.m_itemData.m_stack = n;
        }

        // The slot this one is asked near: the word after "near", if it stands past the slot's own arguments.
        static string NearOf(string[] s)
        {
            // A slot is read as name, kind, names, min, max and then extra words, as Give reads
            // it. For b, location, Runestone, 0, 1500, near, a, nearest, "near" is at index 5, so
            // the result is "a".
            int i = Array.IndexOf(s, "near");
            // A "near" at index 4 or below, or one with no word after it, gives "".
            return i > 4 && i + 1 < s.Length ? s[i + 1] : "";
        }

        internal static bool NeedsServer(ErrandDef d)
        {
            // Only slots of kind location need the server; every other slot is filled in GiveNow
            // through ErrandSteps.Fill.
            foreach (string[] slot in d.Slots) if (slot.Length > 1 && slot[1] == "location") return true;
            return false;
        }

        internal static string Give(Player p, ErrandDef d, bool munin)
        {
            // Without a callback, a reason that comes back only after the server answers is not
            // reported anywhere.
            return Give(p, d, munin, null);
        }

        // failed gets the reason when it only comes later, once the server has answered
        internal static string Give(Player p, ErrandDef d, bool munin, Action<string> failed)
        {
            // Returns a reason as text; null means the errand was given or the request went out.
            if (p == null || d == null) return Lang.T("Нема такого доручення.");
            // Only one errand at a time. Of also returns runs from another world or with an
            // unknown template, and those block a new one too.
            if (Of(p) != null) return Lang.T("Спершу закінч або відклади те доручення, що вже маєш.");
            // Without location slots the errand is given at once, with no server round trip.
            if (!NeedsServer(d)) return GiveNow(p, d, munin, null);

            string lands;
            // "|" is sent when the player has no stored value under this key.
            if (!p.m_customData.TryGetValue("RavenWatch_lands", out lands)) lands = "|";
            // One request per location slot. Min and max fall back to 200 and 2000 when missing or
            // unparsable, and fresh and nearest count only after the fifth word.
            var asks = new List<ErrandNet.Ask>();
            foreach (string[] slot in d.Slots)
                if (slot.Length > 1 && slot[1] == "location")
                    asks.Add(new ErrandNet.Ask
                    {
                        Slot = slot[0], Names = slot.Length > 2 ? slot[2] : "", Lands = lands,
                        X = p.transform.position.x, Z = p.transform.position.z,
                        Min = slot.Length > 3 ? F(slot[3], 200) : 200, Max = slot.Length > 4 ? F(slot[4], 2000) : 2000,
                        Within = d.Within,
                        Fresh = Array.IndexOf(slot, "fresh") > 4,
                        Nearest = Array.IndexOf(slot, "nearest") > 4,
                        Near = NearOf(slot)
                    });

            // The callback may run much later; Give itself returns at once.
            ErrandNet.Find(asks, delegate(Dictionary<string, string> found)
            {
                Player still = Player.m_localPlayer;
                if (still == null || still != p) return;   // walked away while the server answered
                // A null answer means no reply at all.
                bool ok = found != null;
                if (ok)
                {
                    string tk;
                    // Every asked slot must come back with a non-empty value, or the whole answer
                    // counts as failed.
                    foreach (ErrandNet.Ask a in asks) if (!found.TryGetValue(a.Slot, out tk) || tk.Length == 0) ok = false;
                }
                string why = null;
                if (ok)
                {
                    // The player's position at asking time is what the places were found around;
                    // still is the same player.
                    why = GiveNow(still, d, munin, found);
                }
                else
                {
                    // The place did not answer, or said there is no such place. The bird comes back with something else.
                    Log("errand " + d.Id + ": no such place found" + (found == null ? " (no answer)" : ""));
                    // The substitute is picked with noServer, so it can be given at once without
                    // another round trip, and it keeps the golden flag of the first choice.
                    ErrandDef alt = Pick(still, munin, d.Golden, true);
                    why = alt != null ? GiveNow(still, alt, munin, null) : Lang.T("Одін не знайшов, куди тебе послати.");
                }
                // A success reports nothing; only a reason reaches the caller.
                if (why != null && failed != null) failed(why);
            });
            // Null here means only that the request went out, so a caller cannot tell a pending
            // errand from one already given.
            return null;   // the reason comes from the other side, whenever it comes
        }

        internal static string GiveNow(Player p, ErrandDef d, bool munin, Dictionary<string, string> found)
        {
            // Checked again because a server answer can arrive after another errand was given.
            if (Of(p) != null) return Lang.T("Спершу закінч або відклади те доручення, що вже маєш.");
            ErrandRun r = new ErrandRun { Def = d, Id = d.Id, Munin = munin, Given = WorldTime.Now };
            // Stamps the world id that Of later compares against.
            if (ZNet.instance != null) r.SetMark("w", ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture));
            // Random.Range with ints excludes its top value, hence +1: "price 1 3" rolls 1, 2 or
            // 3. This roll is kept only when no step has a range.
            r.Price = UnityEngine.Random.Range(d.PriceMin, d.PriceMax + 1);
            r.Need = new int[d.Steps.Count];
            float roll = 0; int rolled = 0;
            for (int i = 0; i < d.Steps.Count; i++)
            {
                // RangeArg gives the index of the step's count argument, or a negative number when
                // there is none.
                int a = ErrandSteps.RangeArg(d.Steps[i]);
                int lo, hi;
                if (a < 0 || !ErrandSteps.Range(d.Steps[i][a], out lo, out hi)) continue;
                // Need keeps 0 for steps without a range.
                r.Need[i] = ErrandSteps.Roll(lo, hi);
                // Example with price 2 3 and a 20-40 kill step that rolls 35: (35-20)/20 = 0.75,
                // so the price is 2 + floor(1 × 0.75 + 0.5) = 3. A roll of 25 gives 0.25 and a
                // price of 2. A range whose low equals its high counts as 0.5.
                roll += hi > lo ? (float)(r.Need[i] - lo) / (hi - lo) : .5f;
                rolled++;
            }
            // Asking for more of the same is asking for more. The price follows it.
            if (rolled > 0) r.Price = d.PriceMin + Mathf.FloorToInt((d.PriceMax - d.PriceMin) * roll / rolled + .5f);

            foreach (string[] slot in d.Slots)
            {
                string by = null;
                string v = null;
                // Server results are used as they are, and every other slot is filled here. r.Slot
                // is passed in so that a slot asked near an earlier one, such as golden_path's b
                // near a, can find it; slots must therefore be written after the slots they refer
                // to.
                if (found == null || !found.TryGetValue(slot[0], out v)) v = ErrandSteps.Fill(p, slot, r.Slot, d.Within, out by);
                // A slot that cannot be filled stops the giving before anything is saved, and its
                // reason, or the default one, is returned.
                if (v == null) { Log("errand " + d.Id + ": slot " + slot[0] + " not filled (" + by + ")"); return by ?? Lang.T("Одін не знайшов, куди тебе послати."); }
                r.Slot[slot[0]] = v;
            }
            // Rolled modifiers first, then the test switches; ErrandMods.Tidy runs only after a
            // forced modifier is added.
            r.Mods.AddRange(ErrandMods.Roll(d));
            if (ForceNoDeath && !r.Mods.Contains("nodeath")) r.Mods.Add("nodeath");
            if (ForceMod != null && !r.Mods.Contains(ForceMod)) { r.Mods.Add(ForceMod); ErrandMods.Tidy(r.Mods); }
            // An errand sent far from the world's centre pays at least its far price.
            if (d.FarAt > 0 && d.FarPrice > 0)
                foreach (string s in r.Slot.Values)
                {
                    Vector3 at;
                    if (!ErrandSteps.Point(s, out at)) continue;
                    Vector2 o = new Vector2(at.x, at.z);
                    // Distance from the world origin on the flat plane. With "far: 2500 3", a
                    // runestone at (1800, 1900) lies about 2617 away, so the price becomes at
                    // least 3. Only the first slot past the limit is needed.
                    if (o.magnitude < d.FarAt) continue;
                    r.Price = Mathf.Max(r.Price, d.FarPrice);
                    break;
                }
            // Save stores the finished run. Start follows Save, so a first step whose Start
            // throws, which is caught and logged, still leaves the errand given.
            r.Build();
            Save(p, r);
            // Favour.Spent is charged for every errand except trials.
            if (!d.Trial) Favour.Spent(p, d);
            Start(p, r);
            Log("given " + d.Id + " by " + (munin ? "Munin" : "Hugin") + " to " + p.GetPlayerName() + " (" + p.GetPlayerID() + "), price " + r.Price + ", stage " + Stage.Of(p) + (r.Mods.Count > 0 ? ", mods " + string.Join("+", r.Mods.ToArray()) : ""));
            if (d.Trial) RavenMsg.Center(p, Lang.F("Одін дав випробування «{0}» і книгу воронів. Що треба — у книзі (B), «Шлях Одіна».", Lang.T(d.Name)));
            else { RavenMsg.Center(p, Lang.F("{0} приніс доручення від Одіна: «{1}»", Plugin.RavenName(munin), Lang.T(d.Name))); ErrandTalk.Given(munin); }
            // Null means given.
            return null;
        }

        static void Start(Player p, ErrandRun r)
        {
            // A run past its last step has no current step, and nothing is started.
            ErrandStep s = r.Current;
            if (s == null) return;
            try { s.Start(r, r.Step, p); }
            catch (Exception x) { Log("step start " + r.Id + ": " + x); }
        }

        // ---------- events ----------

        internal static void OnEvent(Ev type, string arg, int value)
        {
            Player p = Player.m_localPlayer;
            ErrandRun r = Of(p);
            // Runs from another world or without a template (Def null) ignore every event.
            if (r == null || r.Def == null || r.Current == null) return;
            string why;
            // Modifiers are checked before the step sees the event, so an event that breaks a
            // modifier ends the errand even if it would also have counted.
            ErrandMods.Breaks(p, r, type, out why);
            if (why != null) { Fail(p, r, why); return; }
            // Step exceptions are logged with the event type and swallowed, and the run is not
            // saved then.
            try { if (r.Current.OnEvent(r, r.Step, type, arg, value)) Moved(p, r); } catch (Exception x) { Log("event " + type + ": " + x.Message); }
        }

        internal static void OnChampion(string stamp)
        {
            Player p = Player.m_localPlayer;
            ErrandRun r = Of(p);
            if (r == null || r.Def == null) return;
            // Only a champion step that is current can count the kill.
            ChampionStep s = r.Current as ChampionStep;
            if (s != null && s.Killed(r, r.Step, stamp)) Moved(p, r);
        }

        internal static bool Wants(Player p, string stamp)
        {
            ErrandRun r = Of(p);
            if (r == null || r.Def == null) return false;
            // Scans from the current step to the end, so a champion that a later step asks for is
            // already wanted now; finished steps are not asked.
            for (int i = r.Step; i < r.Steps.Length; i++)
                if ((r.Steps[i] as ChampionStep) is ChampionStep s && s.Wants(r, i, stamp)) return true;
            return false;
        }

        // Only the current step decides, not any later one.
        internal static bool DestroyWants(string prefab)
        {
            ErrandRun r = Of(Player.m_localPlayer);
            // The pattern match makes this false unless a destroy step is current.
            return r != null && r.Def != null && r.Current is DestroyStep s && s.Wants(prefab);
        }

        internal static void OnDestroyed(string prefab)
        {
            Player p = Player.m_localPlayer;
            ErrandRun r = Of(p);
            DestroyStep s = r != null && r.Def != null ? r.Current as DestroyStep : null;
            if (s != null && s.OnGone(r, r.Step, prefab)) Moved(p, r);
        }

        // A trophy from a kill made since the errand was given is owed to its `fresh` hangings.
        internal static void OnFreshTrophy(string prefab, double killedAt)
        {
            Player p = Player.m_localPlayer;
            ErrandRun r = Of(p);
            // Kills made before the errand was given, with killedAt below Given in WorldTime
            // units, are ignored.
            if (r == null || r.Def == null || string.IsNullOrEmpty(prefab) || killedAt < r.Given) return;
            // Adds one of this prefab to the fresh tally kept in a run mark, whatever the current
            // step is, and saves at once.
            r.SetMark(DoStep.FreshMark, DoStep.AddFresh(r.Mark(DoStep.FreshMark), prefab, 1));
            Save(p, r);
        }

        // The current step's own action at its place: its label ("" for none) and why it cannot
        // be done yet (null when it can).
        internal static string ActLabel(Player p, out string why)
        {
            why = null;
            ErrandRun r = Of(p);
            // With no run, template or step the label is "" and why stays null.
            return r != null && r.Def != null && r.Current != null ? r.Current.ActLabel(r, r.Step, p, out why) : "";
        }

        /// <summary>
        /// True only with a label and no reason.
        /// </summary>
        internal static bool CanAct(Player p) { string why; return ActLabel(p, out why).Length > 0 && why == null; }

        // Does the step's action; says why not when it can't be done yet. True when it was done.
        internal static bool Act(Player p)
        {
            string why, label = ActLabel(p, out why);
            if (label.Length == 0) return false;
            // Shown for one second, as "label — only reason".
            if (why != null) { RavenMsg.Center(p, Lang.F("{0} — лише {1}", label, why), 1); return false; }
            ErrandRun r = Of(p);
            // r is not null here, because a non-empty label needs a run with a current step.
            string said = r.Current.Act(r, r.Step, p);
            if (said != null) RavenMsg.Center(p, said, 1);
            // Moved runs whether or not the action finished the step; it logs, advances if the
            // step is done, and saves either way.
            Moved(p, r);
            return true;
        }

        // An errand lost to something outside its modifiers (a nest broken in a siege).
        internal static void Lose(Player p, ErrandRun r, string why) { if (p != null && r != null && Of(p) == r) Fail(p, r, why); }

        internal static bool RiddleOpen(Player p)
        {
            ErrandRun r = Of(p);
            // True only while a riddle step is the current one.
            return r != null && r.Def != null && r.Current is RiddleStep;
        }

        internal static int TryRiddle(Player p, string prefab, int n, out string why)
        {
            why = null;
            ErrandRun r = Of(p);
            RiddleStep s = r != null && r.Def != null ? r.Current as RiddleStep : null;
            // Zero when no riddle step is current, and why stays null then.
            if (s == null) return 0;
            int res = s.Answer(r, r.Step, p, prefab, n, out why);
            // The step's result is returned as it is; above zero the run is moved on.
            if (res > 0) Moved(p, r);
            return res;
        }

        internal static void OnRead(Vector3 stone)
        {
            Player p = Player.m_localPlayer;
            ErrandRun r = Of(p);
            ReadStep s = r != null && r.Def != null ? r.Current as ReadStep : null;
            // Only a current read step is told about the stone.
            if (s != null && s.OnRead(r, r.Step, stone)) Moved(p, r);
        }

        /// <summary>
        /// True only while a loot step is current.
        /// </summary>
        internal static bool WantsLoot { get { ErrandRun r = Of(Player.m_localPlayer); return r != null && r.Def != null && r.Current is LootStep; } }

        internal static bool LootWants(string prefab)
        {
            ErrandRun r = Of(Player.m_localPlayer);
            LootStep s = r != null && r.Def != null ? r.Current as LootStep : null;
            // False without a current loot step.
            return s != null && s.Wants(prefab);
        }

        internal static void OnGain(string prefab, int amount)
        {
            Player p = Player.m_localPlayer;
            ErrandRun r = Of(p);
            LootStep s = r != null && r.Def != null ? r.Current as LootStep : null;
            // Only a current loot step counts a gain.
            if (s != null && s.OnGain(r, r.Step, prefab, amount)) Moved(p, r);
        }

        internal static void OnKill(string prefab, string token, int stars, bool boss, bool raven)
        {
            Player p = Player.m_localPlayer;
            ErrandRun r = Of(p);
            // Same guards as OnEvent, but no modifier check is made for kills here.
            if (r == null || r.Def == null || r.Current == null) return;
            // Exceptions are logged with the prefab and swallowed.
            try { if (r.Current.OnKill(r, r.Step, prefab, token, stars, boss, raven)) Moved(p, r); } catch (Exception x) { Log("kill " + prefab + ": " + x.Message); }
        }

        internal static void Tick()
        {
            // These helpers tick on every call, whether or not there is a run.
            ErrandNet.Tick();
            DestroyWatch.Tick();
            ErrandTalk.Tick();
            RavenTree.MapTick();
            Nest.Tick();
            Trial.Tick();
            Player p = Player.m_localPlayer;
            ErrandRun r = Of(p);
            if (r != null && r.Def != null && r.Finished && p != null)
            {
                // A run whose template now has fewer steps can be past its last step without ever going through Moved: finish it here.
                Log(r.Id + ": every step done but not counted (its template has fewer steps now): done");
                // Complete pays out and removes the run, so this happens once per run.
                Complete(p, r);
                return;
            }
            // With no workable run, pins left over from an earlier step are removed.
            if (r == null || r.Def == null || r.Current == null) { if (_pins.Count > 0) ClearPins(); return; }
            // A trial whose time is up fails before its step gets a tick.
            if (r.Def.Trial && Trial.TimeLeft(r) <= 0) { Fail(p, r, Lang.T("час вийшов")); return; }
            // A step's Tick returning true means it counted something, and Moved takes it from
            // there.
            try { if (r.Current.Tick(r, r.Step, p)) Moved(p, r); } catch (Exception x) { Log("tick " + r.Id + ": " + x.Message); }
            // Moved may have finished the run, so Zone and Pins are reached only while a step is
            // still current.
            if (r.Current != null) Zone(p, r);
            if (r.Current != null) Pins(r);
        }

        /// <summary>
        /// The step that the zone state below belongs to.
        /// </summary>
        static ErrandStep _zoneFor;
        /// <summary>
        /// Whether the player currently counts as inside that step's zone.
        /// </summary>
        static bool _inZone;
        /// <summary>
        /// The Time.time of the next Inside call.
        /// </summary>
        static float _zoneNext;

        static void Zone(Player p, ErrandRun r)
        {
            ErrandStep s = r.Current;
            // A new step starts outside its zone, so its Enter fires the first time the player is
            // in reach, even when already standing there.
            if (s != _zoneFor) { _zoneFor = s; _inZone = false; }
            Vector3 at; float rad;
            // A step without a place has no zone.
            if (p == null || !s.Where(r, r.Step, out at, out rad)) return;
            // Only the flat distance counts; height is dropped.
            Vector3 d = p.transform.position - at; d.y = 0;
            // Entry and exit use different distances. With rad 40 and a Margin of 10, the player
            // is in at 50 or less and out only beyond 70, so standing near the edge does not
            // flicker in and out.
            float dist = d.magnitude, margin = rad + s.Margin;
            try
            {
                // On entry _zoneNext is 0, so unless Enter already finished the step, Inside also
                // runs in this same tick.
                if (!_inZone && dist <= margin) { _inZone = true; _zoneNext = 0; Log("in the zone of " + r.Id + " step " + (r.Step + 1) + " (" + Mathf.RoundToInt(dist) + " m from its middle)"); ErrandTalk.Near(r.Munin); if (s.Enter(r, r.Step, p)) { Moved(p, r); return; } }
                else if (_inZone && dist > margin + 20) { _inZone = false; Log("out of the zone of " + r.Id + " step " + (r.Step + 1)); s.Leave(r, r.Step, p); return; }
                // While inside, Inside is polled at most every 2 seconds of Time.time.
                if (_inZone && Time.time >= _zoneNext) { _zoneNext = Time.time + 2; if (s.Inside(r, r.Step, p)) Moved(p, r); }
            }
            catch (Exception x) { Log("zone " + r.Id + ": " + x.Message); }
        }

        /// <summary>
        /// Describes only the step that Zone last looked at.
        /// </summary>
        internal static bool InZone { get { return _inZone; } }

        /// <summary>
        /// Saves only if r is still the run that Of returns.
        /// </summary>
        internal static void Keep(Player p, ErrandRun r) { if (p != null && r != null && Of(p) == r) Save(p, r); }

        // ---------- doing your part ----------

        internal static string HandIn(Player p)
        {
            ErrandRun r = Of(p);
            // Runs from another world or without a template are not stopped here; their step, if
            // any, decides.
            if (r == null || r.Current == null) return Lang.T("Зараз нема чого віддавати.");
            // Null from the step means the hand-in counted, and the run is moved on.
            string why = r.Current.HandIn(r, r.Step, p);
            if (why == null) Moved(p, r);
            return why;
        }

        static void Moved(Player p, ErrandRun r)
        {
            // The big counts tick up quietly: one line after every kill at 100 is the game talking more than the work. The step still says where it stands.
            if (r.Current != null && (r.Current.Need <= 20 || r.Count[r.Step] % 5 == 0 || r.Current.Done(r, r.Step))) Log("counted for " + p.GetPlayerName() + ": " + r.Id + " step " + (r.Step + 1) + " — " + Grammar.Fix(r.Current.Describe(r, r.Step, p), p));
            // An unfinished count gets the raven's count line, and a finished step with more after
            // it gets the step line; the last step gets Done from Complete. The log above, for a
            // step needing 100, writes at counts 5, 10 … 100.
            if (r.Current != null && !r.Current.Done(r, r.Step)) ErrandTalk.Count(r.Munin);
            else if (r.Step + 1 < r.Steps.Length) ErrandTalk.Step(r.Munin);
            // Steps already done at their start are passed in the same call, one after another.
            while (r.Current != null && r.Current.Done(r, r.Step))
            {
                r.Step++;
                // Each step reached is saved before it starts, and announced. If the new step is
                // already done after Start, the loop goes on.
                if (r.Current != null) { Save(p, r); Start(p, r); RavenMsg.Center(p, Lang.F("Доручення «{0}»: далі — {1}", Lang.T(r.Def.Name), r.Current.Describe(r, r.Step, p))); }
            }
            // Past the last step the run completes; otherwise the latest counts are saved.
            if (r.Finished) Complete(p, r);
            else Save(p, r);
        }

        static void Complete(Player p, ErrandRun r)
        {
            ErrandMark.Clear(p);
            FightMusic.Stop();
            Remember(p, r.Id);
            // The stored run is removed before the payout, so from here on Of returns null.
            Save(p, null);
            ClearPins();
            // A trial pays nothing here; Trial.Passed takes over.
            if (r.Def != null && r.Def.Trial) { Log("done " + r.Id + ": the trial, a raven"); Trial.Passed(p, r.Munin); return; }
            bool golden = r.Def != null && r.Def.Golden;    // Odin's own errands pay a golden rune
            // Modifier notches are doubled for golden errands: a bonus of 2 pays one golden rune
            // plus 4 notches.
            int bonus = ErrandMods.Bonus(r) * (golden ? 2 : 1);
            Log("done " + r.Id + (golden ? ", a golden rune" : ", " + r.Price + " notches") + (bonus > 0 ? ", +" + bonus + " for its modifiers" : ""));
            RavenMsg.Center(p, Lang.F("Доручення «{0}» виконано. Одін це бачив.", Lang.T(r.Def != null ? r.Def.Name : r.Id)));
            if (golden)
            {
                RuneBook.AddGold(p, 1);   // the bonus notches come on top of the rune
                if (bonus > 0) RuneBook.AddNotches(p, bonus);
            }
            else RuneBook.AddNotches(p, r.Price + bonus);
            ErrandTalk.Done(r.Munin);
        }

        // Every errand ended goes into a short list, and a new one will not be one of those.
        static void Remember(Player p, string id)
        {
            // p must not be null here; Complete, Fail and Drop pass the player they work on.
            List<string> log = History(p);
            // The id is moved to the end, so an errand ended twice appears once, as the newest.
            log.Remove(id); log.Add(id);
            while (log.Count > HistoryKeep) log.RemoveAt(0);
            p.m_customData[LogKey] = string.Join(",", log.ToArray());
        }

        internal static List<string> History(Player p)
        {
            string raw; List<string> list = new List<string>();
            // Empty pieces, for example from a trailing comma, are skipped; a missing key gives an
            // empty list.
            if (p != null && p.m_customData.TryGetValue(LogKey, out raw))
                foreach (string id in raw.Split(new[] { ',' })) if (id.Length > 0) list.Add(id);
            return list;
        }

        static void Fail(Player p, ErrandRun r, string why)
        {
            ErrandMark.Clear(p);
            FightMusic.Stop();
            Remember(p, r.Id);
            Save(p, null);
            ClearPins();
            Log("lost " + r.Id + ": " + why);
            // A trial reports its loss through Trial.Failed instead of the message below.
            if (r.Def != null && r.Def.Trial) { Trial.Failed(p, why); return; }
            RavenMsg.Center(p, Lang.F("Доручення «{0}» втрачено: {1}. Одін не прощає.", Lang.T(r.Def != null ? r.Def.Name : r.Id), why));
        }

        internal static void Drop(Player p)
        {
            ErrandRun r = Of(p);
            // Nothing to drop means no history entry and no message.
            if (r == null) return;
            ErrandMark.Clear(p);
            FightMusic.Stop();
            Remember(p, r.Id);
            Save(p, null);
            ClearPins();
            Log("dropped " + r.Id);
            // A dropped trial counts as failed, with no reason given.
            if (r.Def != null && r.Def.Trial) Trial.Failed(p, null);
        }

        // ---------- pins ----------

        static readonly List<Minimap.PinData> _pins = new List<Minimap.PinData>();
        /// <summary>
        /// _pinsFor is the step the current pins were made for; _map is the minimap they belong to.
        /// </summary>
        static ErrandStep _pinsFor; static Minimap _map;

        static void Pins(ErrandRun r)
        {
            if (Minimap.instance == null) return;
            if (_map != Minimap.instance) { _map = Minimap.instance; _pins.Clear(); ErrandMap.Ours.Clear(); _pinsFor = null; }   // a new world has a new minimap; the radius pin dies with it anyway
            // Pins are rebuilt only when the current step changes, not on every tick.
            if (_pinsFor == r.Current) return;
            ClearPins();
            _pinsFor = r.Current;
            Vector3 at; float rad;
            // A step with no place gets no pins, and the _pinsFor set above stops it from asking
            // again every tick.
            if (!r.Current.Where(r, r.Step, out at, out rad)) return;
            string name = Lang.T(r.Def.Name);
            // First pin: an area circle whose m_worldSize is the diameter, rad * 2. Both pins get
            // their icon through ErrandMap.GreyOf.
            Minimap.PinData z = Minimap.instance.AddPin(at, Minimap.PinType.EventArea, "", false, false, 0L, default(Splatform.PlatformUserID));
            z.m_worldSize = rad * 2;
            z.m_icon = ErrandMap.GreyOf(z.m_icon);
            _pins.Add(z);
            // Second pin: the animated marker labelled with the errand's name.
            Minimap.PinData pin = Minimap.instance.AddPin(at, Minimap.PinType.RandomEvent, name, false, false, 0L, default(Splatform.PlatformUserID));
            pin.m_animate = true;
            pin.m_icon = ErrandMap.GreyOf(pin.m_icon);
            _pins.Add(pin);
            // ErrandMap.Ours mirrors the pins this class made.
            ErrandMap.Ours.Clear(); ErrandMap.Ours.AddRange(_pins);
        }

        static void ClearPins()
        {
            // Pins are removed from the map only when a minimap exists; the lists are cleared
            // either way.
            if (Minimap.instance != null) foreach (Minimap.PinData pin in _pins) if (pin != null) Minimap.instance.RemovePin(pin);
            _pins.Clear(); ErrandMap.Ours.Clear(); _pinsFor = null;
        }

        /// <summary>
        /// Clears the parse cache, so the next Of rereads the stored text.
        /// </summary>
        internal static void Reset() { ClearPins(); _raw = null; _run = null; }

        internal static void Log(string s)
        {
            if (Plugin.Instance != null) Plugin.Instance.Log("Errands: " + s);
            // Recent keeps the last 60 lines, oldest first, each with the local clock time.
            Recent.Add(DateTime.Now.ToString("HH:mm:ss") + "  " + s);
            if (Recent.Count > 60) Recent.RemoveAt(0);
        }
        internal static readonly List<string> Recent = new List<string>();

        // ---------- output for the panel, already words ----------

        internal static int I(string s, int def = 0) { int v; return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : def; }
        /// <summary>
        /// Both parse with the invariant culture, so "1.5" reads the same in any system language; a
        /// failed parse gives def.
        /// </summary>
        internal static float F(string s, float def) { float v; return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : def; }

        internal static string Describe(Player p, ErrandRun r)
        {
            if (r == null) return Lang.T("Доручення нема.");
            // A run from another world is described before its template is looked at, because Of
            // cleared its Def.
            if (r.Elsewhere) return Lang.T("Це доручення Одін дав в іншому світі: воно чекає, доки ти туди повернешся.");
            // With no template there is nothing to describe but the id.
            if (r.Def == null) return Lang.F("Доручення «{0}» з іншої версії мода: його можна лише відкласти.", r.Id);
            StringBuilder sb = new StringBuilder();
            sb.Append(Lang.T(r.Def.Name)).Append(" (").Append(Plugin.RavenName(r.Munin)).Append(")");
            if (r.Def.Text.Length > 0) sb.Append('\n').Append(Lang.T(r.Def.Text));
            foreach (string m in ErrandMods.Lines(r)) sb.Append('\n').Append(m);
            for (int i = 0; i < r.Steps.Length; i++)
                sb.Append('\n').Append(i < r.Step ? "✓ " : (i == r.Step ? "• " : "  ")).Append(r.Steps[i].Describe(r, i, p));
            return Grammar.Fix(sb.ToString(), p);
        }

        // console: raven errand list | give <id> [hugin|munin] | hand | step | done | drop | reload | ui
        internal static string Cmd(Player p, string[] a)
        {
            if (p == null) return "Нема гравця.";
            // a[0] is the word before the subcommand; without a subcommand the default branch
            // answers.
            string sub = a.Length > 1 ? a[1].ToLowerInvariant() : "";
            ErrandRun r = Of(p);
            switch (sub)
            {
                case "list":
                    {
                        StringBuilder sb = new StringBuilder("Доручення (" + All().Count + "), етап " + Stage.Of(p) + ":");
                        foreach (ErrandDef d in All())
                            sb.Append("\n  ").Append(d.Id).Append(" — ").Append(d.Name)
                              .Append(" · ").Append(d.Who).Append(d.Golden ? " · золоте" : "").Append(Stage.HasAll(p, d.Needs) ? "" : " · не на цьому етапі");
                        return sb.ToString();
                    }
                case "give":
                    {
                        if (a.Length < 3) return "raven errand give <id> [hugin|munin]";
                        ErrandDef d = Find(a[2]); if (d == null) return "Нема доручення «" + a[2] + "» (raven errand list).";
                        // A third word starting with m means Munin and anything else Hugin;
                        // without one, the template's who decides, so any goes to Hugin.
                        bool munin = a.Length > 3 ? a[3].ToLowerInvariant().StartsWith("m") : d.Who == "munin";
                        // The current errand is dropped first, which records it in the history
                        // and, for a trial, fails it.
                        if (r != null) Drop(p);
                        // A server-located errand also prints "given", because Give returns null
                        // while it waits.
                        return Give(p, d, munin) ?? "Дано: " + d.Id + ".";
                    }
                case "hand":
                    return HandIn(p) ?? "Віддано.";
                case "step":
                    if (r == null || r.Current == null) return "Доручення нема.";
                    // The step is forced done, then Moved advances the run, and completes it if
                    // that was the last step.
                    r.Current.Force(r, r.Step); Moved(p, r); return "Крок пройдено.";
                case "done":
                    // A run without a template cannot be completed, so it is dropped.
                    if (r == null) return "Доручення нема."; if (r.Def == null) { Drop(p); return "Відкладено (шаблону нема)."; }
                    // With Step past the last step there is no current step, and Moved completes
                    // the run, paying as for a normal finish.
                    r.Step = r.Steps.Length; Moved(p, r); return "Виконано.";
                case "drop":
                    Drop(p); return "Відкладено.";
                case "reload":
                    // _raw is cleared so the next Of reparses the run against the reloaded
                    // templates.
                    Reload(); _raw = null; return "Шаблони перечитано: " + All().Count + ".";
                case "ui":
                    DevPanel.Toggle(13); return DevPanel.Said();
                default:
                    // Any unknown subcommand shows the current errand and the usage.
                    return Describe(p, r) + "\nraven errand list | give <id> [hugin|munin] | hand | step | done | drop | reload";
            }
        }
    }
}
