/*
 * Keeps the fixed table of raven skills and passive effects, works out when each one opens, and
 * formats the numbers, times and lock notes that appear in their descriptions. Each entry holds
 * lambdas for its description, cost, cooldown and duration, so every call reads the current trust,
 * worn item and tuning values. The static constructor runs once and wraps every cost, and every
 * passive cooldown, in multipliers. UnlockLevel checks special cases by id first and then the
 * Levels table, which SetLevels rebuilds. Shown, Unlocked and LockedText compare that level with
 * the trust of one raven, or with the lower trust of the two for shared skills. The rest turns
 * seconds and counts into clock text, short spans and Ukrainian number words.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    // Every raven skill and passive effect: its wording, cost, cooldown and duration.
    internal static class RavenAbilities
    {
        /// <summary>
        /// Each description, cost, cooldown and duration is a lambda, so it reads live values when
        /// the menu asks for it and not when the array is built. The pwhirl description calls
        /// Find("pwhirl") inside such a lambda. It therefore runs only after All is assigned, and
        /// Find sees the full array rather than null. Entries marked { Pair = true } are shared
        /// skills: LevelOf gates them on the lower of the two ravens' trust levels. Find scans this
        /// array in order, so if an id appeared twice only the first entry would be found.
        /// </summary>
        internal static readonly RavenAbility[] All = new[]
        {
            new RavenAbility("thought", false, 1, Lang.K("Думка Хугіна"), Lang.K("Хугін усе бачить і має що сказати."),
                () => Lang.T("Спитай — і Хугін розкаже, що бачив: бої, знахідки, рани, ворогів поруч. У тиші згадає щось із вашої дороги. Наведи приціл на гравця — думка буде про нього, а його ворон може відповісти."),
                () => Power.ThoughtCost, () => RavenSkills.CooldownSeconds("thought"), () => 0f),
            new RavenAbility("scout", false, 2, Lang.K("Розвідка"), Lang.K("Мапа відкривається довкола, вороги позначаються на мапі."),
                () => Lang.F("Хугін облітає край: мапа відкривається на {0} м. Через {1} с він вертається й позначає ворогів ближче {2} м (на {3} с, боси блимають), руду ближче {4} м (на {5} хв, лише там, де бос краю вже переможений) і входи під землю.",
                    R(RavenSkills.RevealRadius()), R(RavenSkills.ScoutAwaySeconds), R(RavenSkills.ScoutEnemyRadius), R(RavenSkills.ScoutSeconds), R(RavenSkills.ScoutOreRadius), R(RavenSkills.ScoutOreMinutes)),
                () => Power.ScoutCost, () => RavenSkills.CooldownSeconds("scout"), () => RavenSkills.ScoutSeconds),
            new RavenAbility("light", false, 3, Lang.K("Світло Хугіна"), Lang.K("Над головою світляк, світить ширше за смолоскип."),
                () => Lang.F("Над головою світляк: світить на {0}% ширше за смолоскип. Туман Туманних земель не розганяє. Натисни ще раз — згасне.",
                    R(RavenLight.RangeMultiplier * 100f - 100f)),
                () => Power.LightCost, () => RavenSkills.CooldownSeconds("light"), () => RavenLight.Duration()),
            new RavenAbility("leap", false, 4, Lang.K("Злет Хугіна"), Lang.K("Підкидає високо вгору; поки діє, кожен стрибок такий, а падіння не шкодить."),
                () => Lang.F("Підкидає на {0} м угору, а з розбігу — дугою на ~{1} м уперед; у повітрі кермуєш. Поки діє, кожен стрибок такий самий, а падіння не шкодить. Скінчиться в повітрі — приземлення болітиме.",
                    R(Leap.HeightNow()), R(Leap.ForwardNow())),
                () => Power.LeapCost, () => RavenSkills.CooldownSeconds("leap"), () => Leap.Duration()),
            new RavenAbility("shadow", false, 5, Lang.K("Тінь"), Lang.K("Монстри тебе не бачать і не чують; підкрадись і вдар зі спини."),
                () => Lang.F("Монстри не бачать і не чують тебе{0}, погоня губить слід. Тінь знімає лише удар, постріл чи закляття, і перший удар із тіні — ×{1} шкоди{2}.{3}",
                    Shadow.FoolsBosses ? "" : Lang.T(" (боси бачать)"), Shadow.StrikeNow().ToString("0.#"),
                    Shadow.Stun ? Lang.T(" і ворог приголомшений") : "",
                    Power.Pov ? Lang.T(" Бонуси PoV до скритної атаки — зверху.") : ""),
                () => Power.ShadowCost, () => RavenSkills.CooldownSeconds("shadow"), () => Shadow.Duration()),
            new RavenAbility("dome", false, 6, Lang.K("Під крилом"), Lang.K("Хугін накриває тебе куполом: монстри кружляють біля краю, а всередині ніхто нікого не ранить."),
                () => Lang.F("Довкола тебе на {0} м купол із рун. Монстри кружляють біля краю й не заходять; усередині ніхто нікого не ранить — ні ззовні, ні звідти. Дощ і вітер лишаються зовні (холод — ні), вогнище всередині гріє, як у хаті. Бос заходить і ламає купол за {1}. Під землею не розкривається. Зникне — монстри кинуться, будь напоготові.",
                    R(Dome.Radius), Lang.N(Dome.BossBlows, "удар|удари|ударів")),
                () => Power.DomeCost, () => RavenSkills.CooldownSeconds("dome"), () => Dome.Duration()),
            new RavenAbility("hstrike", false, 7, Lang.K("Удар в очі"), Lang.K("Хугін злітає туди, куди ти дивишся, і влучно дзьобає ворога."),
                () => Lang.F("Хугін летить до цілі в прицілі (до {0} м; нема — до найближчої) і дзьобає: {1} колючої шкоди, крит ×2 — {2}% (хто тебе не помітив — завжди); може дзьобнути двічі. Ціль сліпне на {3} с (бос — {4} с) і губить погоню, доки її не вдарять. Б'є монстрів і дичину, не приручених. Боса — не більше {5}% здоров'я за виліт. Не знайшов цілі — пів сили назад і пауза вдвічі коротша. Сила росте з вишколом, довірою, перемогами над босами й ситістю; прийоми — у вкладці «Розвиток».",
                    R(StrikeRange(false)), R(StrikeBlow(false)), R(Strike.CritChance(false, Trust.Worn(false))),
                    R(Marks.BlindSeconds), Marks.BlindBossSeconds.ToString("0.#"), R(Strike.BossCapHugin * 100f)),
                () => Strike.CostOf(false, Trust.Worn(false)), () => RavenSkills.CooldownSeconds("hstrike"), () => 0f),
            new RavenAbility("mstrike", true, 7, Lang.K("Кігті"), Lang.K("Мунін летить туди, куди ти дивишся, і рве кігтями до трьох ворогів."),
                () => Lang.F("Мунін летить до цілі в прицілі (до {0} м; нема — до найближчої) і рве кігтями: {1} рублячої шкоди, першу ціль — до трьох разів, ще двох поруч зачепить по дорозі. Крит ×2 — {2}% (хто тебе не помітив — завжди). Рвана рана на {3} с (бос — {4} с): кровить ще на {5}% від удару й кульгає на {6}% повільніше. Не б'є приручених. Боса — не більше {7}% здоров'я за виліт. Не знайшов цілі — пів сили назад і пауза вдвічі коротша. Сила росте з вишколом, довірою, перемогами над босами й ситістю; прийоми — у вкладці «Розвиток».",
                    R(StrikeRange(true)), R(StrikeBlow(true)), R(Strike.CritChance(true, Trust.Worn(true))),
                    R(Marks.WoundSeconds), Marks.WoundBossSeconds.ToString("0.#"), R(Marks.BleedShare * 100f), R(Marks.Slow * 100f), R(Strike.BossCapMunin * 100f)),
                () => Strike.CostOf(true, Trust.Worn(true)), () => RavenSkills.CooldownSeconds("mstrike"), () => 0f),
            new RavenAbility("anger", true, 0, Lang.K("Злість (пасивний ефект)"), Lang.K("коли тебе вдарили, Мунін злиться, і ти якийсь час б'єш сильніше."),
                () => Lang.F("Коли тебе вдарили, Мунін злиться: {0} ти б'єш на {1}% сильніше. Не частіше ніж раз на {2}.",
                    Span(WeakPassive.SecondsOf(true)), R(WeakPassive.PercentOf(true)), Span(WeakPassive.CooldownOf(true))),
                () => WeakPassive.Cost, () => WeakPassive.CooldownOf(true), () => WeakPassive.SecondsOf(true)),
            new RavenAbility("bloodfury", true, 0, Lang.K("Кривава лють (пасивний ефект)"), Lang.K("коли здоров'я падає нижче 30%, Мунін шаленіє, і ти б'єш сильніше й швидше."),
                () => Lang.F("Коли здоров'я нижче {0}%, Мунін шаленіє: {1} с ти б'єш на {2}% сильніше й на {3}% швидше (з Люттю — ще швидше).",
                    R(BloodFury.Threshold * 100f), R(BloodFury.Duration()), R(BloodFury.DamageNow()), R(BloodFury.SpeedNow())),
                () => BloodFury.Cost, () => BloodFury.Cooldown(), () => BloodFury.Duration()),
            new RavenAbility("mthought", true, 6, Lang.K("Думка Муніна"), Lang.K("Мунін усе бачить і все пам'ятає."),
                () => Lang.T("Спитай, якщо не боїшся відповіді: Мунін пам'ятає кожну твою дурницю, рану й ворога поруч. У тиші нагадає щось зі спільного минулого — не завжди приємне. Наведи приціл на гравця — Мунін пройдеться по ньому, а його ворон може огризнутися."),
                () => Power.MuninThoughtCost, () => RavenSkills.CooldownSeconds("mthought"), () => 0f),
            new RavenAbility("lightstep", false, 0, Lang.K("Легкий крок (пасивний ефект)"), Lang.K("коли біжиш і поруч нема ворогів, витривалість якийсь час відновлюється швидше."),
                () => Lang.F("Коли біжиш і ворогів поруч нема, Хугін веде ритм: {0} витривалість відновлюється на {1}% швидше. Не частіше ніж раз на {2}.",
                    Span(WeakPassive.SecondsOf(false)), R(WeakPassive.PercentOf(false)), Span(WeakPassive.CooldownOf(false))),
                () => WeakPassive.Cost, () => WeakPassive.CooldownOf(false), () => WeakPassive.SecondsOf(false)),
            new RavenAbility("lastchance", false, 0, Lang.K("Останній шанс (пасивний ефект)"), Lang.K("Хугін рятує від смертельного удару — лишається 1 здоров'я і кілька секунд невразливості, щоб утекти."),
                () => Lang.F("Удар, що мав би вбити, — зброя, падіння, отрута чи вогонь, — лишає тобі 1 здоров'я, і {0} с ніщо не ранить: час утекти.",
                    R(LastChance.Safe())),
                () => LastChance.Cost, () => LastChance.Cooldown(), () => 0f),
            new RavenAbility("hloyal", false, 0, Lang.K("Вірність (пасивний ефект)"), Lang.K("коли ти гинеш, Хугін може не піти в могилу й лишитися на плечі."),
                () => Lang.F("Коли ти гинеш, Хугін із шансом {0}% не йде в могилу: лишається на плечі й зустрічає тебе після відродження. Не діє, поки він відлетів.",
                    R(Loyal.ChanceOf(Trust.Worn(false)) * 100f)),
                () => 0f, () => 0f, () => 0f),
            new RavenAbility("mloyal", true, 0, Lang.K("Впертість (пасивний ефект)"), Lang.K("коли ти гинеш, Мунін може вчепитися в плече й не піти в могилу."),
                () => Lang.F("Коли ти гинеш, Мунін із шансом {0}% вчіплюється в плече й не йде в могилу — а після відродження все тобі пригадає. Не діє, поки він відлетів.",
                    R(Loyal.ChanceOf(Trust.Worn(true)) * 100f)),
                () => 0f, () => 0f, () => 0f),
            new RavenAbility("mrevenge", true, 0, Lang.K("Кровна помста (пасивний ефект)"), Lang.K("Мунін позначає того, хто тебе вбив: помстися вчасно — і він поверне навички, втрачені через смерть."),
                () => Lang.F("Коли тебе вбивають, Мунін позначає вбивцю — звіра, боса чи гравця. Убий його за {0}, будучи ближче {1} м (добити може й друг), — і він поверне навички й довіру, забрані смертю. По міченому б'єш на {2}% сильніше, а руни над ним і мапа показують, де він. Зник — мітку бере такий самий звір поруч. Мунін має бути на плечі, коли ти гинеш.",
                    Span(BloodRevenge.WindowMinutes(Trust.Worn(true)) * 60f), R(BloodRevenge.NearRange),
                    R(BloodRevenge.DamageFor(BloodRevenge.WindowMinutes(Trust.Worn(true))))),
                () => 0f, () => 0f, () => 0f),
            new RavenAbility("homen", false, 0, Lang.K("Віщування (пасивний ефект)"), Lang.K("Деколи вранці Хугін каже, що несе день: набіг, погоду, недобрий знак; набіг можна відвести або накликати."),
                () => Lang.F("Деякими ранками ({0}%) Хугін віщує день: чи буде набіг до наступного ранку і яка погода. Набіг можна відвести на добу (−{1} сили, раз на {2}; тоді прийде напевно й злішим) або накликати зараз біля бази. Недобрий знак: загинеш до ранку — ворони втратять менше довіри. Інколи ({3}%) ще й дар до ранку: +{4} здоров'я, витривалості чи ейтиру. У морі попереджає про зміну вітру й змія. Набіги — лише якщо RavenWatch стоїть і на сервері.",
                    R(Omen.ChanceNow()), R(Omen.TurnCost()),
                    Span(Omen.DeflectDays * (EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800f)),
                    R(Omen.BoonChance), R(Omen.BoonAmount)),
                () => 0f, () => 0f, () => 0f),
            new RavenAbility("mtame", true, 14, Lang.K("Приборкання"), Lang.K("Мунін сідає на голову дикій тварині й ламає її норов: приручення йде набагато швидше."),
                () => Lang.F("Наведи приціл на дику тварину (до {0} м) — Мунін сідає їй на голову й ламає норов: {1} приручення йде в {2} швидше, і вона ні на кого не кидається. Годувати однаково треба. Поки він там, інші його дари недоступні; натисни ще раз — повернеться.",
                    R(Tame.Range), Span(Tame.Duration()), Tame.Times()),
                () => Tame.Cost, () => RavenSkills.CooldownSeconds("mtame"), () => Tame.Duration()),
            new RavenAbility("scream", true, 2, Lang.K("Крик"), Lang.K("Вороги поруч втрачають рівновагу й тікають."),
                () => Lang.F("Мунін кричить так, що вороги ближче {0} м втрачають рівновагу й {1} с тікають від тебе. Боси лише втрачають рівновагу.", R(RavenSkills.ScreamRadius), R(Fear.ScreamSeconds())),
                () => Power.ScreamCost, () => RavenSkills.CooldownSeconds("scream"), () => 0f),
            new RavenAbility("fury", true, 3, Lang.K("Лють"), Lang.K("Удари, натяг лука, перезарядка арбалета й каст посохів швидші на якийсь час."),
                () => Lang.F("Удари, натяг лука, перезарядка арбалета й каст посохів на {0}% швидші. Силу боса не витрачає.", R(Fury.Percent())),
                () => Power.FuryCost, () => RavenSkills.CooldownSeconds("fury"), () => Fury.Duration()),
            new RavenAbility("wings", true, 4, Lang.K("Попутний вітер"), Lang.K("Бігаєш швидше на якийсь час."),
                () => Lang.F("+{0}% до швидкості руху, а біг коштує на {1}% менше витривалості.", R(Wings.SpeedNow()), R(Wings.RunStaminaPercent)),
                () => Power.WingsCost, () => RavenSkills.CooldownSeconds("wings"), () => Wings.Duration()),
            new RavenAbility("heal", true, 5, Lang.K("Зцілення Муніна"), Lang.K("Як випита медовуха: здоров'я відновлюється до повного, і ані краплі понад."),
                () => Lang.T("Як медовуха: здоров'я поступово відновлюється до повного, навіть якщо тебе ранять. Перезарядку з медовухами не ділить."),
                () => Power.HealCost, () => RavenSkills.CooldownSeconds("heal"), () => RavenHeal.Seconds),
            new RavenAbility("ward", true, 9, Lang.K("Заслона Муніна"), Lang.K("Перед тобою стіна з рун: вона приймає на себе удар спереду, хоч який сильний."),
                () => Lang.F("Перед тобою на {0} півколо рун. Удар спереду воно бере цілком — ні шкоди, ні відкидання, ні оглушення, а хто бив, сам оглушується. Тримає удари монстрів і босів, стріли й закляття (гравців — у PvP); отрута, вогонь, падіння й удар у спину проходять. Витримує {1} (знаки над заслоною); слабкі удари (до {2}% твого здоров'я) бере, не витрачаючи заряду. Вдале парирування заряду не забирає. Діє й під куполом.",
                    Span(Ward.Duration()), Lang.N(Ward.BlowsAt(Trust.LevelWorn(true)), "удар|удари|ударів"), R(Ward.FreeShare * 100f)),
                () => Power.WardCost, () => RavenSkills.CooldownSeconds("ward"), () => Ward.Duration()),
            new RavenAbility("hdecoy", false, 10, Lang.K("Обманка"), Lang.K("Хугін кружляє над ворогом і дражнить його: той б'ється лише з вороном."),
                () => Lang.F("Хугін кружляє над ворогом у прицілі (до {0} м) і дражнить: {1} той б'ється лише з вороном і нікого не ранить. Після {2} ударів гравців розкусить обманку.{3} Наприкінці обдурені {4} с стоять приголомшені. Боси не купуються. Натисни ще раз — Хугін повернеться.",
                    R(Decoy.Range), Span(Decoy.Duration()), Decoy.HitsToBreak,
                    Trust.LevelWorn(false) >= Decoy.GangTwoAt ? Lang.T(" Заодно дурить ще двох ворогів поруч.")
                        : Trust.LevelWorn(false) >= Decoy.GangOneAt ? Lang.T(" Заодно дурить ще одного ворога поруч.") : "",
                    R(Decoy.StunSeconds)),
                () => Power.DecoyCost, () => RavenSkills.CooldownSeconds("hdecoy"), () => Decoy.Duration()),
            new RavenAbility("hflight", false, 8, Lang.K("Крила Одіна"), Lang.K("Великий дар Хугіна: ти летиш, а обидва ворони — за твоєю спиною."),
                () => Lang.F("Ти летиш {0}: W — куди дивиться камера, A/D — убік, Пробіл — угору, присісти — униз; без клавіш висиш. Не вище {1} м над землею. Ворони летять за спиною й б'ють, а зброєю атакувати не можна; купол, розвідка й злет недоступні. Присядеш біля землі — станеш на ноги, Пробіл — знову в небо. Кінець чи ще раз дар — плавно опустишся без шкоди. Не злітає під землею, під дахом, з води, верхи й з перевантаженням.",
                    Span(OdinWings.Duration()), R(OdinWings.MaxHeight)),
                () => Power.FlightCost, () => RavenSkills.CooldownSeconds("hflight"), () => OdinWings.Duration()),
            new RavenAbility("mberserk", true, 8, Lang.K("Звір Муніна"), Lang.K("Мунін будить у тобі звіра: удвічі більш{ий|а}, сильніш{ий|а} і міцніш{ий|а}. Потім — втома."),
                () => Lang.F("Ти виростаєш у {0}× — справжнім тілом, тож у тісному можна застрягти. {1}: +{2}% шкоди, +{3}% броні, тебе не оглушити й не відкинути, удар ногою відкидає на {5}% далі. Додається до Злості й Кривавої люті; з Люттю й Крилами Одіна не працює. Не в підземеллях. <color=#FF8A7A>Потім {4} витривалість відновлюється вдвічі повільніше.</color>",
                    Beast.Size.ToString("0.#"), Span(Beast.Duration()), R(Beast.DamagePercent), R(Beast.ArmorPercent),
                    Span(Beast.TiredSeconds), R((Beast.KickPush - 1f) * 100f)),
                () => Power.BeastCost, () => RavenSkills.CooldownSeconds("mberserk"), () => Beast.Duration()),
            new RavenAbility("pload", false, 11, Lang.K("Подвійна ноша"), Lang.K("Обидва ворони підхоплюють частину вантажу й летять поруч."),
                () => Lang.F("{0} ворони несуть частину ноші: +{1} ваги, а падіння з висоти ранить на {2} менше. Поки тягнуть, їхні дари не працюють. Натисни ще раз — кинуть раніше. Платять обидва.",
                    Span(Load.Duration()), R(Load.BonusNow()), Mathf.RoundToInt(Load.FallNow() * 100f) + "%"),
                () => Load.Cost, () => RavenSkills.CooldownSeconds("pload"), () => Load.Duration()) { Pair = true },
            new RavenAbility("pclear", false, 12, Lang.K("Розігнати хмари"), Lang.K("Обидва ворони кружляють угорі — і довкола тебе ясно."),
                () => Lang.F("{0} довкола тебе на {1} м ясно: ні дощу, ні снігу, у горах тепліше, туман Туманних земель відступає. Ясне коло йде з тобою. Не діє під землею, під дахом і там, де погоду тримає край. Платять обидва.",
                    Span(ClearSky.Duration()), R(ClearSky.RadiusNow())),
                () => ClearSky.Cost, () => RavenSkills.CooldownSeconds("pclear"), () => ClearSky.Duration()) { Pair = true },
            new RavenAbility("pwhirl", false, 13, Lang.K("Вихор"), Lang.K("Обидва ворони кружляють довкола й без упину б'ють усіх поруч, доки стане сили."),
                () => Lang.F("Ворони кружляють довкола й без упину б'ють кожного ворога ближче {0} м — як «Удар в очі» й «Кігті», з критами й мітками. Кожен удар — {1} сили того, хто б'є (почати — по {3} у кожного); скінчиться в одного — обидва вертаються. Натисни ще раз — повернуться раніше; нікого бити — стихає. Боси — пів шкоди. У залік ідуть лише перші {2} ударів. Під куполом не діє.",
                    R(Whirl.Radius), Whirl.PerBlowNow().ToString("0.#"), Whirl.Counted, Mathf.RoundToInt(PairGifts.CostOf(Find("pwhirl")))),
                () => Whirl.PerBlowNow(), () => RavenSkills.CooldownSeconds("pwhirl"), () => 0f) { Pair = true },
        };

        // Trust levels at which the weak and the strong passive effects open.
        internal static int WeakUnlock = 2;
        /// <summary>
        /// Neither field is readonly, and UnlockLevel reads both on every call, so a change here
        /// takes effect at the next check. WeakUnlock gates anger and lightstep; StrongUnlock gates
        /// lastchance and bloodfury.
        /// </summary>
        internal static int StrongUnlock = 4;

        /// <summary>
        /// Unlock levels for skills that UnlockLevel does not catch by id. Field initializers run
        /// in textual order, so BuiltinLevels on the next line copies this table while it still
        /// holds exactly these values. SetLevels later clears this dictionary and rebuilds it from
        /// that copy.
        /// </summary>
        private static readonly Dictionary<string, int> Levels = new Dictionary<string, int>
        {
            { "thought", 1 }, { "scout", 1 }, { "hstrike", 1 }, { "light", 2 },
            { "hdecoy", 3 }, { "leap", 4 }, { "shadow", 5 }, { "hflight", 6 },
            { "mthought", 1 }, { "mstrike", 1 }, { "scream", 2 }, { "wings", 3 }, { "heal", 4 },
            { "fury", 5 }, { "ward", 4 }, { "mberserk", 6 }, { "mtame", 3 },
            { "pload", 2 }, { "pclear", 3 }, { "pwhirl", 6 },
        };
        // The built-in levels, restored before every list is applied.
        private static readonly Dictionary<string, int> BuiltinLevels = new Dictionary<string, int>(Levels);

        // Ukrainian number words for spoken counts.
        private static readonly string[] UkOnes =
        {
            "", "одну", "дві", "три", "чотири", "п'ять", "шість", "сім", "вісім",
            "дев'ять", "десять", "одинадцять", "дванадцять", "тринадцять", "чотирнадцять",
            "п'ятнадцять", "шістнадцять", "сімнадцять", "вісімнадцять", "дев'ятнадцять",
        };
        /// <summary>
        /// Tens words by tens digit. Slots 0 and 1 stay empty because UkWords takes everything
        /// below 20 straight from UkOnes, so 17 gives "сімнадцять" and never a tens word. UkOnes
        /// also begins with an empty slot, and its "одну" is the form used inside compounds, as in
        /// 21 giving "двадцять одну".
        /// </summary>
        private static readonly string[] UkTens =
        {
            "", "", "двадцять", "тридцять", "сорок", "п'ятдесят", "шістдесят",
            "сімдесят", "вісімдесят", "дев'яносто",
        };
        /// <summary>
        /// Hundreds words by hundreds digit, 1–9. Slot 0 is never read, because UkWords enters this
        /// branch only for n of 100 or more.
        /// </summary>
        private static readonly string[] UkHundreds =
        {
            "", "сто", "двісті", "триста", "чотириста", "п'ятсот", "шістсот", "сімсот", "вісімсот", "дев'ятсот",
        };

        // Every cost follows the raven's satiety and the gift upgrades; a passive effect's
        // cooldown follows the gift upgrades too.
        static RavenAbilities()
        {
            // This body runs once, before the class is first used, so each delegate is wrapped
            // exactly once and the multipliers are never applied twice.
            foreach (RavenAbility a in All)
            {
                // The original delegates are copied into locals before a.Cost and a.Cooldown are
                // replaced. If the new lambda called a.Cost, it would call itself and recurse
                // without end. The closures also keep their own copies of the Munin flag and the
                // id, so they do not depend on a.
                Func<float> plain = a.Cost;
                Func<float> plainWait = a.Cooldown;
                bool munin = a.Munin;
                string id = a.Id;
                // The final cost is the base cost times both multipliers. For example, a base of
                // 10 with a satiety factor of 0.8 and an upgrade factor of 1.25 gives 10 × 0.8 ×
                // 1.25 = 10.
                a.Cost = () => plain() * Satiety.CostMul(munin) * GiftUp.CostMul(id);
                // Only passive cooldowns get the upgrade multiplier. Active skills keep the
                // cooldown delegate they were built with.
                if (a.Passive)
                {
                    a.Cooldown = () => plainWait() * GiftUp.CooldownMul(id);
                }
            }
        }

        /// <summary>
        /// Reach of the strike for the given raven. With no worn item it uses the flat
        /// Strike.Range; otherwise it uses the range computed from the worn item.
        /// </summary>
        private static float StrikeRange(bool munin)
        {
            ItemDrop.ItemData worn = Trust.Worn(munin);
            return worn == null ? Strike.Range : Strike.RangeOf(worn);
        }

        /// <summary>
        /// Damage of one strike shown in the description. With nothing worn it uses the raven's
        /// base value with a null item; otherwise Strike.Blow computes it from the worn item.
        /// </summary>
        private static float StrikeBlow(bool munin)
        {
            ItemDrop.ItemData worn = Trust.Worn(munin);
            return worn == null ? Strike.BaseOf(munin, null) : Strike.Blow(munin, worn);
        }

        /// <summary>
        /// Returns false for any argument, null included; the parameter is never read.
        /// </summary>
        internal static bool Stub(RavenAbility a) { return false; }

        // Resets to the built-in levels, then applies "id:level" pairs separated by commas.
        // Pairs that cannot be read are skipped; levels are clamped to 1–7.
        internal static void SetLevels(string list)
        {
            // Clearing and refilling from BuiltinLevels before parsing means overrides from an
            // earlier list never outlive a new call. A null or empty list simply restores the
            // built-in levels.
            Levels.Clear();
            foreach (KeyValuePair<string, int> first in BuiltinLevels)
            {
                Levels[first.Key] = first.Value;
            }
            if (string.IsNullOrEmpty(list))
            {
                return;
            }
            // For example, "leap:2, shadow : 9,bad,a:b:3" sets leap to 2 and shadow to 7 (clamped
            // from 9). "bad" and "a:b:3" are skipped because they do not split into exactly two
            // parts. Unknown ids are stored as well, and when an id repeats, the later pair wins.
            foreach (string pair in list.Split(','))
            {
                string[] apart = pair.Split(':');
                int from;
                if (apart.Length == 2 && int.TryParse(apart[1].Trim(), out from))
                {
                    Levels[apart[0].Trim()] = Mathf.Clamp(from, 1, 7);
                }
            }
        }

        /// <summary>
        /// Cases are checked in order and return early. Every id caught here ignores whatever the
        /// Levels table holds, so SetLevels cannot move those skills. Null returns 1, and an id
        /// found neither here nor in the table also opens at level 1.
        /// </summary>
        internal static int UnlockLevel(RavenAbility a)
        {
            if (a == null)
            {
                return 1;
            }
            if (a.Id == "lastchance" || a.Id == "bloodfury")
            {
                return StrongUnlock;
            }
            if (BloodRevenge.Is(a))
            {
                return BloodRevenge.UnlockLevel;
            }
            if (Omen.Is(a))
            {
                return Omen.UnlockLevel;
            }
            if (a.Id == "dome")
            {
                return Dome.UnlockLevel;
            }
            if (a.Id == "ward")
            {
                return Ward.UnlockLevel;
            }
            if (Loyal.Is(a))
            {
                return Loyal.UnlockLevel;
            }
            if (a.Id == "anger" || a.Id == "lightstep")
            {
                return WeakUnlock;
            }
            int level;
            return Levels.TryGetValue(a.Id, out level) ? level : 1;
        }

        // Whether the skill appears at all.
        internal static bool Shown(RavenAbility a)
        {
            // Max(1, …) makes a trust level of 0 count as 1 for display. At trust 0, a level-1
            // skill is therefore shown, while Unlocked (which compares the raw level) still
            // reports it locked, so LockedText is what appears on its row.
            return a != null && UnlockLevel(a) <= Mathf.Max(1, LevelOf(a));
        }

        // Whether it can be used. A shared one waits until both ravens are there.
        internal static bool Unlocked(RavenAbility a)
        {
            // Unlike Shown, there is no null check here. LevelOf reads a.Pair, so the argument
            // must not be null.
            return LevelOf(a) >= UnlockLevel(a);
        }

        private static int LevelOf(RavenAbility a)
        {
            if (a.Pair)
            {
                // Shared skills follow the weaker raven. For example, with Hugin at trust 5 and
                // Munin at 3, the shared level is 3, so pwhirl (level 6) stays locked until both
                // reach 6.
                return Mathf.Min(Trust.LevelWorn(false), Trust.LevelWorn(true));
            }
            return Trust.LevelWorn(a.Munin);
        }

        // The greyed line shown while the skill is still locked.
        internal static string LockedText(RavenAbility a)
        {
            // The unlock level comes from UnlockLevel. Shared skills get the wording that names
            // both ravens, because LevelOf takes the lower of the two trust levels for them.
            if (!a.Pair)
            {
                return Lang.F("<color=#9a9a9a>відкриється на {0}-му рівні довіри</color>", UnlockLevel(a));
            }
            return Lang.F("<color=#9a9a9a>відкриється, коли обидва ворони будуть на {0}-му рівні довіри</color>", UnlockLevel(a));
        }

        // How a passive effect reads on its row: the lock line, or its own status.
        internal static string PassiveReady(RavenAbility a)
        {
            // The lock line is checked first, so no status text from the effect classes appears
            // until the effect is usable. After that, the text is dispatched by id. Any id not
            // matched below, such as anger or lightstep, falls through to WeakPassive, with
            // a.Munin picking which raven's state it reads.
            if (!Unlocked(a))
            {
                return LockedText(a);
            }
            if (a.Id == "lastchance")
            {
                return LastChance.ReadyText();
            }
            if (a.Id == "bloodfury")
            {
                return BloodFury.ReadyText();
            }
            if (a.Id == "hloyal" || a.Id == "mloyal")
            {
                return Loyal.ReadyText(a.Id == "mloyal");
            }
            if (a.Id == "mrevenge")
            {
                return BloodRevenge.ReadyText();
            }
            if (a.Id == "homen")
            {
                return Omen.ReadyText();
            }
            return WeakPassive.ReadyText(a.Munin);
        }

        /// <summary>
        /// Null gives false; otherwise the result comes from the Is checks of Loyal, BloodRevenge
        /// and Omen. In the table, the entries for hloyal, mloyal, mrevenge and homen are built
        /// with zero cost, cooldown and duration.
        /// </summary>
        internal static bool Free(RavenAbility a)
        {
            return a != null && (Loyal.Is(a) || BloodRevenge.Is(a) || Omen.Is(a));
        }

        /// <summary>
        /// Linear scan of All by exact, case-sensitive id. It returns null when nothing matches, so
        /// callers must expect a missing entry.
        /// </summary>
        internal static RavenAbility Find(string id)
        {
            foreach (RavenAbility a in All)
            {
                if (a.Id == id)
                {
                    return a;
                }
            }
            return null;
        }

        // The time left while the skill rests, or its ready word.
        internal static string ReadyMark(float secondsLeft, string ready)
        {
            // Zero or a negative time counts as ready. The ready word is inserted as given, with
            // no translation, while the resting line goes through Lang.F and the clock format.
            if (secondsLeft > 0f)
            {
                return Lang.F("<color=#FF5A5A><b>відпочиває {0}</b></color>", Clock(secondsLeft));
            }
            return "<color=#FFD54F><b>" + ready + "</b></color>";
        }

        /// <summary>
        /// Mathf.RoundToInt rounds halves to the even neighbour, so 2.5 gives "2" and 3.5 gives
        /// "4"; other values round to the nearest whole number.
        /// </summary>
        internal static string R(float v)
        {
            return Mathf.RoundToInt(v).ToString();
        }

        // MM:SS under an hour, H:MM:SS after.
        internal static string Clock(float seconds)
        {
            // The value is rounded up and never goes below 1, so 59.2 gives "1:00", and zero or a
            // negative value gives "0:01". Minutes are not padded below an hour (125 gives
            // "2:05"), while 3725 gives "1:02:05".
            int whole = Mathf.Max(1, Mathf.CeilToInt(seconds));
            if (whole < 3600)
            {
                return (whole / 60) + ":" + (whole % 60).ToString("00");
            }
            return (whole / 3600) + ":" + ((whole / 60) % 60).ToString("00") + ":" + (whole % 60).ToString("00");
        }

        // A span of time in words: «дві хвилини й тридцять секунд».
        // Past ten minutes it is rounded up to whole minutes.
        internal static string SpokenSpan(float seconds)
        {
            // Subtracting 0.01 before rounding up stops float noise from adding a second, so
            // 60.004 gives 60 rather than 61. The result is never below 1.
            int whole = Mathf.Max(1, Mathf.CeilToInt(seconds - 0.01f));
            if (whole >= 600)
            {
                // From ten minutes on, the value is rounded up to whole minutes, so the seconds
                // part becomes 0 and is dropped. For example, 601 becomes 660, read as eleven
                // minutes.
                whole = Mathf.CeilToInt(whole / 60f) * 60;
            }
            int minutes = whole / 60;
            int secs = whole % 60;
            // Only the Ukrainian phrase language gets spelled-out numbers. Other languages pass
            // the count to Lang.N with an empty forms string.
            bool counted = Lang.PhraseLanguage == "Ukrainian";
            string m = minutes > 0 ? (counted ? Counted(minutes, "хвилину|хвилини|хвилин") : Lang.N(minutes, "")) : null;
            string s = secs > 0 ? (counted ? Counted(secs, "секунду|секунди|секунд") : Lang.N(secs, "")) : null;
            // When only one part is non-zero it is returned alone, with no connector. For example,
            // 45 gives just the seconds phrase.
            if (m == null)
            {
                return s;
            }
            if (s == null)
            {
                return m;
            }
            if (!counted)
            {
                return Lang.F("{0} і {1}", m, s);
            }
            // Ukrainian keeps the і/й euphony.
            return m + (m.EndsWith("н") ? " і " : " й ") + s;
        }

        // The count with its noun: «одна хвилина», «дві хвилини», «п'ять хвилин».
        private static string Counted(int n, string forms)
        {
            // Lang.P picks one of the three "|"-separated forms for n. For n of exactly 1 only
            // that noun is returned, with no number word in front.
            string noun = Lang.P(n, forms);
            return n == 1 ? noun : UkWords(n) + " " + noun;
        }

        // A count below a thousand as Ukrainian words; anything else keeps its digits.
        private static string UkWords(int n)
        {
            // Zero, negative numbers and anything from 1000 up keep their digits in the invariant
            // culture.
            if (n <= 0 || n >= 1000)
            {
                return n.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            List<string> parts = new List<string>();
            // Digits are taken from the top down, and each one found adds a word. For example, 245
            // gives "двісті", then "сорок", then "п'ять". 115 gives "сто п'ятнадцять", because the
            // remaining 15 is below 20 and comes from UkOnes. 200 gives just "двісті".
            if (n >= 100)
            {
                parts.Add(UkHundreds[n / 100]);
                n %= 100;
            }
            if (n >= 20)
            {
                parts.Add(UkTens[n / 10]);
                n %= 10;
            }
            if (n > 0)
            {
                parts.Add(UkOnes[n]);
            }
            return string.Join(" ", parts.ToArray());
        }

        // A whole count in words for Ukrainian, digits otherwise.
        internal static string SpokenCount(int n)
        {
            // Outside Ukrainian the count keeps invariant-culture digits. Inside it, the same
            // limits as UkWords apply, so 0 or 1500 still come back as digits.
            if (Lang.PhraseLanguage != "Ukrainian")
            {
                return n.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            return UkWords(n);
        }

        // A short span of time: «45 с», «2 хв», «2 хв 30 с». Rounded up.
        internal static string Span(float seconds)
        {
            // Zero or a negative value reads as "миттєво". Everything else is rounded up, with the
            // same 0.01 allowance as SpokenSpan.
            if (seconds <= 0f)
            {
                return Lang.T("миттєво");
            }
            int whole = Mathf.Max(1, Mathf.CeilToInt(seconds - 0.01f));
            if (whole < 60)
            {
                return Lang.F("{0} с", whole);
            }
            // There is no hours unit: 0.5 gives "1 с", 90 gives "1 хв 30 с", 120 gives "2 хв", and
            // 3900 gives "65 хв".
            return whole % 60 == 0 ? Lang.F("{0} хв", whole / 60) : Lang.F("{0} хв {1} с", whole / 60, whole % 60);
        }
    }
}
