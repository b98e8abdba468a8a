/*
 * Turns how the player spends each game day with a worn raven into lasting habits, each with a
 * bonus and a drawback that other systems read. Tick runs the clock: it watches home, trips,
 * fights, ships and company, takes a Sample every ten seconds into a per-item Tally, and runs
 * Doings once a second; event hooks such as Sipped, Killed and Happened add counts to the same
 * tallies. When the game day number rises, NewDay hands each surviving raven's tally to Weigh,
 * which scores it, updates every lean, drops expired habits, lets new ones Arrive, and writes the
 * State back into the item's custom data. The multiplier methods (StrikePct, WingMul, CostMul,
 * RegenMul and the rest) read that saved State through the Of cache. Home, trip, portal and fight
 * timers are static and shared by both ravens, while tallies and habits are kept per item.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace WeldaVex;

// A raven you live with LEARNS how you play. Each game day the time
// spent with a worn raven is boiled down to a tally (minutes worn, at
// home, at sea, underground, by the fire, out in foul weather, plus
// counts of sips, kills, pets, gifts, portals…). Every habit's lean
// keeps most of yesterday's value, earns from its own behaviour and is
// pushed down by the behaviour against it. A lean at or above On brings
// the habit in; one below Off lets it go once it has held for LockDays.
// A habit is never pure profit: every one has a price and a pay.
//
// At most two habits are alive at once, and `raven habits` or the altar
// tooltip says what each one is costing right now. Everything is saved
// (and backed up) per raven, so moving between them never lets one
// inherit the other's nature.
internal static class Habits
{
    /// <summary>
    /// Custom-data key that holds the serialized State: Of reads it, Write replaces it and the
    /// clear command removes it.
    /// </summary>
    internal const string Key = "RavenWatch_habits";
    /// <summary>
    /// Seconds between samples; each sample therefore credits 10/60 ≈ 0.167 of a minute to every
    /// minute counter.
    /// </summary>
    private const float SampleEvery = 10f;
    internal const string CoinName = "$item_coins";

    // Daily behaviour, gathered per worn raven: minutes (each sample adds
    // a sixth of one), plus plain counts. Never saved on its own — it is
    // folded into the habits once, the next morning.
    private sealed class Tally
    {
        /// <summary>
        /// Travel is the one float here that holds metres moved rather than minutes, as Sample adds
        /// the distance walked.
        /// </summary>
        public float Worn, Home, Travel, Night, Sail, Under, Hungry;
        public float Solo, Company, Fire, Wet, Rich;
        public int Sips, Kills, Animals, Deaths, Pets, Favs, Gifts, Mines, Fish, Portals;
        public bool Slept;
    }

    /// <summary>
    /// One habit's static description; Opp names the opposing habit whose daily score pushes this
    /// lean down and whose presence blocks this one from arriving or being shown as rising.
    /// </summary>
    internal sealed class Def
    {
        /// <summary>
        /// The *Src fields hold the source texts from the All table; Name and Tip pass them on for
        /// display when asked.
        /// </summary>
        public string Id, Opp, NameSrc, FromSrc, PlusSrc, MinusSrc, LoseSrc, KeepSrc;

        public string Name
        {
            get { return Lang.T(NameSrc); }
        }
    }

    internal sealed class State
    {
        /// <summary>
        /// Lean per habit id, kept between 0 and 100 by Weigh, FromPerch and Cmd; an id with no
        /// entry reads as 0 through LeanOf.
        /// </summary>
        public readonly Dictionary<string, float> Lean = new Dictionary<string, float>();
        /// <summary>
        /// Held habits in arrival order, each paired with the game day it arrived; the day drives
        /// the LockDays check and the order survives Write and Parse.
        /// </summary>
        public readonly List<KeyValuePair<string, int>> OnSince = new List<KeyValuePair<string, int>>();
        public readonly List<string> History = new List<string>();
        /// <summary>
        /// Day stamps where -999 means never; the *Said stamps make each once-a-day reaction fire
        /// at most once per game day, since Today is never negative.
        /// </summary>
        public int PetDay = -999, MeadDay = -999, HangSaid = -999, SulkSaid = -999, StealDay = -999, ColdSaid = -999;
        /// <summary>
        /// Coins a Miser has pinched; Parse floors it at 0 and Gone pays it out.
        /// </summary>
        public int Stash;

        public bool Has(string id)
        {
            foreach (KeyValuePair<string, int> h in OnSince)
                if (h.Key == id)
                    return true;
            return false;
        }

        /// <summary>
        /// Returns 0 when the habit is not held, so callers check Has first where that matters.
        /// </summary>
        public int Since(string id)
        {
            foreach (KeyValuePair<string, int> h in OnSince)
                if (h.Key == id)
                    return h.Value;
            return 0;
        }

        public float LeanOf(string id)
        {
            return Lean.TryGetValue(id, out float v) ? v : 0f;
        }
    }

    /// <summary>
    /// Parsed State per item, stored with the raw string it came from; a lookup only hits when the
    /// saved string still matches, so any Write forces a fresh parse next time.
    /// </summary>
    private static readonly Dictionary<ItemDrop.ItemData, KeyValuePair<string, State>> Cache =
        new Dictionary<ItemDrop.ItemData, KeyValuePair<string, State>>();
    /// <summary>
    /// Today's tallies per item; filled lazily by T and emptied at every rollover.
    /// </summary>
    private static readonly Dictionary<ItemDrop.ItemData, Tally> Day =
        new Dictionary<ItemDrop.ItemData, Tally>();
    /// <summary>
    /// Iterated false then true; the same order maps Hugin to index 0 and Munin to index 1 in the
    /// per-raven arrays below.
    /// </summary>
    private static readonly bool[] Both = { false, true };
    /// <summary>
    /// -1 means Tick has not yet seen a day.
    /// </summary>
    private static int _day = -1;
    /// <summary>
    /// Time.time stamps; -999 keeps every "within N seconds" test false until the event really
    /// happens, and -1 on _aloneSince and _homeSince means "not currently". For _tripFrom, -999 is
    /// not yet armed, -1 is armed after a settled stay at home, and a positive value is the current
    /// trip's start.
    /// </summary>
    private static float _aloneSince = -1f, _landedAt = -999f, _tripFrom = -999f,
        _homeSince = -1f, _leftHomeAt = -999f, _mineAt = -999f, _portalAt = -999f;
    /// <summary>
    /// Next Time.time at which Sample and Doings are due.
    /// </summary>
    private static float _nextSample, _nextLook;
    /// <summary>
    /// _homePos follows the player while at home, so TripFar is measured from where they last stood
    /// at home.
    /// </summary>
    private static Vector3 _lastPos, _homePos;
    /// <summary>
    /// _fought remembers the previous frame's fight state so the end of a fight is seen once; _heat
    /// caches InHeat's last answer.
    /// </summary>
    private static bool _hadPos, _wasOnShip, _fought, _heat;

    // Tunables.
    internal static float Keep = 0.85f, Gain = 25f, Push = 20f;  // per day: leaned habit keeps .85, earns up to 25 and is pushed up to 20 by the one behaving against it
    internal static float On = 60f, Off = 30f;                  // arrives at/above 60, leaves below 30 (not before LockDays)
    internal static float Forming = 20f;                        // «newly forming» line in stats, altar tooltip
    /// <summary>
    /// LockDays also shields a held habit from being displaced in Arrive.
    /// </summary>
    internal static int LockDays = 5, MaxOn = 2;
    /// <summary>
    /// Remember drops the oldest entries beyond this count.
    /// </summary>
    internal static int HistoryKept = 8;
    internal static float TripFar = 150f, HomeSettle = 120f;    // an outing starts 150 m off the home spot and ends once you have been back for 2 min
    internal static int RichCoins = 300;                        // carrying at least this many coins counts toward Miser
    // InHeat looks for fire at most once a second.
    private static float _heatAt = -999f;

    // The moments a habit leaves behind in the world:
    internal static float WatchPerDay = 25f;           // watch lean earned per game day on the perch
    /// <summary>
    /// Per-raven cooldown times, indexed 0 for Hugin and 1 for Munin.
    /// </summary>
    private static readonly float[] NextCaw = new float[2], NextWarn = new float[2];
    /// <summary>
    /// Set by Spent when a gift is used during a fight and cleared by FightOver; the lazy cost
    /// surcharge applies only while it is false.
    /// </summary>
    private static readonly bool[] FirstInFight = new bool[2];
    internal static float HomeSick = 600f;              // ten minutes away from home waiting for the tether
    internal static int StashMax = 999,                 // a Miser's hoard cap
        StealMin = 5, StealMax = 40, StealFrom = 50;    // Miser: pinches 5-40 coins once a day when you carry 50+
    internal static float StashGrow = .1f, StealShare = .05f;  // the hoard grows a tenth a day; a pinch is 5% of your coins
    /// <summary>
    /// Gift ids held back for each raven on the current trip; LockedFor records the _tripFrom they
    /// were rolled for, and -1 forces the first roll.
    /// </summary>
    private static readonly List<string>[] Locked = { new List<string>(), new List<string>() };
    private static readonly float[] LockedFor = { -1f, -1f };

    /// <summary>
    /// Shorthand used only to build the All table.
    /// </summary>
    private static Def D(string id, string opp, string name, string from, string plus, string minus, string lose, string keep)
    {
        return new Def
        {
            Id = id, Opp = opp, NameSrc = name, FromSrc = from, PlusSrc = plus,
            MinusSrc = minus, LoseSrc = lose, KeepSrc = keep
        };
    }

    /// <summary>
    /// Opposite pairs are declared in both directions (home/roam, sweet/thin, night/early,
    /// loner/social, lazy/worker, portal/foot). "watch" has no case in Score, so its lean decays
    /// each morning and only FromPerch raises it. Rising breaks ties by this table order.
    /// </summary>
    internal static readonly Def[] All =
    {
        D("mead", null, Lang.K("Медолюб"), Lang.K("ти часто ділишся з ним медовухою"),
            Lang.K("п'яний б'є на 15% сильніше"),
            Lang.K("день без меду — і зранку похмілля: удар і політ на 10% слабші"),
            Lang.K("кілька днів не пити медовуху при ньому"),
            Lang.K("пити медовуху при ньому хоча б раз на день-два")),
        D("home", "roam", Lang.K("Хатній"), Lang.K("ви багато часу вдома: під дахом чи біля твого ліжка"),
            Lang.K("удома сила відновлюється на 15% швидше"),
            Lang.K("перші 10 хвилин далеко від дому ниє: два випадкові дари недоступні"),
            Lang.K("частіше брати його в довгі мандри"),
            Lang.K("проводити більшу частину дня вдома")),
        D("roam", "home", Lang.K("Непосида"), Lang.K("ви багато ходите далеко від дому"),
            Lang.K("розвідка на 15% ширша, а в дорозі він на 10% швидший"),
            Lang.K("удома нудьгує: удвічі частіше відлітає сам"),
            Lang.K("посидіти кілька днів удома"),
            Lang.K("щодня проходити чималу дорогу")),
        D("brawl", null, Lang.K("Вояка"), Lang.K("ви багато б'єтеся"),
            Lang.K("удар на 10% сильніший"),
            Lang.K("не вміє сидіти тихо: каркає, коли ти скрадаєшся"),
            Lang.K("кілька мирних днів без бійок"),
            Lang.K("битися щодня")),
        D("sweet", "thin", Lang.K("Гурман"), Lang.K("ти часто годуєш його улюбленою їжею"),
            Lang.K("голодніє на 15% повільніше"),
            Lang.K("простою їжею часом гордує"),
            Lang.K("годувати звичайною їжею, не улюбленою"),
            Lang.K("давати улюблене хоча б раз на день")),
        D("thin", "sweet", Lang.K("Худорба"), Lang.K("він часто ходить голодний"),
            Lang.K("сам знаходить їжу вдвічі частіше"),
            Lang.K("краде в тебе їжу вдвічі частіше"),
            Lang.K("годувати вчасно"),
            Lang.K("не поспішати з годуванням")),
        D("night", "early", Lang.K("Нічна пташка"), Lang.K("ви не спите ночами"),
            Lang.K("уночі на 10% швидший, а дари на 10% дешевші"),
            Lang.K("удень дари на 10% дорожчі"),
            Lang.K("спати ночами"),
            Lang.K("не спати вночі")),
        D("early", "night", Lang.K("Ранній птах"), Lang.K("ти спиш ночами"),
            Lang.K("удень сила відновлюється на 10% швидше"),
            Lang.K("уночі дари на 10% дорожчі"),
            Lang.K("кілька ночей не лягати спати"),
            Lang.K("спати щоночі")),
        D("scared", null, Lang.K("Наляканий"), Lang.K("ти часто гинеш, коли він з тобою"),
            Lang.K("каркає, щойно ворог іде на тебе"),
            Lang.K("у бою дари на 15% дорожчі"),
            Lang.K("кілька днів не гинути"),
            Lang.K("гинути частіше (навряд чи захочеш)")),
        D("pet", null, Lang.K("Мазунчик"), Lang.K("ви часто спокійно стоїте разом, і ти його гладиш"),
            Lang.K("довіра росте на 15% швидше"),
            Lang.K("день без пестощів — дметься: довіра росте на 15% повільніше"),
            Lang.K("менше стояти без діла, поки він на плечі"),
            Lang.K("щодня трохи постояти спокійно — тоді ти його гладиш")),
        D("loner", "social", Lang.K("Відлюдник"), Lang.K("коли в світі є інші гравці, ви тримаєтеся осторонь"),
            Lang.K("коли поруч нікого, удар на 10% сильніший"),
            Lang.K("з чужими воронами дружить удвічі повільніше"),
            Lang.K("частіше бути поруч з іншими гравцями"),
            Lang.K("триматися подалі від інших")),
        D("social", "loner", Lang.K("Компанійський"), Lang.K("ви часто поруч з іншими гравцями"),
            Lang.K("з чужими воронами дружить у півтора раза швидше"),
            Lang.K("пів години без людей поруч — довіра росте на 10% повільніше"),
            Lang.K("довше бути самому"),
            Lang.K("проводити час з іншими")),
        D("sailor", null, Lang.K("Моряк"), Lang.K("ви багато плаваєте"),
            Lang.K("частіше пірнає по рибу й лізе на щоглу"),
            Lang.K("перші три хвилини на суші летить на 10% повільніше"),
            Lang.K("кілька днів не виходити в море"),
            Lang.K("плавати щодня")),
        D("under", null, Lang.K("Підземник"), Lang.K("ви багато часу в підземеллях"),
            Lang.K("під землею дари на 15% дешевші"),
            Lang.K("надворі вдень мружиться: політ на 5% повільніший"),
            Lang.K("кілька днів не лізти під землю"),
            Lang.K("ходити в підземелля щодня")),
        D("hunter", null, Lang.K("Звіролов"), Lang.K("ти часто полюєш на звірину"),
            Lang.K("приносить здобич у півтора раза частіше"),
            Lang.K("коли ти скрадаєшся біля звірини, часом каркає"),
            Lang.K("кілька днів не полювати"),
            Lang.K("полювати щодня")),
        D("lazy", "worker", Lang.K("Ледащо"), Lang.K("ти майже не кличеш його дарів"),
            Lang.K("сила відновлюється на 15% швидше"),
            Lang.K("перший дар у кожному бою на 20% дорожчий"),
            Lang.K("частіше кликати його дари"),
            Lang.K("рідко кликати дари")),
        D("worker", "lazy", Lang.K("Трудяга"), Lang.K("ти часто кличеш його дари"),
            Lang.K("дари перезаряджаються на 10% швидше"),
            Lang.K("сила відновлюється на 10% повільніше"),
            Lang.K("дати йому перепочити"),
            Lang.K("кликати його дари щодня")),
        D("fire", null, Lang.K("Вогнелюб"), Lang.K("ви подовгу грієтеся біля вогню"),
            Lang.K("біля вогню сила відновлюється на 15% швидше"),
            Lang.K("уночі далеко від тепла мерзне: дари на 10% дорожчі"),
            Lang.K("кілька днів менше сидіти біля вогню"),
            Lang.K("щодня грітися біля вогню")),
        D("storm", null, Lang.K("Буревісник"), Lang.K("ви часто надворі в дощ і бурю"),
            Lang.K("у негоду летить на 10% швидше"),
            Lang.K("у ясну днину нудьгує: частіше відлітає сам"),
            Lang.K("кілька днів ховатися від негоди"),
            Lang.K("виходити в дощ і бурю")),
        D("mine", null, Lang.K("Копач"), Lang.K("ти багато копаєш руду й камінь"),
            Lang.K("руду чує на 20% далі"),
            Lang.K("хвилину після удару кайлом глухне: ворогів помічає на 30% ближче"),
            Lang.K("кілька днів не брати кайла"),
            Lang.K("копати щодня")),
        D("fish", null, Lang.K("Ласун на рибу"), Lang.K("ти часто рибалиш"),
            Lang.K("риба насичує його на 20% більше, а по рибу пірнає частіше"),
            Lang.K("інша їжа насичує на 15% менше"),
            Lang.K("кілька днів не рибалити"),
            Lang.K("рибалити щодня")),
        D("portal", "foot", Lang.K("Кочівник"), Lang.K("ти часто ходиш порталами"),
            Lang.K("дві хвилини після порталу дари на 15% дешевші"),
            Lang.K("довго в дорозі без порталу (понад 10 хвилин) — летить на 10% повільніше"),
            Lang.K("ходити пішки, без порталів"),
            Lang.K("ходити порталами щодня")),
        D("foot", "portal", Lang.K("Пішохід"), Lang.K("ви багато ходите пішки й не беретеся за портали"),
            Lang.K("у дорозі далеко від дому дари на 10% дешевші"),
            Lang.K("дві хвилини після порталу приходить до тями: дари на 15% дорожчі"),
            Lang.K("частіше ходити порталами"),
            Lang.K("щодня ходити пішки й без порталів")),
        D("miser", null, Lang.K("Скупердяй"), Lang.K("ти носиш при собі купу монет"),
            Lang.K("його схованка щодня росте на десяту частину; коли відвикне — віддасть усе"),
            Lang.K("раз на день тягне з твоєї сумки трохи монет у схованку"),
            Lang.K("тримати монети в скрині, а не при собі"),
            Lang.K("носити при собі багато монет")),
        D("watch", null, Lang.K("Нічний сторож"), Lang.K("ти часто лишаєш його вартувати дім"),
            Lang.K("на жердині бачить ворогів на 30% далі"),
            Lang.K("у мандрах розвідка на 15% вужча"),
            Lang.K("частіше брати його з собою"),
            Lang.K("лишати його на варті чи вдома на кілька днів"))
    };

    /// <summary>
    /// Linear search by id; returns null for unknown ids, which Parse, Told, Now and History use to
    /// skip entries.
    /// </summary>
    internal static Def Find(string id)
    {
        foreach (Def d in All)
            if (d.Id == id)
                return d;
        return null;
    }

    // The raven's saved habits, parsed once per saved string.
    internal static State Of(ItemDrop.ItemData item)
    {
        // Null item gives null, which the public readers check for.
        if (item == null) return null;
        // Missing data is treated as an empty string, which parses to a fresh State and also
        // serves as the cache key.
        if (item.m_customData == null || !item.m_customData.TryGetValue(Key, out string raw))
            raw = "";
        // Callers get the cached instance itself, so they can change it and then Write; the next
        // call sees a new raw string and reparses.
        if (Cache.TryGetValue(item, out KeyValuePair<string, State> hit) && hit.Key == raw)
            return hit.Value;
        State s = Parse(raw);
        // Past 32 items the whole cache is dropped at once rather than trimmed.
        if (Cache.Count > 32)
            Cache.Clear();
        Cache[item] = new KeyValuePair<string, State>(raw, s);
        return s;
    }

    // "lean:id=v,…|on:id@day,…|hist:id@from-to,…|pet:n|mead:n|…"
    private static State Parse(string raw)
    {
        State s = new State();
        // Sections are split on '|' and keyed by the text before the first ':'; a section with no
        // colon or an empty key is skipped, and unknown keys are ignored.
        foreach (string part in raw.Split('|'))
        {
            int colon = part.IndexOf(':');
            if (colon <= 0)
                continue;
            string key = part.Substring(0, colon), value = part.Substring(colon + 1);
            // Only lean, on and hist have comma lists; for the scalar keys this loop finds no
            // match and the value is read whole below.
            foreach (string f in value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (key == "lean")
                {
                    int eq = f.IndexOf('=');
                    // Parsed with the invariant culture to match Write's format; lean ids are not
                    // checked against All, so unknown ids are kept.
                    if (eq > 0 && float.TryParse(f.Substring(eq + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
                        s.Lean[f.Substring(0, eq)] = v;
                }
                else if (key == "on")
                {
                    int at = f.IndexOf('@');
                    // An "on" entry is kept only if its id exists in All, so a removed habit falls
                    // out of the held list on load.
                    if (at > 0 && int.TryParse(f.Substring(at + 1), out int since) && Find(f.Substring(0, at)) != null)
                        s.OnSince.Add(new KeyValuePair<string, int>(f.Substring(0, at), since));
                }
                else if (key == "hist")
                {
                    // History entries are stored raw; History checks their shape when displaying.
                    s.History.Add(f);
                }
            }
            int k;
            // Scalar stamps; for example "stash:-3" loads as 0 because of the floor.
            if (key == "pet" && int.TryParse(value, out k)) s.PetDay = k;
            else if (key == "mead" && int.TryParse(value, out k)) s.MeadDay = k;
            else if (key == "sulk" && int.TryParse(value, out k)) s.SulkSaid = k;
            else if (key == "hang" && int.TryParse(value, out k)) s.HangSaid = k;
            else if (key == "stash" && int.TryParse(value, out k)) s.Stash = Mathf.Max(0, k);
            else if (key == "steal" && int.TryParse(value, out k)) s.StealDay = k;
            else if (key == "cold" && int.TryParse(value, out k)) s.ColdSaid = k;
        }
        return s;
    }

    private static void Write(ItemDrop.ItemData item, State s)
    {
        // Without a custom-data dictionary nothing is saved and the cached State alone holds the
        // change.
        if (item == null || item.m_customData == null)
            return;
        StringBuilder b = new StringBuilder("lean:");
        bool first = true;
        foreach (KeyValuePair<string, float> l in s.Lean)
        {
            // Leans under 0.5 are left out, so a nearly decayed lean reads back as 0 after reload;
            // kept values are rounded to one decimal, so 12.34 is stored as 12.3.
            if (l.Value < 0.5f)
                continue;
            if (!first)
                b.Append(',');
            first = false;
            b.Append(l.Key).Append('=').Append(l.Value.ToString("0.#", CultureInfo.InvariantCulture));
        }
        b.Append("|on:");
        // Held habits are written in list order, which keeps arrival order across reloads.
        for (int i = 0; i < s.OnSince.Count; i++)
            b.Append(i > 0 ? "," : "").Append(s.OnSince[i].Key).Append('@').Append(s.OnSince[i].Value);
        b.Append("|hist:").Append(string.Join(",", s.History.ToArray()));
        b.Append("|pet:").Append(s.PetDay).Append("|mead:").Append(s.MeadDay)
            .Append("|sulk:").Append(s.SulkSaid).Append("|hang:").Append(s.HangSaid);
        b.Append("|stash:").Append(s.Stash).Append("|steal:").Append(s.StealDay).Append("|cold:").Append(s.ColdSaid);
        // Replacing the string is what invalidates the Cache entry for this item.
        item.m_customData[Key] = b.ToString();
    }

    private static int Today
    {
        // Day 0 when the environment manager is not present.
        get { return EnvMan.instance != null ? EnvMan.instance.GetDay() : 0; }
    }

    private static Tally T(ItemDrop.ItemData item)
    {
        // Creates the item's tally on first use so hooks never need to check for one.
        if (!Day.TryGetValue(item, out Tally t))
        {
            t = new Tally();
            Day[item] = t;
        }
        return t;
    }

    // The worn raven, if it is active, here and the player's own.
    private static ItemDrop.ItemData With(Player p, bool munin)
    {
        // A raven counts only if it is worn, active, not away and not a stranger to this player;
        // otherwise nothing is tallied for it.
        ItemDrop.ItemData item = Trust.Worn(munin);
        if (item == null || !Trust.Active(item) || Trust.Away(item) || Trust.Stranger(item, p))
            return null;
        return item;
    }

    private static void Each(Action<ItemDrop.ItemData> act)
    {
        // Runs the action for each raven that passes With, so a shared event can count for both
        // ravens at once.
        Player p = Player.m_localPlayer;
        if (p == null)
            return;
        foreach (bool munin in Both)
        {
            ItemDrop.ItemData item = With(p, munin);
            if (item != null)
                act(item);
        }
    }

    /// <summary>
    /// Besides counting the sip, MeadDay is saved right away because Hangover compares it with
    /// later days.
    /// </summary>
    internal static void Sipped(ItemDrop.ItemData item)
    {
        if (item == null)
            return;
        T(item).Sips++;
        State s = Of(item);
        s.MeadDay = Today;
        Write(item, s);
    }

    internal static void Killed(bool animal)
    {
        Each(it =>
        {
            if (animal)
                T(it).Animals++;
            else
                T(it).Kills++;
        });
    }

    /// <summary>
    /// Only favourite food counts toward the Gourmet score.
    /// </summary>
    internal static void Fed(ItemDrop.ItemData item, bool fav)
    {
        if (item != null && fav)
            T(item).Favs++;
    }

    /// <summary>
    /// Reached through Spent each time a gift is used.
    /// </summary>
    internal static void Gift(bool munin)
    {
        Player p = Player.m_localPlayer;
        ItemDrop.ItemData item = p != null ? With(p, munin) : null;
        if (item != null)
            T(item).Gifts++;
    }

    /// <summary>
    /// PetDay is saved at once since Unpetted and TrustMul read it later the same day.
    /// </summary>
    internal static void Stroked(Player p, bool munin)
    {
        ItemDrop.ItemData item = With(p, munin);
        if (item == null)
            return;
        T(item).Pets++;
        State s = Of(item);
        s.PetDay = Today;
        Write(item, s);
    }

    internal static void Happened(Ev type)
    {
        switch (type)
        {
            case Ev.Death:
                Each(it => T(it).Deaths++);
                break;
            // Sleep counts toward the early habit only if it is night when the event arrives.
            case Ev.Sleep:
                if (Night)
                    Each(it => T(it).Slept = true);
                break;
            case Ev.Mine:
                // The mining time is kept even with no raven worn, because HearMul reads it for
                // the Digger's deafness.
                _mineAt = Time.time;
                Each(it => T(it).Mines++);
                break;
            case Ev.Fish:
                Each(it => T(it).Fish++);
                break;
            case Ev.Portal:
                // The portal time is shared by both ravens and read by WingMul and CostMul.
                _portalAt = Time.time;
                Each(it => T(it).Portals++);
                break;
        }
    }

    /// <summary>
    /// Must run regularly with the local player: rollover first, then home and trip tracking, fight
    /// and ship edges, company, and finally the sampling and once-a-second work.
    /// </summary>
    internal static void Tick(Player p)
    {
        if (p == null || EnvMan.instance == null)
            return;
        int today = Today;
        // On the first call, or when the day number goes backwards, the tallies are thrown away
        // unweighed and the clock restarts; _leftHomeAt is reset so the Nomad penalty counts from
        // now.
        if (_day < 0 || today < _day)
        {
            _day = today;
            Day.Clear();
            _leftHomeAt = Time.time;
        }
        // NewDay runs before _day moves on; a jump of several days is weighed once, so from day 10
        // to 13 the leans decay only once.
        if (today != _day)
        {
            NewDay(p, _day, today);
            _day = today;
        }
        float now = Time.time;
        Vector3 pos = p.transform.position;
        // Home tracking: arriving at t=1000 sets _homeSince; at t=1120 (HomeSettle later)
        // _tripFrom becomes -1, arming the next trip.
        if (AtHome(p))
        {
            if (_homeSince < 0f)
                _homeSince = now;
            _homePos = pos;
            if (now - _homeSince >= HomeSettle)
                _tripFrom = -1f;
        }
        else
        {
            // _leftHomeAt is stamped only on the step from home to away.
            if (_homeSince >= 0f)
                _leftHomeAt = now;
            _homeSince = -1f;
            // A trip starts only when armed and 150 m from the last home spot; it then stays
            // running until the player settles home again for two minutes, so a short stop home
            // does not restart it.
            if (_tripFrom == -1f && Vector3.Distance(pos, _homePos) > TripFar)
                _tripFrom = now;
        }
        // FightOver is called once, on the first tick after a fight ends.
        if (Senses.Fight)
        {
            _fought = true;
        }
        else if (_fought)
        {
            _fought = false;
            FightOver();
        }
        bool onShip = Senses.OnShip;
        // The step from ship to shore stamps _landedAt for the sailor's slow first three minutes.
        if (_wasOnShip && !onShip)
            _landedAt = now;
        _wasOnShip = onShip;
        // Company means another player within 40 m; _aloneSince starts when the last one leaves.
        bool others = Others(p, 40f);
        if (others)
            _aloneSince = -1f;
        else if (_aloneSince < 0f)
            _aloneSince = now;
        if (now >= _nextSample)
        {
            _nextSample = now + SampleEvery;
            Sample(p, others);
        }
        if (now >= _nextLook)
        {
            _nextLook = now + 1f;
            Doings(p);
        }
    }

    private static void Sample(Player p, bool others)
    {
        // A tenth-of-a-minute-ish step: 10/60 ≈ 0.167 minutes per sample.
        const float min = SampleEvery / 60f;
        Vector3 pos = p.transform.position;
        // The first sample has no earlier position and counts no distance.
        float moved = _hadPos ? Vector3.Distance(pos, _lastPos) : 0f;
        _lastPos = pos;
        _hadPos = true;
        bool home = AtHome(p);
        bool multi = ZNet.instance != null && ZNet.instance.GetNrOfPlayers() > 1;
        bool resting = p.IsSleeping() || p.InBed();
        bool heat = InHeat(p);
        bool foul = Foul();
        // Coins are counted across the whole inventory.
        bool rich = p.GetInventory().CountItems(CoinName, -1, true) >= RichCoins;
        foreach (bool munin in Both)
        {
            ItemDrop.ItemData item = With(p, munin);
            if (item == null)
                continue;
            Tally t = T(item);
            t.Worn += min;
            // Walking counts only away from home and off a ship, and a leg of 60 m or more within
            // one sample is ignored rather than counted.
            if (home)
                t.Home += min;
            else if (!Senses.OnShip && moved < 60f)
                t.Travel += moved;
            // Night minutes accrue only while the player is neither sleeping nor in bed.
            if (Night && !resting)
                t.Night += min;
            if (Senses.OnShip)
                t.Sail += min;
            if (Senses.Underground)
                t.Under += min;
            // A raven counts as hungry while Satiety.Zone reports 1 or lower.
            if (Satiety.Zone(item) <= 1)
                t.Hungry += min;
            // Solo and Company accrue only with more than one player in the world, so loner and
            // social cannot grow in a one-player game.
            if (multi)
            {
                if (others)
                    t.Company += min;
                else
                    t.Solo += min;
            }
            if (heat)
                t.Fire += min;
            if (foul)
                t.Wet += min;
            if (rich)
                t.Rich += min;
        }
    }

    /// <summary>
    /// Underground is never home, indoors always is, and outdoors counts only within 60 m of a
    /// custom spawn point; with no spawn point set, the open air is never home.
    /// </summary>
    internal static bool AtHome(Player p)
    {
        if (p == null)
            return false;
        if (Senses.Underground)
            return false;
        if (Senses.Indoors)
            return true;
        PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        return profile != null && profile.HaveCustomSpawnPoint()
            && Vector3.Distance(profile.GetCustomSpawnPoint(), p.transform.position) < 60f;
    }

    private static bool InHeat(Player p)
    {
        if (p == null)
            return false;
        // The heat test runs at most once a second for all callers, so the answer can lag by up to
        // a second.
        if (Time.time - _heatAt >= 1f)
        {
            _heatAt = Time.time;
            _heat = EffectArea.IsPointInsideArea(p.transform.position, EffectArea.Type.Heat, 1f) != null;
        }
        return _heat;
    }

    // Today's share of one habit, 0..1, from the day's tally.
    private static float Score(string id, Tally t)
    {
        // Under five worn minutes (30 samples) every score is 0, so a raven barely worn only
        // decays.
        if (t == null || t.Worn < 5f)
            return 0f;
        // Scales minute targets to the day length: a 30-minute day gives day = 1, so home needs 12
        // minutes; a 60-minute day gives 2 and needs 24. The floor of 5 minutes keeps very short
        // days from shrinking targets below 1/6.
        float day = Mathf.Max(5f, Power.GameDaySeconds() / 60f) / 30f;
        switch (id)
        {
            // Count-based habits reach full score at a fixed count: 2 sips, 15 kills, 2 favourite
            // meals and so on.
            case "mead": return C(t.Sips / 2f);
            case "home": return C(t.Home / (12f * day));
            case "roam": return C(t.Travel / 4000f);
            case "brawl": return C(t.Kills / 15f);
            case "sweet": return C(t.Favs / 2f);
            case "thin": return C(t.Hungry / (10f * day));
            // Any night sleep zeroes the night score and gives early a flat 0.6, which earns 15 a
            // day: from 0 the lean runs 15, 27.8, 38.6, 47.8, 55.6, 62.3 and arrives on the sixth
            // morning, while a full score of 25 a day arrives on the third (25, 46.3, 64.3).
            case "night": return t.Slept ? 0f : C(t.Night / (8f * day));
            case "early": return t.Slept ? 0.6f : 0f;
            case "scared": return C(t.Deaths / 2f);
            case "pet": return C(t.Pets / 4f);
            case "loner": return C(t.Solo / (20f * day));
            case "social": return C(t.Company / (15f * day));
            case "sailor": return C(t.Sail / (8f * day));
            case "under": return C(t.Under / (8f * day));
            case "hunter": return C(t.Animals / 6f);
            // All or nothing: enough wear with no gift used at all gives 1, a single gift gives 0.
            case "lazy": return t.Worn >= 15f * day && t.Gifts == 0 ? 1f : 0f;
            case "worker": return C(t.Gifts / 8f);
            case "fire": return C(t.Fire / (6f * day));
            case "storm": return C(t.Wet / (6f * day));
            case "mine": return C(t.Mines / 120f);
            case "fish": return C(t.Fish / 4f);
            case "portal": return C(t.Portals / 4f);
            // Any portal at all zeroes the walker's score for that day.
            case "foot": return t.Portals == 0 ? C(t.Travel / 3000f) : 0f;
            case "miser": return C(t.Rich / (12f * day));
            // Ids without a case, such as watch, score 0.
            default: return 0f;
        }
    }

    /// <summary>
    /// Clamps a ratio into 0..1 so overshooting a target adds nothing more.
    /// </summary>
    private static float C(float v)
    {
        return Mathf.Clamp01(v);
    }

    // The morning round: every raven the player still owns that lived
    // through yesterday (worn, carried or on a seat) has its day weighed.
    private static void NewDay(Player p, int was, int now)
    {
        // Candidates are every tallied item plus the ravens worn right now, so a worn raven with
        // no tally is still weighed and its leans decay.
        List<ItemDrop.ItemData> seen = new List<ItemDrop.ItemData>(Day.Keys);
        foreach (bool munin in Both)
        {
            ItemDrop.ItemData worn = With(p, munin);
            if (worn != null && !seen.Contains(worn))
                seen.Add(worn);
        }
        // Seated ravens are weighed too, as long as they are on this player's shelf.
        List<ItemDrop.ItemData> shelved = RavenSeat.Shelved(p);
        foreach (ItemDrop.ItemData item in seen)
        {
            // Tallied items that are not ravens, or belong to someone else, are skipped.
            if (!RavenItem.IsRaven(item, out bool isMunin) || Trust.Stranger(item, p))
                continue;
            if (p.GetInventory().ContainsItem(item) || shelved.Contains(item))
            {
                // The tally may be missing; Score then gives 0 for every habit and the day is pure
                // decay.
                Day.TryGetValue(item, out Tally t);
                Weigh(p, item, isMunin, t, now);
            }
        }
        // Tallies not weighed here are discarded with the rest.
        Day.Clear();
    }

    private static void Weigh(Player p, ItemDrop.ItemData item, bool munin, Tally t, int today)
    {
        State s = Of(item);
        // Stamps dated after today are pulled back to today, so day differences used by lock
        // checks and Hangover do not go negative.
        for (int i = 0; i < s.OnSince.Count; i++)
            if (s.OnSince[i].Value > today)
                s.OnSince[i] = new KeyValuePair<string, int>(s.OnSince[i].Key, today);
        if (s.MeadDay > today)
            s.MeadDay = today;
        if (s.PetDay > today)
            s.PetDay = today;
        // All scores are computed first so each opposing push uses the same day's numbers whatever
        // the table order.
        Dictionary<string, float> score = new Dictionary<string, float>();
        foreach (Def d in All)
            score[d.Id] = Score(d.Id, t);
        foreach (Def d in All)
        {
            float against = d.Opp != null ? score[d.Opp] : 0f;
            // Example: lean 50, own score 0.4, opposite score 0.5 gives 50 × 0.85 + 25 × 0.4 − 20
            // × 0.5 = 42.5, then clamped to 0..100.
            s.Lean[d.Id] = Mathf.Clamp(s.LeanOf(d.Id) * Keep + Gain * score[d.Id] - Push * against, 0f, 100f);
        }
        // A held Miser's hoard grows only on days the raven was tallied: a tenth rounded, at least
        // one coin, capped at StashMax; a hoard of 5 becomes 6, one of 30 becomes 33.
        if (t != null && s.Has("miser") && s.Stash > 0)
            s.Stash = Mathf.Min(StashMax, s.Stash + Mathf.Max(1, Mathf.RoundToInt(s.Stash * StashGrow)));
        // Walked backwards so removals do not skip entries; a habit leaves only when both under
        // Off and held LockDays, so one held since day 10 stays through day 14 even at lean 5.
        for (int i = s.OnSince.Count - 1; i >= 0; i--)
        {
            KeyValuePair<string, int> h = s.OnSince[i];
            if (s.LeanOf(h.Key) < Off && today - h.Value >= LockDays)
            {
                s.OnSince.RemoveAt(i);
                Gone(p, munin, item, s, h, today);
            }
        }
        // Departures come first so freed slots can be filled the same morning.
        Arrive(p, item, munin, s, today);
        Write(item, s);
        // The saved string is written before the backup so the backup holds this morning's result.
        Backup.Save(p, item);
        // Logged only for ravens that actually had a tally.
        if (Plugin.Instance != null && t != null)
            Plugin.Instance.Log("Habits: " + Plugin.RavenName(munin) + " day " + today + " — " + Leans(s) + "; has " + Names(s));
    }

    // A habit has left. A Miser leaving gives its whole hoard back.
    private static void Gone(Player p, bool munin, ItemDrop.ItemData item, State s, KeyValuePair<string, int> h, int today)
    {
        // The spell is recorded in History and announced before any hoard is paid out.
        Remember(s, h.Key, h.Value, today);
        Told(p, munin, item, h.Key, false);
        if (h.Key != "miser" || s.Stash <= 0)
            return;
        int coins = s.Stash;
        s.Stash = 0;
        // Without the coin prefab the hoard is put back into the stash instead of being lost.
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
        if (prefab == null)
        {
            s.Stash = coins;
            return;
        }
        // The whole hoard is handed to the player at once.
        Errands.Give(p, prefab, coins);
        p.Message(MessageHud.MessageType.Center,
            Lang.F("{0} віддає свою схованку: {1}.", new object[] { Plugin.RavenName(munin), Lang.N(coins, "") }),
            0, null, false);
        PerkFx.Say(munin, "habit_miser_back", 1f, 2f, new string[0]);
        RavenJournal.Note(p, item, "gave its stash back: " + coins + " coins");
    }

    // Habits whose lean has reached On come in, strongest first. When the
    // raven already has MaxOn, the weakest one past its lock and weaker
    // than the newcomer makes room; otherwise the newcomer waits.
    private static void Arrive(Player p, ItemDrop.ItemData item, bool munin, State s, int today)
    {
        // Only habits not already held and at or above On are candidates.
        List<Def> ready = new List<Def>();
        foreach (Def d in All)
            if (!s.Has(d.Id) && s.LeanOf(d.Id) >= On)
                ready.Add(d);
        // Strongest lean first, so when slots are short the strongest newcomer is tried first.
        ready.Sort((x, y) => s.LeanOf(y.Id).CompareTo(s.LeanOf(x.Id)));
        foreach (Def d in ready)
        {
            // A habit is skipped while its opposite is held; the opposite must first drop below
            // Off and leave.
            if (d.Opp != null && s.Has(d.Opp))
                continue;
            // When full, the weakest held habit that is past its lock and weaker than the newcomer
            // is displaced; with brawl 65 and home 40 both past lock, a newcomer mead at 70
            // replaces home. If none qualifies the newcomer waits for another morning.
            if (s.OnSince.Count >= MaxOn)
            {
                int weakest = -1;
                for (int i = 0; i < s.OnSince.Count; i++)
                {
                    if (today - s.OnSince[i].Value < LockDays)
                        continue;
                    float v = s.LeanOf(s.OnSince[i].Key);
                    if (v < s.LeanOf(d.Id) && (weakest < 0 || v < s.LeanOf(s.OnSince[weakest].Key)))
                        weakest = i;
                }
                if (weakest < 0)
                    continue;
                KeyValuePair<string, int> h = s.OnSince[weakest];
                s.OnSince.RemoveAt(weakest);
                Gone(p, munin, item, s, h, today);
            }
            // The arrival day starts the newcomer's own lock.
            s.OnSince.Add(new KeyValuePair<string, int>(d.Id, today));
            Told(p, munin, item, d.Id, true);
        }
    }

    // Days spent on the perch feed the watch lean directly.
    internal static void FromPerch(Player p, ItemDrop.ItemData item, bool munin, bool guard, double seconds)
    {
        // Nothing happens for a missing player or raven or a non-positive duration.
        if (p == null || item == null || seconds <= 0d)
            return;
        // Converts the perch time into game days, with the day length floored at 60 seconds; under
        // half a day earns nothing.
        float days = (float)(seconds / Mathf.Max(60f, Power.GameDaySeconds()));
        if (days < 0.5f)
            return;
        State s = Of(item);
        // Each day adds 25 on guard or 12.5 otherwise, counting at most 6 days: 3 days on guard in
        // a 1800-second day (5400 s) adds 75.
        s.Lean["watch"] = Mathf.Clamp(s.LeanOf("watch") + WatchPerDay * Mathf.Min(days, 6f) * (guard ? 1f : 0.5f), 0f, 100f);
        // The watch habit can arrive immediately instead of waiting for the morning round.
        Arrive(p, item, munin, s, Today);
        Write(item, s);
        if (Plugin.Instance != null)
            Plugin.Instance.Log("Habits: " + Plugin.RavenName(munin) + " back from its perch after "
                + days.ToString("0.0", CultureInfo.InvariantCulture) + " days — watch " + Mathf.RoundToInt(s.LeanOf("watch")));
    }

    /// <summary>
    /// Entries read "id@from-to"; the oldest are dropped first once more than HistoryKept are
    /// stored.
    /// </summary>
    private static void Remember(State s, string id, int from, int to)
    {
        s.History.Add(id + "@" + from + "-" + to);
        while (s.History.Count > HistoryKept)
            s.History.RemoveAt(0);
    }

    /// <summary>
    /// Unknown ids are ignored; otherwise the player gets a top-left message, the raven speaks a
    /// line and the journal records the change.
    /// </summary>
    private static void Told(Player p, bool munin, ItemDrop.ItemData item, string id, bool came)
    {
        Def d = Find(id);
        if (d == null)
            return;
        p.Message(MessageHud.MessageType.TopLeft, came
                ? Lang.F("{0} набув звички: «{1}» (книга воронів)", new object[] { Plugin.RavenName(munin), d.Name })
                : Lang.F("{0} відвик: «{1}»", new object[] { Plugin.RavenName(munin), d.Name }),
            0, null, false);
        if (came)
            PerkFx.Say(munin, "habit_gain_" + id, 1f, 0f, new string[0]);
        else
            PerkFx.Say(munin, "habit_lost", 1f, 0f, new string[] { "habit", d.Name });
        RavenJournal.Note(p, item, (came ? "took up the habit " : "dropped the habit ") + id);
    }

    // Once a second: the small things a habit makes the worn raven do.
    private static void Doings(Player p)
    {
        // Nothing happens while the player is dead.
        if (p.IsDead())
            return;
        float now = Time.time;
        foreach (bool munin in Both)
        {
            ItemDrop.ItemData item = With(p, munin);
            if (item == null)
                continue;
            State s = Of(item);
            // Index into the per-raven cooldown arrays.
            int n = munin ? 1 : 0;
            // While crouching, brawl gets a 25% roll each second and hunter a 20% roll only when
            // wildlife is near; brawl is tried first, and the 30-60 s cooldown starts only when a
            // caw actually happens.
            if (p.IsCrouching() && now >= NextCaw[n])
            {
                if (s.Has("brawl") && UnityEngine.Random.value < 0.25f)
                {
                    NextCaw[n] = now + UnityEngine.Random.Range(30f, 60f);
                    ScreamFx.CawAll(p, munin, munin ? 0.9f : 1.25f, 0.8f);
                    PerkFx.Say(munin, "habit_brawl_sneak", 0.4f, 3f, new string[0]);
                }
                else if (s.Has("hunter") && GameNear(p) && UnityEngine.Random.value < 0.2f)
                {
                    NextCaw[n] = now + UnityEngine.Random.Range(30f, 60f);
                    ScreamFx.CawAll(p, munin, munin ? 0.9f : 1.25f, 0.8f);
                    PerkFx.Say(munin, "habit_hunter_spook", 0.5f, 3f, new string[0]);
                }
            }
            // The warning waits until 6 s after the player last hit or was hit by a foe, then has
            // a 60 s cooldown per raven.
            if (s.Has("scared") && now >= NextWarn[n] && now - Senses.HitFoeAt > 6f && now - Senses.HurtByFoeAt > 6f)
            {
                Character foe = Coming(p);
                if (foe != null)
                {
                    NextWarn[n] = now + 60f;
                    ScreamFx.CawAll(p, munin, munin ? 0.85f : 1.2f, 0.9f);
                    p.Message(MessageHud.MessageType.TopLeft,
                        Lang.F("{0}: ворог іде — {1}!", new object[] { Plugin.RavenName(munin), Lang.Game(foe.m_name) }),
                        0, null, false);
                    PerkFx.Say(munin, "habit_scared_warn", 0.6f, 2f, new string[0]);
                }
            }
            // Each daily grumble stores its day stamp and saves, so it is said once per game day
            // even across reloads.
            if (s.Has("mead") && Hangover(item) && s.HangSaid != Today)
            {
                s.HangSaid = Today;
                Write(item, s);
                PerkFx.Say(munin, "habit_mead_hangover", 1f, 0f, new string[0]);
            }
            if (s.Has("pet") && Unpetted(item) && s.SulkSaid != Today)
            {
                s.SulkSaid = Today;
                Write(item, s);
                PerkFx.Say(munin, "habit_pet_sulk", 1f, 0f, new string[0]);
            }
            if (s.Has("fire") && Cold(p) && s.ColdSaid != Today)
            {
                s.ColdSaid = Today;
                Write(item, s);
                PerkFx.Say(munin, "habit_fire_cold", 1f, 0f, new string[0]);
            }
            // The pinch happens once the day is past 0.4; Tick has already checked the environment
            // manager before calling Doings.
            if (s.Has("miser") && s.StealDay != Today && EnvMan.instance.GetDayFraction() > 0.4f)
                Pinch(p, munin, item, s);
        }
    }

    // The Miser's daily pinch from the player's coins into the hoard.
    private static void Pinch(Player p, bool munin, ItemDrop.ItemData item, State s)
    {
        // The day is stamped before the coin check, so the day is used up even when nothing can be
        // taken.
        s.StealDay = Today;
        Inventory inv = p.GetInventory();
        int coins = inv.CountItems(CoinName, -1, true);
        // Take is 5% of the coins clamped to 5..40, then limited to the hoard's remaining room:
        // 300 coins gives 15, 1000 gives 40, 60 gives 5, and a hoard at 990 takes at most 9.
        int take = Mathf.Min(Mathf.Clamp(Mathf.RoundToInt(coins * StealShare), StealMin, StealMax), StashMax - s.Stash);
        // Under 50 coins, or with a full hoard, only the day stamp is saved.
        if (coins < StealFrom || take <= 0)
        {
            Write(item, s);
            return;
        }
        // Coins are removed from the inventory before the hoard is credited, and the change is
        // backed up.
        inv.RemoveItem(CoinName, take, -1, true);
        s.Stash += take;
        Write(item, s);
        Backup.Save(p, item);
        p.Message(MessageHud.MessageType.TopLeft,
            Lang.F("{0} потягнув {1} у свою схованку (там уже {2}).",
                new object[] { Plugin.RavenName(munin), Lang.N(take, ""), s.Stash }),
            0, null, false);
        PerkFx.Say(munin, "habit_miser_pinch", 1f, 1f, new string[0]);
        RavenJournal.Note(p, item, "pinched " + take + " coins into its stash (" + s.Stash + ")");
    }

    // Untamed wildlife within 25 m.
    private static bool GameNear(Player p)
    {
        // Tamed and dead animals do not count.
        foreach (Character c in Character.GetAllCharacters())
            if (c != null && !c.IsDead() && !c.IsTamed() && c.m_faction == Character.Faction.AnimalsVeg
                && Vector3.Distance(c.transform.position, p.transform.position) < 25f)
                return true;
        return false;
    }

    // An enemy within 30 m whose AI has the player as its target.
    private static Character Coming(Player p)
    {
        // Bosses, tamed creatures, players and non-enemies beyond 30 m are ignored; only a
        // MonsterAI already targeting the player counts as coming.
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c.IsPlayer() || c.IsDead() || c.IsTamed() || c.IsBoss() || !BaseAI.IsEnemy(p, c)
                || Vector3.Distance(c.transform.position, p.transform.position) > 30f)
                continue;
            MonsterAI ai = c.GetBaseAI() as MonsterAI;
            if (ai != null && ai.GetTargetCreature() == p)
                return c;
        }
        return null;
    }

    /// <summary>
    /// True in the morning window (day fraction 0.25 to 0.5) when two or more days have passed
    /// since the last sip: last drink on day 7 means a hangover on day 9.
    /// </summary>
    private static bool Hangover(ItemDrop.ItemData item)
    {
        State s = Of(item);
        float f = EnvMan.instance != null ? EnvMan.instance.GetDayFraction() : 0f;
        return Today - s.MeadDay >= 2 && f > 0.25f && f < 0.5f;
    }

    /// <summary>
    /// True after midday on any day with no pet yet.
    /// </summary>
    private static bool Unpetted(ItemDrop.ItemData item)
    {
        State s = Of(item);
        float f = EnvMan.instance != null ? EnvMan.instance.GetDayFraction() : 0f;
        return s.PetDay < Today && f > 0.5f;
    }

    /// <summary>
    /// Returns percentage points to add; tipsy plus brawl gives 25, a hangover takes 10 off.
    /// </summary>
    internal static float StrikePct(ItemDrop.ItemData item)
    {
        if (item == null)
            return 0f;
        State s = Of(item);
        if (s == null || s.OnSince.Count == 0 || !Trust.Active(item))
            return 0f;
        float pct = 0f;
        if (s.Has("mead") && Mead.Tipsy(MuninOf(item)))
            pct += 15f;
        if (s.Has("mead") && Hangover(item))
            pct -= 10f;
        if (s.Has("brawl"))
            pct += 10f;
        if (s.Has("loner") && Player.m_localPlayer != null && !Others(Player.m_localPlayer, 40f))
            pct += 10f;
        return pct;
    }

    /// <summary>
    /// Factors multiply: a Night Owl in foul weather at night flies at 1.1 × 1.1 = 1.21.
    /// </summary>
    internal static float WingMul(ItemDrop.ItemData item)
    {
        if (item == null)
            return 1f;
        State s = Of(item);
        if (s == null || s.OnSince.Count == 0 || !Trust.Active(item))
            return 1f;
        Player p = Player.m_localPlayer;
        float m = 1f;
        if (s.Has("mead") && Hangover(item))
            m *= 0.9f;
        if (s.Has("roam") && p != null && !AtHome(p))
            m *= 1.1f;
        if (s.Has("night") && Night)
            m *= 1.1f;
        if (s.Has("sailor") && Time.time - _landedAt < 180f)
            m *= 0.9f;
        if (s.Has("under") && !Night && !Senses.Underground && !Senses.Indoors)
            m *= 0.95f;
        if (s.Has("storm") && Foul())
            m *= 1.1f;
        // The Nomad slows once away from home for over 600 s since the later of the last portal
        // and the moment home was left.
        if (s.Has("portal") && p != null && !AtHome(p) && Time.time - Mathf.Max(_portalAt, _leftHomeAt) > 600f)
            m *= 0.9f;
        return m;
    }

    /// <summary>
    /// Reads the worn raven directly and checks only that it is active, without the away or
    /// stranger tests.
    /// </summary>
    internal static float CostMul(bool munin)
    {
        ItemDrop.ItemData item = Trust.Worn(munin);
        State s = item != null && Trust.Active(item) ? Of(item) : null;
        if (s == null || s.OnSince.Count == 0)
            return 1f;
        float m = 1f;
        if (s.Has("night"))
            m *= Night ? 0.9f : 1.1f;
        if (s.Has("early") && Night)
            m *= 1.1f;
        if (s.Has("scared") && Senses.Fight)
            m *= 1.15f;
        if (s.Has("under") && Senses.Underground)
            m *= 0.85f;
        // Lazy adds 20% to gifts in a fight until one gift has been spent in that fight.
        if (s.Has("lazy") && Senses.Fight && !FirstInFight[munin ? 1 : 0])
            m *= 1.2f;
        Player p = Player.m_localPlayer;
        if (s.Has("fire") && Cold(p))
            m *= 1.1f;
        // One 120-second window after any portal serves both the Nomad's discount and the Walker's
        // surcharge.
        bool portaled = Time.time - _portalAt < 120f;
        if (s.Has("portal") && portaled)
            m *= 0.85f;
        if (s.Has("foot"))
            m *= portaled ? 1.15f : (p != null && !AtHome(p) && !Senses.OnShip ? 0.9f : 1f);
        return m;
    }

    /// <summary>
    /// Called when a gift is paid for: it feeds the worker and lazy tallies and ends the lazy
    /// surcharge for the current fight.
    /// </summary>
    internal static void Spent(bool munin)
    {
        Gift(munin);
        if (Senses.Fight)
            FirstInFight[munin ? 1 : 0] = true;
    }

    internal static void FightOver()
    {
        FirstInFight[0] = FirstInFight[1] = false;
    }

    /// <summary>
    /// Factors multiply, so lazy resting at home with the Homebody also held would give 1.15 ×
    /// 1.15.
    /// </summary>
    internal static float RegenMul(ItemDrop.ItemData item)
    {
        State s = item != null && Trust.Active(item) ? Of(item) : null;
        if (s == null || s.OnSince.Count == 0)
            return 1f;
        Player p = Player.m_localPlayer;
        float m = 1f;
        if (s.Has("home") && p != null && AtHome(p))
            m *= 1.15f;
        if (s.Has("early") && !Night)
            m *= 1.1f;
        if (s.Has("lazy"))
            m *= 1.15f;
        if (s.Has("worker"))
            m *= 0.9f;
        // InHeat is throttled, so this can lag a second behind the player's position.
        if (s.Has("fire") && InHeat(p))
            m *= 1.15f;
        return m;
    }

    internal static float CooldownMul(string giftId)
    {
        // Each raven's Hard Worker shortens only that raven's own gifts.
        bool hugin = Has(Trust.Worn(false), "worker");
        bool munin = Has(Trust.Worn(true), "worker");
        if (!hugin && !munin)
            return 1f;
        RavenAbility a = RavenAbilities.Find(giftId);
        // An unknown gift id gets no change.
        if (a == null || !(a.Munin ? munin : hugin))
            return 1f;
        return 0.9f;
    }

    internal static float TrustMul(ItemDrop.ItemData item)
    {
        State s = item != null && Trust.Active(item) ? Of(item) : null;
        if (s == null || s.OnSince.Count == 0)
            return 1f;
        float m = 1f;
        // Pet raises trust gain by 15% until midday passes unpetted, then lowers it by 15%.
        if (s.Has("pet"))
            m *= Unpetted(item) ? 0.85f : 1.15f;
        // Social slows trust only after more than 1800 s without another player within 40 m.
        if (s.Has("social") && _aloneSince > 0f && Time.time - _aloneSince > 1800f)
            m *= 0.9f;
        return m;
    }

    /// <summary>
    /// Loner is checked first, so it decides the result if both were held.
    /// </summary>
    internal static float BondMul(ItemDrop.ItemData item)
    {
        if (Has(item, "loner"))
            return 0.5f;
        if (Has(item, "social"))
            return 1.5f;
        return 1f;
    }

    internal static float LootMul(ItemDrop.ItemData item)
    {
        float m = 1f;
        // Thin and hunter multiply together to 3.
        if (Has(item, "thin"))
            m *= 2f;
        if (Has(item, "hunter"))
            m *= 1.5f;
        return m;
    }

    internal static float HungerMul(ItemDrop.ItemData item)
    {
        return Has(item, "sweet") ? 0.85f : 1f;
    }

    internal static float StealWaitMul(ItemDrop.ItemData item)
    {
        return Has(item, "thin") ? 0.5f : 1f;
    }

    internal static float ScoutMul(ItemDrop.ItemData item)
    {
        return (Has(item, "roam") ? 1.15f : 1f) * (Has(item, "watch") ? 0.85f : 1f);
    }

    internal static float SeaMul(ItemDrop.ItemData item)
    {
        // Returns 0.6 with sailor; FishMul multiplies in the fish factor, so both give 0.36.
        return Has(item, "sailor") ? 0.6f : 1f;
    }

    internal static float FishMul(ItemDrop.ItemData item)
    {
        return SeaMul(item) * (Has(item, "fish") ? 0.6f : 1f);
    }

    internal static float OreMul(ItemDrop.ItemData item)
    {
        return Has(item, "mine") ? 1.2f : 1f;
    }

    internal static float HearMul(ItemDrop.ItemData item)
    {
        return Has(item, "mine") && Time.time - _mineAt < 60f ? 0.7f : 1f;
    }

    internal static float FillMul(ItemDrop.ItemData item, string prefab)
    {
        if (!Has(item, "fish") || string.IsNullOrEmpty(prefab))
            return 1f;
        // Food whose prefab name contains "Fish", in any case, gives 1.2, anything else 0.85; an
        // empty prefab name gives 1.
        return prefab.IndexOf("Fish", StringComparison.OrdinalIgnoreCase) < 0 ? 0.85f : 1.2f;
    }

    internal static float GuardMul(ItemDrop.ItemData item)
    {
        return Has(item, "watch") ? 1.3f : 1f;
    }

    internal static float OutMul(ItemDrop.ItemData item)
    {
        Player p = Player.m_localPlayer;
        // Roam at home doubles this, and storm adds 1.5 in dry daytime outdoors, so both together
        // give 3; AtHome treats a missing player as away.
        float m = Has(item, "roam") && AtHome(p) ? 2f : 1f;
        if (Has(item, "storm") && !Night && EnvMan.instance != null && !EnvMan.IsWet() && !Senses.Indoors && !Senses.Underground)
            m *= 1.5f;
        return m;
    }

    // A Gourmet now and then turns up its beak at plain food.
    internal static string Refuses(Player p, bool munin, ItemDrop.ItemData item, Trust.Food food)
    {
        // Only non-favourite food with the Gourmet held, at a 25% chance; otherwise null means the
        // food is accepted.
        if (food == null || !Has(item, "sweet") || Satiety.IsFav(item, food.Prefab) || UnityEngine.Random.value >= 0.25f)
            return null;
        PerkFx.Say(munin, "habit_sweet_refuse", 1f, 0f, new string[0]);
        return Lang.F("{0} гордує: {1}. Гурман — хоче чогось смачнішого.", new object[] { Plugin.RavenName(munin), food.Name });
    }

    /// <summary>
    /// Seconds left of the ten-minute homesick window; a trip started 200 s ago leaves 400. Zero
    /// with no trip, after the window, without the Homebody, or back at home.
    /// </summary>
    internal static float HomeLeft(Player p, bool munin)
    {
        if (p == null || _tripFrom < 0f || Time.time - _tripFrom > HomeSick
            || !Has(Trust.Worn(munin), "home") || AtHome(p))
            return 0f;
        return HomeSick - (Time.time - _tripFrom);
    }

    // «Хатній» away from home: for the first ten minutes of a trip two
    // random unpaired gifts are put on hold. Which ones are held is rolled
    // once per trip and kept, so the wait cannot be rerolled.
    internal static string Blocks(Player p, RavenAbility a)
    {
        // Paired gifts are never held back.
        if (a == null || a.Pair || p == null)
            return null;
        float left = HomeLeft(p, a.Munin);
        if (left <= 0f)
            return null;
        int n = a.Munin ? 1 : 0;
        // Rolled once per trip per raven, keyed by the trip's start time, from that raven's
        // unpaired unlocked gifts.
        if (LockedFor[n] != _tripFrom)
        {
            LockedFor[n] = _tripFrom;
            Locked[n].Clear();
            List<string> near = new List<string>();
            foreach (RavenAbility g in RavenAbilities.All)
                if (g.Munin == a.Munin && !g.Pair && g.N > 0 && RavenAbilities.Unlocked(g))
                    near.Add(g.Id);
            // Up to two gifts are chosen without repeats, fewer if fewer qualify.
            for (int k = 0; k < 2 && near.Count > 0; k++)
            {
                int i = UnityEngine.Random.Range(0, near.Count);
                Locked[n].Add(near[i]);
                near.RemoveAt(i);
            }
        }
        return !Locked[n].Contains(a.Id) ? null
            : Lang.F("{0} ниє, що хоче додому («Хатній»): «{1}» буде ще {2}.",
                new object[] { Plugin.RavenName(a.Munin), a.Name, RavenAbilities.Span(left) });
    }

    /// <summary>
    /// Speaks the homesick line when a held gift is tried.
    /// </summary>
    internal static void Whine(bool munin)
    {
        PerkFx.Say(munin, "habit_home_whine", 0.7f, 1f, new string[0]);
    }

    // What the raven is, right now — named in the altar tooltip.
    internal static List<Def> Now(ItemDrop.ItemData item)
    {
        // Held habits in arrival order, skipping any id not in All.
        List<Def> now = new List<Def>();
        State s = Of(item);
        if (s == null) return now;
        foreach (KeyValuePair<string, int> h in s.OnSince)
        {
            Def d = Find(h.Key);
            if (d != null) now.Add(d);
        }

        return now;
    }

    // The one being learned: above the forming line, the strongest.
    internal static Def Rising(ItemDrop.ItemData item)
    {
        // Skips held habits and those whose opposite is held; the lean must reach Forming, and on
        // a tie the earlier habit in All wins.
        State s = Of(item);
        if (s == null) return null;
        Def best = null;
        foreach (Def d in All)
        {
            if (s.Has(d.Id))
                continue;
            if (d.Opp != null && s.Has(d.Opp))
                continue;
            float v = s.LeanOf(d.Id);
            if (v >= Forming && (best == null || v > s.LeanOf(best.Id)))
                best = d;
        }
        return best;
    }

    internal static string Dots(ItemDrop.ItemData item, string id)
    {
        // Three dots showing the strength of a held habit.
        return Pips(DotsOf(item, id), 3);
    }

    // How many of this habit's dots are filled right now: at ≥90 all
    // three, at ≥75 two, else one.
    internal static int DotsOf(ItemDrop.ItemData item, string id)
    {
        // A held habit shows at least one dot even if its lean is low: 80 gives two.
        float v = Of(item).LeanOf(id);
        return v >= 90f ? 3 : v >= 75f ? 2 : 1;
    }

    internal static string Bar(ItemDrop.ItemData item, string id)
    {
        // Four pips across 0 to On, filled to the lean.
        return Pips(BarOf(item, id), 4);
    }

    // How many of BAR's four pips are filled right now.
    internal static int BarOf(ItemDrop.ItemData item, string id)
    {
        // floor(lean / 60 × 4) clamped to 0..4: a lean of 45 fills 3 pips, anything at On or above
        // fills all 4.
        return Mathf.Clamp(Mathf.FloorToInt(Of(item).LeanOf(id) / On * 4f), 0, 4);
    }

    internal static float LeanOf(ItemDrop.ItemData item, string id)
    {
        State s = Of(item);
        return s != null ? s.LeanOf(id) : 0f;
    }

    private static string Pips(int n, int of)
    {
        // Filled circles first, then the rest dimmed with alpha tags and the alpha restored
        // afterwards.
        return new string('\u25CF', n) + (of > n ? "<alpha=#40>" + new string('\u25CF', of - n) + "<alpha=#FF>" : "");
    }

    // The altar tip's paragraph for one habit: where it comes from, the
    // price and the pay, the live lean, the live lock, and what setting
    // it on or off takes. GOOD and BAD colour the pay and price lines.
    internal static string Tip(ItemDrop.ItemData item, Def d, bool has, string good, string bad)
    {
        // The lean is read once up front for the strength lines.
        State s = Of(item);
        int now = Today;
        float leanIt = s.LeanOf(d.Id);
        StringBuilder b = new StringBuilder();
        b.Append("<b>").Append(d.Name).Append("</b>")
            .Append(has ? " " + Dots(item, d.Id) : Lang.T(" — назріває")).Append('\n');
        b.Append(Lang.F("Звідки: {0}.", new object[] { Lang.T(d.FromSrc) })).Append('\n');
        b.Append("<color=").Append(good).Append(">+ ").Append(Lang.T(d.PlusSrc)).Append("</color>\n");
        b.Append("<color=").Append(bad).Append(">− ").Append(Lang.T(d.MinusSrc)).Append("</color>\n\n");
        if (has)
        {
            // Days the lock still has to run, capped at LockDays: arrived day 10, now day 12
            // leaves 3; from day 15 on it is 0 or less and the live lean with the Off threshold is
            // shown instead.
            int waited = Mathf.Min(LockDays, LockDays - (now - s.Since(d.Id)));
            b.Append(waited > 0
                    ? Lang.F("Тримається щонайменше ще {0}.", new object[] { Lang.N(waited, "") })
                    : Lang.F("Сила звички: {0} зі 100 (нижче {1} — зникне).",
                        new object[] { Mathf.RoundToInt(leanIt), Mathf.RoundToInt(Off) }))
                .Append('\n');
            // Held habits show how to lose and how to keep; the not-held branch shows the same
            // texts the other way round.
            b.Append(Lang.F("Щоб позбутися: {0}.", new object[] { Lang.T(d.LoseSrc) })).Append('\n');
            b.Append(Lang.F("Щоб зберегти: {0}.", new object[] { Lang.T(d.KeepSrc) }));
        }
        else
        {
            b.Append(Lang.F("Назріває: {0} зі 100 (від {1} — з'явиться).",
                new object[] { Mathf.RoundToInt(leanIt), Mathf.RoundToInt(On) })).Append('\n');
            b.Append(Lang.F("Щоб з'явилась: {0}.", new object[] { Lang.T(d.KeepSrc) })).Append('\n');
            b.Append(Lang.F("Щоб не з'явилась: {0}.", new object[] { Lang.T(d.LoseSrc) }));
        }
        // The hoard behind a Miser, shown while there is one.
        if (d.Id == "miser" && s.Stash > 0)
            b.Append('\n').Append(Lang.F("У схованці: {0}.",
                new object[] { Lang.N(s.Stash, "монета|монети|монет") }));
        // Past spells of all habits are appended to every habit's tip.
        string past = History(s);
        if (past.Length > 0)
            b.Append("\n\n").Append(past);
        return b.ToString();
    }

    // The panel's «Звички» headline: what a habit is, and the history
    // behind the rows when there are any (Tip carries the per-habit
    // text and the stash line).
    internal static string Explain(ItemDrop.ItemData item)
    {
        // The fixed text describes the rules in words; the LockDays and MaxOn values are not read
        // into it.
        string past = History(Of(item));
        return Lang.T("Звички ворон набуває від того, як ви граєте останніми днями: медовуха, мандри чи дім, бої, годування, пестощі, ніч чи день, море, підземелля, вогонь, негода, кайло, риба, портали, монети, варта… Кожна дає і плюс, і мінус. Звичка з'являється за кілька днів такої поведінки, тримається щонайменше п'ять днів і минає, якщо поведінка зміниться. Не більше двох разом.")
            + (past.Length > 0 ? "\n\n" + past : "");
    }

    // The habits she once had and has since dropped, newest first.
    private static string History(State s)
    {
        // Empty when there is no state or no past habits.
        if (s == null || s.History.Count == 0)
            return "";
        List<string> parts = new List<string>();
        // Walked backwards so the newest spell comes first; malformed entries and unknown ids are
        // skipped.
        for (int i = s.History.Count - 1; i >= 0; i--)
        {
            string e = s.History[i];                // "id@from-to"
            // The last '-' splits the days, so "brawl@3-9" reads days 3 to 9.
            int at = e.IndexOf('@'), dash = e.LastIndexOf('-');
            Def d = at > 0 ? Find(e.Substring(0, at)) : null;
            if (d != null && dash > at)
                parts.Add(Lang.F("{0} (дні {1}–{2})", new object[] { d.Name,
                    e.Substring(at + 1, dash - at - 1), e.Substring(dash + 1) }));
        }
        return parts.Count > 0 ? Lang.F("Колись був: {0}.", new object[] { string.Join(", ", parts.ToArray()) }) : "";
    }

    // raven habits [h|m] — what the raven is being shaped into and how
    // far each lean has got. Also the test hook; without h|m it asks
    // about Hugin.
    internal static string Cmd(Player p, string[] a)
    {
        // "m" or "munin" picks Munin and anything else Hugin; a raven word shifts the subcommand
        // to the third argument, so "habits m lean brawl 70" sets Munin's brawl lean to 70.
        bool munin = a.Length > 1 && (a[1] == "m" || a[1] == "munin");
        int first = a.Length > 1 &&
                    (a[1] == "h" || a[1] == "m" || a[1] == "hugin" || a[1] == "munin")
            ? 2
            : 1;
        ItemDrop.ItemData r = Trust.Worn(munin);
        if (r == null) return Plugin.RavenName(munin) + " не на плечі.";
        State s = Of(r);
        string sub = a.Length > first ? a[first] : "";
        // The id must exist in All; a value that does not parse leaves the lean as it was but the
        // state is still written.
        if (sub == "lean" && a.Length > first + 2 && Find(a[first + 1]) != null)
        {
            if (float.TryParse(a[first + 2], NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
                s.Lean[a[first + 1]] = Mathf.Clamp(v, 0, 100);
            Write(r, s);
        }
        else if (sub == "clear")
        {
            // Removing the string means the next Of sees an empty raw string and starts from a
            // fresh State.
            r.m_customData.Remove(Key);
            return Plugin.RavenName(munin) + ": звички стерто.";
        }
        else if (sub == "day")
        {
            // Weighs the current tally at once as if the morning had come, using today as the day,
            // so lock counts do not advance; the tally is discarded.
            Day.TryGetValue(r, out Tally t);
            Day.Remove(r);
            Weigh(p, r, munin, t, Today);
        }
        // Re-read so the reply shows what Write stored.
        s = Of(r);
        return Plugin.RavenName(munin) + ": " + Leans(s) + "; має: " + Names(s) +
               ". raven habits [h|m] [lean <id> <0-100> | day | clear]";
    }

    // Every lean of at least 1, for the log and the command.
    private static string Leans(State s)
    {
        // Leans under 1 are left out of the listing.
        List<string> top = new List<string>();
        foreach (KeyValuePair<string, float> l in s.Lean)
            if (l.Value >= 1f)
                top.Add(l.Key + " " + Mathf.RoundToInt(l.Value));
        return top.Count > 0 ? string.Join(", ", top.ToArray()) : "nothing leaning";
    }

    private static string Names(State s)
    {
        List<string> have = new List<string>();
        foreach (KeyValuePair<string, int> h in s.OnSince)
            have.Add(h.Key);
        return have.Count > 0 ? string.Join(", ", have.ToArray()) : "none";
    }

    private static bool Night
    {
        // False when there is no environment manager.
        get { return EnvMan.instance != null && EnvMan.IsNight(); }
    }

    private static bool Foul()
    {
        // Rain counts only outdoors and above ground.
        return EnvMan.instance != null && EnvMan.IsWet() && !Senses.Indoors && !Senses.Underground;
    }

    // A player somewhere within r m (the sample's idea of "with folk").
    private static bool Others(Player p, float r)
    {
        // Any other living or dead player object within r metres counts; only null and the player
        // itself are skipped.
        foreach (Player o in Player.GetAllPlayers())
            if (o != null && o != p && Vector3.Distance(o.transform.position, p.transform.position) < r)
                return true;
        return false;
    }

    internal static bool Has(ItemDrop.ItemData item, string id)
    {
        // An inactive raven has no habits as far as every effect is concerned.
        if (item == null || !Trust.Active(item)) return false;
        State s = Of(item);
        return s != null && s.Has(id);
    }

    private static bool Cold(Player p)
    {
        // Cold means night, away from home, above ground and not near heat; a missing player is
        // never cold.
        return p != null && Night && !AtHome(p) && !Senses.Underground && !InHeat(p);
    }

    // Whether the item is Munin (false for anything that is not a raven).
    private static bool MuninOf(ItemDrop.ItemData item)
    {
        // Items that are not ravens give false, which the tipsy check reads as Hugin.
        return RavenItem.IsRaven(item, out bool m) && m;
    }
}
