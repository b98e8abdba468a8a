/*
 * Holds a fixed catalogue of item riddles that is built once and then only read. Find looks a
 * riddle up by id. Pick chooses a random riddle the given player may receive: a riddle qualifies
 * when its Needs key is empty or Stage.Has accepts it, and its Prefab resolves in ObjectDB. Each
 * riddle pairs an id with an item prefab name, a count, a requirement key and a text that has been
 * passed through Lang.K.
 */
using System;
using System.Collections.Generic;


namespace WeldaVex
{
    internal static class Riddles
    {
        /// <summary>
        /// Plain data holder. The constructor takes its arguments as id, prefab, count, needs,
        /// text, which differs from the field declaration order. Needs set to an empty string means
        /// the riddle has no requirement.
        /// </summary>
        internal sealed class Riddle
        {
            public string Id, Prefab, Needs, Text;
            public int Count;
            public Riddle(string id, string prefab, int count, string needs, string text)
            { Id = id; Prefab = prefab; Count = count; Needs = needs; Text = text; }
        }

        /// <summary>
        /// Assigned once, in the static constructor. The reference is readonly, but the list itself
        /// can still be modified.
        /// </summary>
        internal static readonly List<Riddle> All;

        /// <summary>
        /// Does a linear scan in list order. With duplicate ids the first entry wins, and an
        /// unknown id returns null.
        /// </summary>
        internal static Riddle Find(string id)
        {
            foreach (Riddle r in All) if (r.Id == id) return r;
            return null;
        }

        // Випадкова загадка з тих, що гравцеві вже доступні.
        internal static Riddle Pick(Player p)
        {
            List<Riddle> ok = new List<Riddle>();
            foreach (Riddle r in All)
            {
                // An empty Needs key skips the Stage.Has call entirely. Any other key is handed to
                // Stage.Has along with the player.
                if (r.Needs.Length == 0 || Stage.Has(p, r.Needs))
                {
                    // Гра не знає цієї речі (немає префаба): загадки з нею не буває.
                    if (ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(r.Prefab) == null) continue;
                    // When ObjectDB.instance is null the prefab check is skipped, so every riddle
                    // that meets its requirement qualifies.
                    ok.Add(r);
                }
            }
            // Returns null when nothing qualifies, so callers must handle the case where no riddle
            // is available.
            if (ok.Count == 0) return null;
            // The int overload of Random.Range excludes its upper bound, so with three candidates
            // the index is 0, 1 or 2, each equally likely. Entry order in All therefore does not
            // change the odds.
            return ok[UnityEngine.Random.Range(0, ok.Count)];
        }

        /// <summary>
        /// Runs once, before the first access to All, Find or Pick. Every Lang.K call for the
        /// riddle texts is evaluated at that moment, not when a riddle is shown.
        /// </summary>
        static Riddles()
        {
            List<Riddle> l = new List<Riddle>();

            // Entries with an empty Needs key are available from the start. For example, the
            // dandelion riddle pairs the Dandelion prefab with a count of 5.
            l.Add(new Riddle("dandelion", "Dandelion", 5, "",
                Lang.K("Жовта, як сонце, а постаріє — біла, як сивина, і розлітається від подиху.")));
            l.Add(new Riddle("resin", "Resin", 10, "",
                Lang.K("Сльоза дерева, що горить ясніше за саме дерево.")));
            l.Add(new Riddle("feathers", "Feathers", 10, "",
                Lang.K("Легке, як подих, а без нього жодна стріла не знайде дороги.")));
            l.Add(new Riddle("flint", "Flint", 10, "",
                Lang.K("Камінь, що пам'ятає першу сокиру і перший вогонь.")));
            l.Add(new Riddle("raspberry", "Raspberry", 10, "",
                Lang.K("Червона й солодка, ховається в кущах на узліссі, де колись горіло.")));
            l.Add(new Riddle("mushroom", "Mushroom", 5, "",
                Lang.K("Росте без насіння в тіні, носить червоний капелюх і нікому не кланяється.")));

            // From here on, entries carry a Needs key that Stage.Has must accept. Entries sharing
            // a key are grouped, but the list is not ordered by key.
            l.Add(new Riddle("bones", "BoneFragments", 10, "defeated_eikthyr",
                Lang.K("Те, що лишається, коли м'ясо пішло, а гордість ще ні.")));
            l.Add(new Riddle("thistle", "Thistle", 5, "defeated_eikthyr",
                Lang.K("Синій колючий цвіт, що світиться в темряві лісу, де ходять тролі.")));
            l.Add(new Riddle("honey", "Honey", 5, "defeated_eikthyr",
                Lang.K("Солодке, яке стережуть тисячі маленьких жал.")));

            // Entries keyed to defeated_gdking.
            l.Add(new Riddle("entrails", "Entrails", 5, "defeated_gdking",
                Lang.K("Те, що мерці носять у собі, хоч давно вже не їдять.")));
            l.Add(new Riddle("guck", "Guck", 5, "defeated_gdking",
                Lang.K("Зелене й липке, звисає з болотних дерев і чвакає, коли його рвуть.")));
            l.Add(new Riddle("ooze", "Ooze", 5, "defeated_gdking",
                Lang.K("Лишається від того, хто помер без кісток, і вибухає в чужих руках.")));

            // Entries keyed to defeated_bonemass. The crystal riddle uses the smallest count in
            // this group, 3.
            l.Add(new Riddle("wolffang", "WolfFang", 5, "defeated_bonemass",
                Lang.K("Біле й гостре: вило на місяць, поки не стало твоїм.")));
            l.Add(new Riddle("obsidian", "Obsidian", 10, "defeated_bonemass",
                Lang.K("Чорне скло, народжене у вогні гори, гостріше за будь-який ніж.")));
            l.Add(new Riddle("crystal", "Crystal", 3, "defeated_bonemass",
                Lang.K("Холодне, як гора, а в ньому видно те, чого не бачить око.")));

            // Entries keyed to defeated_dragon.
            l.Add(new Riddle("barley", "Barley", 10, "defeated_dragon",
                Lang.K("Золоте зерно рівнин: з нього печуть хліб і варять те, від чого співають.")));
            l.Add(new Riddle("tar", "Tar", 5, "defeated_dragon",
                Lang.K("Чорна смола, в якій грузне і вовк, і фулінг, а вогонь її любить.")));

            // No requirement, and at 50 this is the largest count in the catalogue.
            l.Add(new Riddle("coins", "Coins", 50, "",
                Lang.K("За нього торговці віддадуть усе, а ворону воно потрібне хіба що блищати.")));

            // Two more riddles with no requirement. Both use a count of 20.
            l.Add(new Riddle("wood", "Wood", 20, "",
                Lang.K("Його рубають, а воно не кричить; горить — а гріє не себе.")));
            l.Add(new Riddle("stone", "Stone", 20, "",
                Lang.K("Лежить скрізь і нікуди не йде, а з нього стоять стіни.")));

            // A further run of riddles with no requirement, placed after keyed entries.
            // Availability comes from Needs alone, so their position in the list does not matter.
            l.Add(new Riddle("deerhide", "DeerHide", 5, "",
                Lang.K("Знято з того, хто в лузі тікав найшвидше, та не досить швидко.")));
            l.Add(new Riddle("leather", "LeatherScraps", 10, "",
                Lang.K("Клапті чужої шкури: на сорочку замало, на ремінь — саме те.")));
            l.Add(new Riddle("meat", "RawMeat", 5, "",
                Lang.K("Червоне й холодне, а було гарячим і рохкало.")));
            l.Add(new Riddle("necktail", "NeckTail", 5, "",
                Lang.K("Хвіст того, хто сичить біля води і кусає за п'яти.")));
            l.Add(new Riddle("greydwarfeye", "GreydwarfEye", 10, "",
                Lang.K("Око того, хто сам наполовину пень, а все одно все бачить.")));

            // A second run of defeated_eikthyr entries, separate from the first one above. Pick
            // and Find treat the two runs the same way.
            l.Add(new Riddle("blueberries", "Blueberries", 10, "defeated_eikthyr",
                Lang.K("Сині, як сутінки, ростуть у темному лісі, де ходять лише сміливі.")));
            l.Add(new Riddle("carrot", "Carrot", 5, "defeated_eikthyr",
                Lang.K("Ховає свій вогонь під землею, а зверху махає зеленим чубом.")));

            // The ore and metal entries with this key. Bronze uses a count of 3 and Coal a count
            // of 20.
            l.Add(new Riddle("copper", "CopperOre", 10, "defeated_eikthyr",
                Lang.K("Руда кольору заходу сонця, що спить у каменях темного лісу.")));
            l.Add(new Riddle("tin", "TinOre", 10, "defeated_eikthyr",
                Lang.K("Сіра руда з річкових берегів: сама нічого не варта, а в парі — бронза.")));
            l.Add(new Riddle("bronze", "Bronze", 3, "defeated_eikthyr",
                Lang.K("Народжений із двох руд у печі, твердіший за обох батьків.")));
            l.Add(new Riddle("coal", "Coal", 20, "defeated_eikthyr",
                Lang.K("Чорне, що лишилося від дерева після вогню, а саме палить ще жаркіше.")));
            l.Add(new Riddle("trollhide", "TrollHide", 3, "defeated_eikthyr",
                Lang.K("Синя шкура велетня, що валить дерева голими руками.")));

            // Another run of defeated_gdking entries. Chain uses a count of 2.
            l.Add(new Riddle("surtling", "SurtlingCore", 3, "defeated_gdking",
                Lang.K("Вогняне серце малого духа з болота: гасне в руках, а горить у печі.")));
            l.Add(new Riddle("bloodbag", "Bloodbag", 5, "defeated_gdking",
                Lang.K("Мішечок, повний чужої крові: його носив той, хто присмоктується в воді.")));
            l.Add(new Riddle("ironscrap", "IronScrap", 10, "defeated_gdking",
                Lang.K("Іржаве залізо, яке болото ховає в купах мулу, наче соромиться його.")));
            l.Add(new Riddle("chain", "Chain", 2, "defeated_gdking",
                Lang.K("Кільце в кільце, і жодне не втече: ним тримали тих, хто не мав утекти.")));

            // Another run of defeated_bonemass entries.
            l.Add(new Riddle("iron", "Iron", 5, "defeated_bonemass",
                Lang.K("Вийшло з болотного мулу, а тепер з нього кують те, чого боїться мул.")));
            l.Add(new Riddle("silver", "SilverOre", 5, "defeated_bonemass",
                Lang.K("Біла руда з гірських надр: мерці її ненавидять, а вовки виють над нею.")));
            l.Add(new Riddle("wolfpelt", "WolfPelt", 5, "defeated_bonemass",
                Lang.K("Сіра шуба, що ще пам'ятає, як вила на місяць.")));
            l.Add(new Riddle("freezegland", "FreezeGland", 3, "defeated_bonemass",
                Lang.K("Холод у мішечку: його носила та, що плюється кригою з неба.")));
            l.Add(new Riddle("onion", "Onion", 5, "defeated_bonemass",
                Lang.K("Сто сорочок, і всі без ґудзиків; хто роздягає — той плаче.")));

            // Another run of defeated_dragon entries. LoxPelt uses a count of 2.
            l.Add(new Riddle("cloudberry", "Cloudberry", 10, "defeated_dragon",
                Lang.K("Золота ягода рівнин, де трава по пояс і кожен кущ кусається.")));
            l.Add(new Riddle("needle", "Needle", 5, "defeated_dragon",
                Lang.K("Жало, що летить швидше за стрілу і завжди цілить у шию.")));
            l.Add(new Riddle("flax", "Flax", 10, "defeated_dragon",
                Lang.K("Синій цвіт рівнин: сьогодні гойдається на вітрі, а завтра стане сорочкою.")));
            l.Add(new Riddle("loxpelt", "LoxPelt", 2, "defeated_dragon",
                Lang.K("Шкура того, хто ходить рівнинами, як гора на ногах.")));
            l.Add(new Riddle("blackmetal", "BlackMetalScrap", 10, "defeated_dragon",
                Lang.K("Чорне залізо, яке малі злі люди носять, бо самі його не вміють кувати.")));

            // Entries keyed to defeated_goblinking.
            l.Add(new Riddle("sap", "Sap", 5, "defeated_goblinking",
                Lang.K("Сік, яким плаче найстаріше коріння в тумані.")));
            l.Add(new Riddle("softtissue", "Softtissue", 5, "defeated_goblinking",
                Lang.K("М'яке, як подушка, з того, хто ходить у тумані й світиться зсередини.")));

            // Entries keyed to defeated_queen.
            l.Add(new Riddle("eitr", "Eitr", 3, "defeated_queen",
                Lang.K("Чиста сила в краплі: її п'ють чаклуни, а простий воїн обпікся б.")));
            l.Add(new Riddle("charredbone", "CharredBone", 10, "defeated_queen",
                Lang.K("Кістки, що вже горіли один раз, і більше нічого не бояться.")));

            // Entries keyed to defeated_fader, which form the longest single run in the list.
            l.Add(new Riddle("frostwood", "Frostwood", 20, "defeated_fader",
                Lang.K("Дерево, що росте там, де замерзає навіть подих, і не тріскає від морозу.")));
            l.Add(new Riddle("frostcore", "FrostCore", 3, "defeated_fader",
                Lang.K("Серце холоду, що висить у кризі й не тане навіть біля вогню.")));
            l.Add(new Riddle("lingonberry", "Lingonberry", 10, "defeated_fader",
                Lang.K("Кисла червона ягода, що ховається під снігом і чекає того, хто не полінується копати.")));
            l.Add(new Riddle("moosehide", "MooseHide", 3, "defeated_fader",
                Lang.K("Шкура того, хто носить на голові гілля, а Північчю ходить, як конунг.")));
            l.Add(new Riddle("moosesinew", "MooseSinew", 3, "defeated_fader",
                Lang.K("Жила північного велетня: з неї в'яжуть тятиву, що не рветься на морозі.")));
            l.Add(new Riddle("moosemeat", "MooseMeat", 5, "defeated_fader",
                Lang.K("М'ясо того, хто їсть лише гілки, а важить, як три кабани.")));
            l.Add(new Riddle("blubber", "SealBlubber", 5, "defeated_fader",
                Lang.K("Жир того, хто лежить на кризі, як мішок, і плаче, коли до нього підходиш.")));
            l.Add(new Riddle("elakinghair", "ElakingHair", 3, "defeated_fader",
                Lang.K("Шерсть звіра, що риє сніг, як кріт, і вистрибує просто з-під ніг.")));
            // The only entry with a count of 1.
            l.Add(new Riddle("jotunwitch", "TrophyJotunWitch", 1, "defeated_fader",
                Lang.K("Голова тієї, що каркає гірше за ворона, а гордиться більше.")));

            // All is set only after every entry has been added, so readers never see a partially
            // filled list.
            All = l;
        }
    }
}
