/*
 * Holds the fixed catalogue of both ravens' abilities and the rules for when each is shown,
 * unlocked and what it costs. The array is built first by the field initializers. The static
 * constructor then wraps every entry's cost with the satiety and gift-upgrade multipliers, and
 * each passive's cooldown with the gift multiplier, so callers reading Cost or Cooldown get the
 * scaled value. Unlock levels come from UnlockLevel, which checks a few ids against fields on
 * other classes before falling back to the Levels table that SetLevels rebuilds from its built-in
 * copy. Shown, Unlocked, LockedText and PassiveReady compare that level with the worn trust level,
 * while R, Clock, Span and ReadyMark format the numbers in the descriptions and readiness lines.
 */
using UnityEngine;

namespace WeldaVex {
    /// <summary>
    /// Everything both ravens can do. Each cost is scaled by the raven's satiety and the gift's upgrade;
    /// a passive's cooldown is scaled by the gift's upgrade too.
    /// </summary>
    internal static class RavenAbilities {
        /// <summary>
        /// Entries are built with base cost, cooldown (wait) and duration (time) delegates, and the
        /// static constructor rewraps them, so changes to scaling belong there rather than in each
        /// entry. Every description, cost and timing is a lambda, so tuning values such as radii,
        /// durations and trust-dependent strike costs are read each time the text or number is
        /// requested rather than fixed at load. Find walks this array in order, so ids must stay
        /// unique. The hloyal and mloyal entries return zero for all three values, and zero stays
        /// zero after the multipliers.
        /// </summary>
        internal static readonly RavenAbility[] All = new RavenAbility[] {
            new RavenAbility("thought", false, 1, Lang.K("Думка Хугіна"),
                Lang.K("Хугін усе бачить і має що сказати."),
                () => Lang.T("Хугін бачить кожен твій крок і нічого не пропускає: бої, знахідки, рани, ворогів за кущами. "
                    + "Спитай — і почуєш, що про все це записано в його літописі. "
                    + "А коли довкола тихо, він згадає щось із того, що ви пройшли разом. "
                    + "Наведи приціл на іншого гравця — і думка буде про нього: хто він, що в нього в руках, що ви пройшли разом; "
                    + "а його ворон може й відповісти."),
                cost: () => Power.ThoughtCost,
                wait: () => RavenSkills.CooldownSeconds("thought"),
                time: () => 0f),
            new RavenAbility("scout", false, 2, Lang.K("Розвідка"),
                Lang.K("Мапа відкривається довкола, вороги позначаються на мапі."),
                () => Lang.F("Хугін відлітає на розвідку, і мапа відкривається на {0} м довкола (з довірою до {1} м). Через {2} с "
                    + "він вертається на плече й розповідає, що бачив, і лише тоді на мапі з'являються позначки: вороги ближче {3} м — "
                    + "своїми трофеями на {4} с (боси блимають), родовища руди ближче {5} м — іконкою руди на {6} хв. Руду краю Хугін показує "
                    + "лише тоді, коли його бос уже переможений: мідь і олово після Прадавнього, залізо після Кістянки, срібло після "
                    + "Модер і так далі. Ще він помічає входи під землю — склепи, поховальні камери, печери, шахти — і позначає їх на мапі "
                    + "на той самий час.", R(RavenSkills.RevealRadius()), R(RavenSkills.ScoutRevealRadiusTop), R(RavenSkills.ScoutAwaySeconds),
                    R(RavenSkills.ScoutEnemyRadius), R(RavenSkills.ScoutSeconds), R(RavenSkills.ScoutOreRadius), R(RavenSkills.ScoutOreMinutes)),
                cost: () => Power.ScoutCost,
                wait: () => RavenSkills.CooldownSeconds("scout"),
                time: () => RavenSkills.ScoutSeconds),
            new RavenAbility("light", false, 3, Lang.K("Світло Хугіна"),
                Lang.K("Над головою світляк, світить ширше за смолоскип."),
                () => Lang.F("Над головою літає світляк і світить на {0}% ширше за смолоскип, а від нього тихо розлітаються руни. Туман Туманних земель він не розганяє. "
                    + "Натисни дар ще раз — і світляк згасне; перезарядка однаково рахується від запуску.", R(RavenLight.RangeMultiplier * 100f - 100f)),
                cost: () => Power.LightCost,
                wait: () => RavenSkills.CooldownSeconds("light"),
                time: () => RavenLight.Duration()),
            new RavenAbility("leap", false, 4, Lang.K("Злет Хугіна"),
                Lang.K("Підкидає високо вгору; поки діє, кожен стрибок такий, а падіння не шкодить."),
                () => Lang.F("Підкидає на {0} м угору, а на бігу — дугою вперед приблизно на {1} м; у повітрі кермуєш клавішами руху. "
                    + "Поки діє, кожен стрибок із землі такий самий, а падіння не шкодить. Скінчиться в повітрі — приземлення болітиме, як завжди.",
                    R(Leap.HeightNow()), R(Leap.ForwardNow())),
                cost: () => Power.LeapCost,
                wait: () => RavenSkills.CooldownSeconds("leap"),
                time: () => Leap.Duration()),
            new RavenAbility("shadow", false, 5, Lang.K("Тінь"),
                Lang.K("Монстри тебе не бачать і не чують; підкрадись і вдар зі спини."),
                () => Lang.F("Хугін ховає тебе в тінь: монстри не бачать і не чують тебе{0}, а ті, що гналися, втрачають слід. "
                    + "Удар, постріл чи закляття знімають тінь, а перший удар — з тіні: ×{1} шкоди{2}; бонуси PoV до скритної атаки додаються зверху. "
                    + "Біг, стрибки, двері, їжа та інше тінь не знімають.",
                    Shadow.FoolsBosses ? "" : Lang.T(" (боси бачать)"),
                    Shadow.StrikeMultiplier.ToString("0.#"),
                    Shadow.Stun ? Lang.T(" і ворог приголомшений") : ""),
                cost: () => Power.ShadowCost,
                wait: () => RavenSkills.CooldownSeconds("shadow"),
                time: () => Shadow.Duration()),
            new RavenAbility("dome", false, 6, Lang.K("Під крилом"),
                Lang.K("Хугін накриває тебе куполом: монстри кружляють біля краю, а всередині ніхто нікого не ранить."),
                () => Lang.F("Хугін розправляє крила, і довкола тебе на {0} м здіймається купол з рун. Монстри, що за тобою гналися, підбігають до краю й кружляють довкола, чекаючи, — увійти не можуть і не атакують. "
                    + "Під куполом ніхто нікого не ранить: ні ти звідти, ні тебе ззовні, тож стріляти з-під крила не вийде. "
                    + "Купол — як дах над головою: дощ і вітер лишаються зовні, але холод — ні; розпали всередині вогнище, і грітимешся, як у хаті. "
                    + "Захищає всіх, хто стоїть усередині. Боси на купол не зважають і заходять під нього, але проти боса купол крихкий: він приймає на себе лише {1} по тих, хто всередині, і на останньому розлітається. Під землею не розкривається. "
                    + "Коли купол зникає, монстри кидаються на тебе, тож будь напоготові.",
                    R(Dome.Radius), Lang.N(Dome.BossBlows, "удар|удари|ударів")),
                cost: () => Power.DomeCost,
                wait: () => RavenSkills.CooldownSeconds("dome"),
                time: () => Dome.Duration()),
            new RavenAbility("hstrike", false, 7, Lang.K("Удар в очі"),
                Lang.K("Хугін злітає туди, куди ти дивишся, і влучно дзьобає ворога."),
                () => Lang.F("Хугін зривається з плеча, летить до істоти, на яку ти дивишся (від {0} до {1} м — що вищий вишкіл, то далі; у прямій видимості; "
                    + "звір у прицілі задалеко чи не видно — бере найближчого попереду, а як нема, то збоку чи позаду; нікого — летить, куди дивишся), "
                    + "пірнає й дзьобає. Б'є і монстрів, і дичину — оленів, кабанів, — але не приручених, не тих, кого ти саме приручаєш, і не своїх. Хто не чекав удару (не помітив тебе), "
                    + "отримує перший удар критом (крім як у Тіні). "
                    + "Шкода колюча; після удару вертається на плече. Ціль осліплена на {2} с (бос — на {3} с): нікого не бачить і не чує, губить того, за ким гналася, — час утекти чи зайти зі спини; перший справжній удар по ній (твій чи друга; підпал чи отрута не рахуються) знімає осліплення. Сила удару своя, не від зброї: росте з вишколом, з довірою, за кожного боса, якого ти переміг з Хугіном на плечі, і коли він ситий. Хугін може дзьобнути ту саму ціль двічі; крит б'є вдвічі сильніше. Боса один виліт ранить не більше ніж на {4}% його здоров'я. Не знайшов нікого — половина сили вертається, а пауза вдвічі коротша. "
                    + "Усе це — у книзі воронів, вкладка «Вишкіл».",
                    R(Strike.Range), R(Strike.RangeTop), R(Marks.BlindSeconds), Marks.BlindBossSeconds.ToString("0.#"), R(Strike.BossCapHugin * 100f)),
                cost: () => Strike.CostOf(false, Trust.Worn(false)),
                wait: () => RavenSkills.CooldownSeconds("hstrike"),
                time: () => 0f),
            new RavenAbility("mstrike", true, 7, Lang.K("Кігті"),
                Lang.K("Мунін летить туди, куди ти дивишся, і рве кігтями до трьох ворогів."),
                () => Lang.F("Мунін зривається з плеча, летить до істоти, на яку ти дивишся (від {0} до {1} м — що вищий вишкіл, то далі; "
                    + "звір у прицілі задалеко чи не видно — бере найближчого попереду, а як нема, то збоку чи позаду; нікого — летить, куди дивишся), і рве кігтями — "
                    + "і монстрів, і дичину, але не приручених, не тих, кого ти саме приручаєш, і не своїх; хто не чекав, отримує "
                    + "перший удар критом (крім як у Тіні) — рубляча шкода, сильніша за Хугінову; ще двох ворогів поруч він зачепить по дорозі. "
                    + "Першу ціль може роздерти двічі чи тричі, інших зачіпає раз; хитає їх, а тоді вертається. Мунін частіше за Хугіна б'є критом (×2). "
                    + "Кожному лишає рвану рану на {2} с (бос — {3} с): стікає кров'ю — ще {4}% від удару — і кульгає на {5}% повільніше. "
                    + "Сила удару своя, не від зброї: росте з вишколом, з довірою, за кожного боса, якого ти переміг з Муніном на плечі, і коли він ситий. Боса один виліт ранить не більше ніж на {6}% його здоров'я. "
                    + "Не знайшов нікого — половина сили вертається, а пауза вдвічі коротша. "
                    + "Усе це — у книзі воронів, вкладка «Вишкіл».", R(Strike.Range), R(Strike.RangeTop), R(Marks.WoundSeconds), Marks.WoundBossSeconds.ToString("0.#"),
                    R(Marks.BleedShare * 100f), R(Marks.Slow * 100f), R(Strike.BossCapMunin * 100f)),
                cost: () => Strike.CostOf(true, Trust.Worn(true)),
                wait: () => RavenSkills.CooldownSeconds("mstrike"),
                time: () => 0f),
            new RavenAbility("anger", true, 0, Lang.K("Злість (пасивний ефект)"),
                Lang.K("коли тебе вдарили, Мунін злиться, і ти якийсь час б'єш сильніше."),
                () => Lang.F("Коли тебе вдарили, Мунін злиться: {0} ти завдаєш на {1}% більше шкоди. Бере силу Муніна; спрацьовує не частіше ніж раз на {2}.",
                    Span(WeakPassive.SecondsOf(true)), R(WeakPassive.PercentOf(true)), Span(WeakPassive.CooldownOf(true))),
                cost: () => WeakPassive.Cost,
                wait: () => WeakPassive.CooldownOf(true),
                time: () => WeakPassive.SecondsOf(true)),
            new RavenAbility("bloodfury", true, 0, Lang.K("Кривава лють (пасивний ефект)"),
                Lang.K("коли здоров'я падає нижче 30%, Мунін шаленіє, і ти б'єш сильніше й швидше."),
                () => Lang.F("Коли здоров'я падає нижче {0}%, Мунін шаленіє — {1} с ти завдаєш на {2}% більше шкоди й б'єш на {3}% швидше (разом із Люттю ще швидше). Бере силу Муніна; якщо сили бракує або ще не минула перезарядка — не спрацює.", R(BloodFury.Threshold * 100f), R(BloodFury.Duration()), R(BloodFury.DamagePercent), R(BloodFury.SpeedPercent)),
                cost: () => BloodFury.Cost,
                wait: () => BloodFury.Cooldown(),
                time: () => BloodFury.Duration()),
            new RavenAbility("mthought", true, 6, Lang.K("Думка Муніна"),
                Lang.K("Мунін усе бачить і все пам'ятає."),
                () => Lang.T("Мунін усе бачить і все пам'ятає: кожну твою дурницю, кожну рану, кожного ворога поруч. "
                    + "Спитай, якщо не боїшся відповіді. А в тиші він нагадає щось із вашого спільного минулого — і не завжди те, що хотілося б. "
                    + "Наведи приціл на іншого гравця — і Мунін пройдеться по ньому; його ворон може й огризнутися."),
                cost: () => Power.MuninThoughtCost,
                wait: () => RavenSkills.CooldownSeconds("mthought"),
                time: () => 0f),
            new RavenAbility("lightstep", false, 0, Lang.K("Легкий крок (пасивний ефект)"),
                Lang.K("коли біжиш і поруч нема ворогів, витривалість якийсь час відновлюється швидше."),
                () => Lang.F("Коли біжиш і поруч нема ворогів, Хугін підказує дорогу: {0} витривалість відновлюється на {1}% швидше. Бере силу Хугіна; спрацьовує не частіше ніж раз на {2}.", Span(WeakPassive.SecondsOf(false)), R(WeakPassive.PercentOf(false)), Span(WeakPassive.CooldownOf(false))),
                cost: () => WeakPassive.Cost,
                wait: () => WeakPassive.CooldownOf(false),
                time: () => WeakPassive.SecondsOf(false)),
            new RavenAbility("lastchance", false, 0, Lang.K("Останній шанс (пасивний ефект)"),
                Lang.K("Хугін рятує від смертельного удару — лишається 1 здоров'я і кілька секунд невразливості, щоб утекти."),
                () => Lang.F("Коли удар мав би тебе вбити, Хугін рятує — лишається 1 здоров'я і {0} с ніщо тебе не ранить, щоб утекти. Діє на все: удари, падіння, отруту, вогонь. Бере силу Хугіна; якщо сили бракує або ще не минула перезарядка — не врятує.", R(LastChance.SafeSeconds)),
                cost: () => LastChance.Cost,
                wait: () => LastChance.Cooldown(),
                time: () => 0f),
            new RavenAbility("hloyal", false, 0, Lang.K("Вірність (пасивний ефект)"),
                Lang.K("коли ти гинеш, Хугін може не піти в могилу й лишитися на плечі."),
                () => Lang.F("Коли ти гинеш, Хугін із шансом {0}% не йде в могилу разом з рештою речей: лишається на плечі й зустрічає тебе після відродження — бігти по нього до надгробка не треба. Сили не бере й перезарядки не має; не діє, поки Хугін відлетів.", R(Loyal.Chance * 100f)),
                cost: () => 0f,
                wait: () => 0f,
                time: () => 0f),
            new RavenAbility("mloyal", true, 0, Lang.K("Впертість (пасивний ефект)"),
                Lang.K("коли ти гинеш, Мунін може вчепитися в плече й не піти в могилу."),
                () => Lang.F("Коли ти гинеш, Мунін із шансом {0}% вчіплюється кігтями в плече й нікуди не йде — ні в могилу, ні до валькірій. Після відродження він уже сидить на своєму місці й, звісно, усе тобі пригадає. Сили не бере й перезарядки не має; не діє, поки Мунін відлетів.", R(Loyal.Chance * 100f)),
                cost: () => 0f,
                wait: () => 0f,
                time: () => 0f),
            new RavenAbility("scream", true, 2, Lang.K("Крик"),
                Lang.K("Вороги поруч втрачають рівновагу й тікають."),
                () => Lang.F("Мунін кричить так, що вороги ближче {0} м втрачають рівновагу й {1} с тікають від тебе. Боси лише втрачають рівновагу.",
                    R(RavenSkills.ScreamRadius), R(Fear.Seconds)),
                cost: () => Power.ScreamCost,
                wait: () => RavenSkills.CooldownSeconds("scream"),
                time: () => 0f),
            new RavenAbility("fury", true, 3, Lang.K("Лють"),
                Lang.K("Удари, натяг лука, перезарядка арбалета й каст посохів швидші на якийсь час."),
                () => Lang.F("Удари, натяг лука, перезарядка арбалета й каст посохів на {0}% швидші. Силу боса не витрачає.", R(Fury.Percent())),
                cost: () => Power.FuryCost,
                wait: () => RavenSkills.CooldownSeconds("fury"),
                time: () => Fury.Duration()),
            new RavenAbility("wings", true, 4, Lang.K("Попутний вітер"),
                Lang.K("Бігаєш швидше на якийсь час."),
                () => Lang.F("+{0}% до швидкості руху, а біг коштує на {1}% менше витривалості.", R(Wings.SpeedNow()), R(Wings.RunStaminaPercent)),
                cost: () => Power.WingsCost,
                wait: () => RavenSkills.CooldownSeconds("wings"),
                time: () => Wings.Duration()),
            new RavenAbility("heal", true, 5, Lang.K("Зцілення Муніна"),
                Lang.K("Як випита медовуха: здоров'я відновлюється до повного, і ані краплі понад."),
                () => Lang.T("Як випита медовуха: здоров'я поступово відновлюється до повного й ні краплі понад максимум. "
                    + "Якщо тебе поранять, поки діє, все одно закінчиш із повним здоров'ям. Із медовухами перезарядку не ділить."),
                cost: () => Power.HealCost,
                wait: () => RavenSkills.CooldownSeconds("heal"),
                time: () => RavenHeal.Seconds),
            new RavenAbility("ward", true, 9, Lang.K("Заслона Муніна"),
                Lang.K("Перед тобою стіна з рун: вона приймає на себе удар спереду, хоч який сильний."),
                () => Lang.F("Мунін кидає руни, і перед тобою на {0} стає півколо червонуватих рун. Перший удар спереду (з усієї передньої половини) заслона бере на себе цілком, хоч би який він був: ні шкоди, ні відкидання, ні отрути, ні оглушення. "
                    + "Скільки той удар мав би зняти, видно червоним числом над тобою. "
                    + "Удар, що мав би тебе оглушити, оглушує того, хто бив, а близького ворога ще й відкидає назад. "
                    + "Тримає удари монстрів і босів, стріли, закляття й удари по площі, а з увімкненим PvP і удари гравців; отрута, вогонь, падіння й удар у спину проходять, як завжди. "
                    + "З {1}-го рівня довіри заслона витримує два удари, на {2}-му — три; скільки ще витримає, показують знаки-руни над нею, а після кожного удару вона тріскається й тьмяніє. "
                    + "Вдале парирування заряду не забирає: удар бере твій щит, а заслона чекає далі. "
                    + "Та якщо парирування мало б тебе оглушити (чи забракне витривалості), удар бере заслона: мінус заряд, і оглушується той, хто бив. "
                    + "Діє й під куполом.",
                    Span(Ward.Duration()), Ward.TwoBlowsAt, Ward.ThreeBlowsAt),
                cost: () => Power.WardCost,
                wait: () => RavenSkills.CooldownSeconds("ward"),
                time: () => Ward.Duration()),
            new RavenAbility("hdecoy", false, 10, Lang.K("Обманка"),
                Lang.K("Хугін кружляє над ворогом і дражнить його: той б'ється лише з вороном."),
                () => Lang.F("Хугін летить до ворога, на якого ти дивишся (або до найближчого, до {0} м), кружляє над його головою й дражнить. "
                    + "{1} той не зважає ні на кого, крім ворона: ходить за ним і махає в повітря, і його удари нікого не ранять (Хугін ухиляється, летить пір'я; ворону це не шкодить). "
                    + "Та якщо гравці вдарять його {2} рази, він розкусить обманку й кинеться на того, хто бив, а Хугін повернеться. "
                    + "З {3}-го рівня довіри Хугін заодно водить за носа ще одного ворога поруч, з {4}-го — двох. Боси на це не купуються. "
                    + "Натисни дар ще раз — Хугін одразу повернеться.", R(Decoy.Range), Span(Decoy.Duration()), Decoy.HitsToBreak, Decoy.GangOneAt, Decoy.GangTwoAt),
                cost: () => Power.DecoyCost,
                wait: () => RavenSkills.CooldownSeconds("hdecoy"),
                time: () => Decoy.Duration()),
            new RavenAbility("hflight", false, 8, Lang.K("Крила Одіна"),
                Lang.K("Великий дар Хугіна: ти летиш, а обидва ворони — за твоєю спиною."),
                () => Lang.F("Хмара пір'я, Хугін злітає першим, а слідом підкидає й тебе. {0} ти летиш туди, куди дивиться камера (вбік — A/D), "
                    + "Пробіл — угору, присісти — униз, завжди з однаковою швидкістю, але з розгоном і гальмуванням; без клавіш висиш у повітрі. "
                    + "Хугін і Мунін летять за спиною, за Хугіном тягнеться слід пір'я. Не вище {1} м над землею; у польоті не можна атакувати зброєю, але ворони б'ють («Удар в очі», «Кігті»); не діють «Під крилом», «Розвідка» й «Злет» (Хугін тримає для тебе крила), а в повітрі ще «Крик», «Лють» і «Попутний вітер». "
                    + "Поки дар діє, можна сісти й піти пішки: опустись до самої землі з «присісти»; а пробіл на землі замість звичайного стрибка знову підкидає в небо. "
                    + "Натисни дар ще раз або дочекайся кінця — плавно опустишся, як на плащі левітації, без шкоди від падіння; на землі дар просто закінчиться. Не злітає під землею, під дахом, з води, верхи й з перевантаженням.",
                    Span(OdinWings.Duration()), R(OdinWings.MaxHeight)),
                cost: () => Power.FlightCost,
                wait: () => RavenSkills.CooldownSeconds("hflight"),
                time: () => OdinWings.Duration()),
            new RavenAbility("mberserk", true, 8, Lang.K("Звір Муніна"),
                Lang.K("Мунін будить у тобі звіра: удвічі більший, сильніший і міцніший. Потім — втома."),
                () => Lang.F("Мунін будить у тобі звіра, як у берсерка: ти плавно виростаєш до {0}× себе — справжнім тілом, тож тебе "
                    + "й б'ють як велетня, а в тісному можна застрягти. {1} ти завдаєш на {2}% більше шкоди, броня на {3}% міцніша, тебе не оглушити й не відкинути, а рука сягає далі. "
                    + "Бонуси додаються до «Злості» й «Кривавої люті»; «Лють» із звіром не працює, і «Крила Одіна» теж. Не в підземеллях (і зайдеш туди — звір вийде). Мунін на плечі лишається свого розміру. "
                    + "<color=#FF8A7A>Розплата: потім ти плавно меншаєш назад, і {4} витривалість відновлюється вдвічі повільніше.</color>",
                    Beast.Size.ToString("0.#"), Span(Beast.Duration()), R(Beast.DamagePercent), R(Beast.ArmorPercent), Span(Beast.TiredSeconds)),
                cost: () => Power.BeastCost,
                wait: () => RavenSkills.CooldownSeconds("mberserk"),
                time: () => Beast.Duration()),
        };

        /// <summary>Trust level at which the two weak passives unlock.</summary>
        internal static int WeakUnlock = 2;

        /// <summary>Trust level at which the two strong passives unlock.</summary>
        internal static int StrongUnlock = 4;

        /// <summary>Trust level each ability unlocks at; abilities not listed here and not handled in UnlockLevel unlock at 1.</summary>
        private static readonly System.Collections.Generic.Dictionary<string, int> Levels = new System.Collections.Generic.Dictionary<string, int> {
            { "thought", 1 }, { "scout", 1 }, { "hstrike", 1 }, {"light", 2}, { "hdecoy", 2 }, { "leap", 4 }, { "shadow", 5 }, { "hflight", 6 }, { "mthought", 1 }, { "mstrike", 1 },
            { "scream", 2 }, { "wings", 3 }, { "heal", 4 }, { "fury", 5 }, { "ward", 4 }, {"mberserk", 6}
        };

        /// <summary>The built-in table, kept so SetLevels can restore it before applying overrides.</summary>
        private static readonly System.Collections.Generic.Dictionary<string, int> BuiltinLevels =
            new System.Collections.Generic.Dictionary<string, int>(Levels);

        /// <summary>
        /// Runs after the field initializers above, so All, Levels and BuiltinLevels already exist
        /// here. BuiltinLevels can copy Levels only because Levels is declared above it; swapping
        /// those two declarations would hand null to the dictionary copy constructor and throw
        /// during type initialization.
        /// </summary>
        static RavenAbilities() {
            // Each entry is wrapped exactly once because a static constructor runs a single time;
            // wrapping again would apply the multipliers twice.
            foreach (var a in All) {
                // The original delegates, the flag and the id are copied into locals before the
                // properties are replaced. If the new lambda called a.Cost instead of plain, it
                // would call itself without end once assigned, and reading a.Id or a.Munin inside
                // it would go through the entry on every call.
                var plain = a.Cost;
                var plainWait = a.Cooldown;
                var m = a.Munin;
                var id = a.Id;
                // Worked example: a base cost of 20 with a satiety multiplier of 1.5 and a gift
                // multiplier of 0.8 gives 20 × 1.5 × 0.8 = 24. Both multipliers are fetched on
                // every call, so a change in satiety or upgrade shows up without rebuilding the
                // table.
                a.Cost = () => plain() * Satiety.CostMul(m) * GiftUp.CostMul(id);
                // Only passives get the cooldown multiplier; active abilities keep the wait
                // delegate exactly as written in the table.
                if (a.Passive) {
                    // Example: a passive with a 300 s base cooldown and a gift cooldown multiplier
                    // of 0.9 waits 300 × 0.9 = 270 s.
                    a.Cooldown = () => plainWait() * GiftUp.CooldownMul(id);
                }
            }
        }

        /// <summary>
        /// Restores the built-in unlock levels, then applies overrides from a list like "id:level,id:level";
        /// each level is clamped to 1..7 and malformed entries are skipped.
        /// </summary>
        internal static void SetLevels(string list) {
            // Clearing and refilling from BuiltinLevels first means each call starts from the
            // defaults. An override that is dropped from a later list therefore reverts to its
            // built-in level instead of lingering from an earlier call.
            Levels.Clear();
            // Copying entry by entry keeps the same Levels instance, so anything holding a
            // reference to it sees the reset.
            foreach (var kv in BuiltinLevels) {
                Levels[kv.Key] = kv.Value;
            }
            // A null or empty list leaves exactly the built-in levels in place.
            if (string.IsNullOrEmpty(list)) {
                return;
            }
            // Example: "scout:3, heal:9,bad,x:1:2,wings:two" sets scout to 3 and heal to 7 after
            // clamping. It skips "bad" and "x:1:2" for not having exactly two parts, and
            // "wings:two" because the level does not parse.
            foreach (var part in list.Split(',')) {
                var kv = part.Split(':');
                // Parts without exactly one colon are skipped instead of failing the whole list,
                // including the empty part left by a trailing comma.
                if (kv.Length != 2) {
                    continue;
                }
                // int.TryParse on the trimmed level skips text and decimals such as 2.5, leaving
                // that id's current value in place. When an id repeats in one list the later entry
                // wins, so "scout:2,scout:5" ends at 5.
                if (int.TryParse(kv[1].Trim(), out var v)) {
                    // Keys are trimmed but not checked against All, so an unknown id is stored and
                    // only matters if some RavenAbility carries that id. A level of 0 becomes 1
                    // and 12 becomes 7. Ids that UnlockLevel resolves before reaching the table
                    // (lastchance, bloodfury, dome, ward, anger, lightstep and any Loyal.Is
                    // accepts) do not read what is stored here.
                    Levels[kv[0].Trim()] = Mathf.Clamp(v, 1, 7);
                }
            }
        }

        /// <summary>
        /// Resolves an ability's unlock trust level through a fixed chain in which the earlier
        /// checks win. Null gives 1. Lastchance and bloodfury use StrongUnlock, 4 unless changed.
        /// Dome and ward use their own classes' UnlockLevel, and any ability Loyal.Is accepts uses
        /// Loyal.UnlockLevel. Anger and lightstep use WeakUnlock, 2 unless changed. Every other id
        /// reads the Levels table and falls back to 1 when the id is absent.
        /// </summary>
        internal static int UnlockLevel(RavenAbility a) {
            return a == null
                ? 1
                : (a.Id == "lastchance" || a.Id == "bloodfury"
                    ? StrongUnlock
                    : a.Id == "dome"
                        ? Dome.UnlockLevel
                        : a.Id == "ward"
                            ? Ward.UnlockLevel
                            : Loyal.Is(a)
                                ? Loyal.UnlockLevel
                                : a.Id == "anger" || a.Id == "lightstep" ? WeakUnlock : Levels.TryGetValue(a.Id, out var v) ? v : 1);
        }

        /// <summary>
        /// Hidden until its trust level is reached. The floor of 1 keeps the level-one abilities visible at the start.
        /// </summary>
        internal static bool Shown(RavenAbility a) {
            // Example: at worn trust 0, thought (level 1) is shown because Max(1, 0) = 1, yet
            // Unlocked still reports it locked since 0 < 1. Scout overridden to 3 stays hidden
            // until trust reaches 3. A null ability is reported as hidden.
            return a != null && UnlockLevel(a) <= Mathf.Max(1, Trust.LevelWorn(a.Munin));
        }

        internal static bool Unlocked(RavenAbility a) {
            // Compares the raw worn trust level of the raven named by the ability's Munin flag,
            // without the floor that Shown applies, so a visible level-one ability can still be
            // locked at trust 0.
            return Trust.LevelWorn(a.Munin) >= UnlockLevel(a);
        }

        /// <summary>Greyed note naming the trust level the ability unlocks at.</summary>
        internal static string LockedText(RavenAbility a) {
            // The number comes from UnlockLevel, so it follows SetLevels overrides and the tunable
            // fields checked there.
            return Lang.F("<color=#9a9a9a>відкриється на {0}-му рівні довіри</color>", UnlockLevel(a));
        }

        /// <summary>The readiness line for a passive, or its lock note while it is still locked.</summary>
        internal static string PassiveReady(RavenAbility a) {
            // A locked passive shows the same lock note as an active ability instead of any
            // readiness state.
            if (!Unlocked(a)) {
                return LockedText(a);
            }
            // Lastchance and bloodfury report through their own classes. The two loyalty entries
            // share Loyal.ReadyText and pass true only for mloyal. Every other id, which covers
            // anger and lightstep, falls through to WeakPassive with the ability's Munin flag.
            return a.Id switch { "lastchance" => LastChance.ReadyText(), "bloodfury" => BloodFury.ReadyText(), "hloyal" or "mloyal" => Loyal.ReadyText(a.Id == "mloyal"), _ => WeakPassive.ReadyText(a.Munin) };
        }

        /// <summary>
        /// Linear scan in table order using string equality, which is ordinal and case-sensitive.
        /// It returns the first matching entry, or null when no entry has that id, including when
        /// the id is null.
        /// </summary>
        internal static RavenAbility Find(string id) {
            foreach (var a in All) {
                if (a.Id == id) {
                    return a;
                }
            }
            return null;
        }

        internal static bool Stub(RavenAbility a) {
            return false;
        }

        /// <summary>
        /// Any positive remainder shows the red resting line with a Clock countdown; zero or
        /// negative shows the supplied ready text in gold. Example: 75.2 seconds left rounds up to
        /// 76 and reads as 1:16.
        /// </summary>
        internal static string ReadyMark(float secondsLeft, string ready) {
            return secondsLeft > 0f ? Lang.F("<color=#FF5A5A><b>відпочиває {0}</b></color>", Clock(secondsLeft)) : "<color=#FFD54F><b>" + ready + "</b></color>";
        }

        /// <summary>
        /// Rounds to the nearest whole number with Mathf.RoundToInt, which sends exact halves to
        /// the even neighbour, so 2.5 gives "2" and 3.5 gives "4". The light entry passes
        /// RangeMultiplier × 100 − 100 through it, so a multiplier of 1.5 reads as 50.
        /// </summary>
        internal static string R(float v) {
            return Mathf.RoundToInt(v).ToString();
        }

        internal static string Clock(float seconds) {
            // Rounds up and floors at 1, so a remainder of 0.3 shows 0:01 instead of 0:00, and so
            // does any zero or negative input.
            var s = Mathf.Max(1, Mathf.CeilToInt(seconds));
            // Below an hour the format is minutes:seconds, and the minutes can reach 59 (3599
            // gives 59:59). From 3600 on it switches to hours:minutes:seconds, so 3725 gives
            // 1:02:05.
            return s < 3600 ? s / 60 + ":" + (s % 60).ToString("00") : s / 3600 + ":" + (s / 60 % 60).ToString("00") + ":" + (s % 60).ToString("00");
        }

        internal static string Span(float seconds) {
            // Zero or negative durations read as the word for instant rather than as a number,
            // which is what the passive descriptions show for a zero duration.
            if (seconds <= 0f) {
                return Lang.T("миттєво");
            }
            // Subtracting 0.01 before rounding up absorbs float error just above a whole second,
            // so 60.004 becomes 60 and prints as whole minutes instead of 61 seconds. Values
            // between 0 and 0.01 round to 0, and the floor of 1 keeps them at one second.
            var s = Mathf.Max(1, Mathf.CeilToInt(seconds - 0.01f));
            // Under a minute only seconds are printed (45.5 gives 46). Whole minutes print minutes
            // only (120 gives 2). Anything else prints both parts, so 90 gives 1 minute 30
            // seconds.
            return s < 60
                ? Lang.F("{0} с", s)
                : s % 60 == 0 ? Lang.F("{0} хв", s / 60) : Lang.F("{0} хв {1} с", s / 60, s % 60);
        }
    }
}
