/*
 * Defines the villager natures as static text rows and turns those rows into the numbers other
 * systems ask for. Born picks a nature for a seed by walking the Share weights against H. Shape
 * then draws each trait inside the row's range with H and the same seed. Row queries such as Whim,
 * Place, Task and SwayBy parse a row once into a dictionary cached on the nature, and return a
 * neutral default for missing keys. Plain or missing natures fall back to trait or tone formulas.
 * WontTake combines the nature's refusal row with age, backstory, bravery and laziness tests. Wire
 * must run during setup to hook themes, look-out range, the language counter and a story condition
 * into other systems.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// What kind of person a generated villager was born as. A nature picks his traits within
    /// ranges, weighs his whims, places, poses and tasks, decides which jobs he refuses, how a
    /// plea or a word reaches him, what gifts he likes and which other natures he gets along with.
    ///
    /// Data rows are space-separated key=value pairs; a bad pair is logged and skipped.
    /// </summary>
    internal sealed class NpcNature
    {
        /// <summary>
        /// Weight used by Born's roulette. The shares listed in All add up to 1 (0.35 for plain
        /// plus nine smaller ones), and any draw that the float sum misses falls to All[0].
        /// </summary>
        internal float Share;
        /// <summary>
        /// Read only by WorksLate; among the listed natures only worker sets it.
        /// </summary>
        internal bool Late;
        /// <summary>
        /// Lazily parsed copies of the matching rows, filled by Table on first query; null means
        /// not parsed yet. All holds one instance per nature, so every villager of that nature
        /// shares these caches.
        /// </summary>
        Dictionary<string, float> _whims, _places, _poses, _leans, _tasks, _likes;
        /// <summary>
        /// Parsed only on the paths where the nature is non-plain and the row is non-empty; other
        /// men go by trait or tone formulas instead.
        /// </summary>
        Dictionary<string, float> _sway, _talk, _takes;
        /// <summary>
        /// Key-to-word maps parsed by WontOf: job to refusal reason, and event kind to reaction
        /// move.
        /// </summary>
        Dictionary<string, string> _wont, _reacts;
        /// <summary>
        /// Voice theme ids built once per nature by Themes, in a fixed order that Themes then
        /// indexes by position.
        /// </summary>
        string[] _themes;

        /// <summary>
        /// Order matters: Born accumulates shares in this order, Match indexes its table by
        /// position, and plain at index 0 is Born's fallback. Plain leaves every row empty, so its
        /// queries take the defaults or the trait-based paths.
        /// </summary>
        internal static readonly List<NpcNature> All = new List<NpcNature>
        {
            new NpcNature { Id = "plain", Share = 0.35f },
            new NpcNature
            {
                Id = "bully", Share = 0.07f, Word = Lang.K("задира"),
                Tip = Lang.K("Лізе в бій першим|першою і чіпляється до слабших."),
                Fight = "defend", Gait = "soldier",
                Traits = "bravery=0.75-0.95 chatty=0.5-0.85 laziness=0.3-0.6",
                Whims = "stretch=3 gaze=1.5 tend=0.4 mend=0.5",
                Places = "edge=0.45 person=0.3 scar=0.4 trophy=0.35 stores=-0.2",
                Poses = "hands_belt=3 hand_belt=2 arms_cross=1.5",
                Leans = "fear=0.4 others=1.5",
                Wont = "cook:pride gatherer:pride cleaner:pride servant:house keeper:pride",
                Moves = "fire_proud_l|fire_proud_r",
                Tasks = "word=0.2 sit=0.2 calm=0.1 look=0.1 beast=0.2 feed=0.4 greet=0.4 mend=0.6 listen=0.5 fire=0.5 light=0.4 hearth=0.7 raven=1.2 trophy=2",
                Likes = "trophy=3 meat=2 drink=1.5 sweet=0.5 flower=0.2",
                Sway = "pride=1.8 gain=1 friend=0.7 duty=0.6 fear=0.4",
                Talk = "door=1.2 insist=1.3 grudge=1.3",
                Takes = "blunt=1.4 joke=1.2 soft=0.5",
            },
            new NpcNature
            {
                Id = "caring", Share = 0.08f, Word = Lang.K("турботливий|турботлива"),
                Tip = Lang.K("Захищає своїх і дбає про кожного в оселі."),
                Fight = "defend",
                Traits = "bravery=0.5-0.8 chatty=0.6-0.9 diligence=0.5-0.8",
                Whims = "tend=3 mend=1.6 guest=0.5",
                Places = "person=0.6 table=0.25 heart=0.25 edge=-0.2",
                Poses = "hands_back=1.5 sit_hands=1.5",
                Leans = "people=1.5 complaint=0.7",
                Wont = "miner:dislike",
                Moves = "fire_nod_l|fire_nod_r",
                Tasks = "word=1.6 feed=2.5 greet=2 sit=1.3 calm=0.8",
                Likes = "flower=2.5 sweet=2 bread=1.5 trophy=0.3",
                Sway = "friend=1.8 duty=1.5 pride=0.6 gain=0.5 fear=0.2",
                Talk = "door=0.6 insist=0.7 grudge=0.6",
                Takes = "soft=1.5 joke=1 blunt=0.7",
            },
            new NpcNature
            {
                Id = "coward", Share = 0.08f, Word = Lang.K("боягуз|боягузка"),
                Tip = Lang.K("Тікає першим|першою, а потім соромиться цього."),
                Fight = "flee", Gait = "meek",
                Traits = "bravery=0.05-0.2 curiosity=0.4-0.8",
                Whims = "gaze=0.5 guest=0.3 wash=0.6",
                Places = "edge=-0.6 scar=-0.6 heart=0.35 table=0.2 person=0.2",
                Poses = "hug_self=2 hands_belt=0.2 hand_belt=0.2 ground_knee=1.5",
                Leans = "fear=1.8",
                Wont = "guard:fear lumber:fear miner:fear keeper:fear",
                Moves = "look_search|fire_sheepish_l|fire_sheepish_r",
                Tasks = "word=1.6 calm=2.5 look=2.5 beast=2.5 sit=1.3 light=1.5 hearth=1.5 greet=0.6 fire=0.8",
                Reacts = "fright:shiver",
                Likes = "sweet=2 bread=1.5 trophy=0.2",
                Sway = "fear=1.7 friend=1.3 gain=1 duty=0.8 pride=0.3",
                Talk = "door=0.8 insist=0.6 grudge=0.8",
                Takes = "soft=1.5 joke=0.8 blunt=0.5",
            },
            new NpcNature
            {
                Id = "lazy", Share = 0.08f, Word = Lang.K("ледар|ледарка"),
                Tip = Lang.K("За будь-якої нагоди кидає роботу й лягає відпочити."),
                Fight = "flee", Gait = "waddle",
                Traits = "laziness=0.75-0.95 diligence=0.1-0.3 bravery=0.25-0.5",
                Whims = "rest=2.5 nap=3 fire=1.5 mend=0.15 tend=0.3 break=2",
                Places = "seat=0.6 fire=0.35 table=0.25 stores=-0.4 craft=-0.4 roam=-0.2",
                Poses = "ground_back=2.5 sit_elbows=1.5 hands_back=0.4",
                Leans = "complaint=1.4 work=0.5",
                Wont = "guard:lazy smelter:lazy lumber:lazy miner:lazy cleaner:lazy servant:lazy cook:lazy",
                Moves = "yawn|scratch_head|stretch_up",
                Tasks = "fire=2 hearth=1.6 light=1.2 fireside=1.5 beast=1.3 look=0.5 feed=0.3 greet=0.3",
                Likes = "sweet=2.5 drink=2 bread=1.3 shiny=0.6",
                Sway = "gain=1.8 friend=1 fear=0.8 pride=0.7 duty=0.3",
                Talk = "door=1.1 insist=0.8 grudge=0.7",
                Takes = "joke=1.4 soft=1.1 blunt=0.6",
            },
            new NpcNature
            {
                Id = "loner", Share = 0.07f, Word = Lang.K("самітник|самітниця"),
                Tip = Lang.K("Тримається осторонь, говорить мало."),
                Fight = "flee", Gait = "meek",
                Traits = "chatty=0.05-0.2 curiosity=0.2-0.5 bravery=0.3-0.6",
                Whims = "gaze=2.5 guest=0.1 wash=1.5",
                Places = "edge=0.6 roam=0.35 table=-0.7 person=-0.7 heart=-0.3 fire=-0.25",
                Poses = "arms_cross=2.5 hands_back=1.5",
                Leans = "people=0.3 others=0.5 news=0.5",
                Wont = "servant:house cook:dislike",
                Moves = "turn_away|turn_away|shrug_small",
                Tasks = "word=0.3 fireside=0.1 greet=0.1 news=0.2 feed=0.3 listen=0.3 sit=0.4 look=0.6 stars=1.5",
                Likes = "fish=2.5 mushroom=2 shiny=0.6 drink=0.5",
                Sway = "duty=1.4 gain=1.2 pride=0.9 fear=0.5 friend=0.4",
                Talk = "door=1.5 insist=0.7 grudge=1",
                Takes = "blunt=1.4 soft=0.6 joke=0.5",
            },
            new NpcNature
            {
                Id = "nosy", Share = 0.07f, Word = Lang.K("пронира"),
                Tip = Lang.K("Усюди заглядає і все про всіх знає."),
                Fight = "flee",
                Traits = "curiosity=0.85-1 chatty=0.6-0.9 bravery=0.25-0.5",
                Whims = "gaze=1.5 guest=1.8",
                Places = "watch=0.7 trophy=0.5 stores=0.45 ravens=0.45 craft=0.3 person=0.35",
                Poses = "hand_belt=1.5",
                Leans = "news=1.8 others=1.5",
                Wont = "miner:dislike lumber:dislike smelter:dislike",
                Moves = "listen_in|listen_in|point_at|scratch_head|shade_eyes",
                Tasks = "news=2.5 raven=2.5 look=1.5 trophy=1.5 greet=1.5",
                Likes = "shiny=3 trophy=1.5 mushroom=1.2",
                Sway = "gain=1.6 friend=1.3 pride=0.8 duty=0.7 fear=0.6",
                Talk = "door=0.6 insist=0.9 grudge=0.8",
                Takes = "joke=1.4 soft=1 blunt=0.8",
            },
            new NpcNature
            {
                Id = "worker", Share = 0.08f, Word = Lang.K("трудяга"),
                Tip = Lang.K("Працює довше за інших і не терпить ледарів."),
                Fight = "wary", Late = true,
                Traits = "diligence=0.85-1 laziness=0.02-0.1 bravery=0.4-0.7 chrono=-1.5--0.5",
                Whims = "rest=0.3 fire=0.5 guest=0.2 gaze=0.5 mend=2.5 tend=2",
                Places = "craft=0.5 stores=0.45 heart=0.15 seat=-0.3 table=-0.1 roam=-0.3",
                Poses = "hands_belt=1.5 ground_back=0.3",
                Leans = "work=1.8 complaint=0.7",
                Wont = "servant:house",
                Moves = "wipe_brow|back_ache",
                Tasks = "fireside=0.3 listen=0.4 sit=0.5 fire=0.5 news=0.5 light=0.8 trophy=0.8",
                Likes = "meat=2 bread=2 fish=1.3 flower=0.4 shiny=0.4",
                Sway = "duty=1.8 pride=1.2 friend=0.9 gain=0.8 fear=0.4",
                Talk = "door=1 insist=1.1 grudge=1",
                Takes = "blunt=1.5 joke=0.8 soft=0.7",
            },
            new NpcNature
            {
                Id = "reveller", Share = 0.07f, Word = Lang.K("гуляка"),
                Tip = Lang.K("Шукає компанію, вечори проводить біля вогню."),
                Fight = "wary", Gait = "spry",
                Traits = "chatty=0.85-1 laziness=0.45-0.7 diligence=0.25-0.5 bravery=0.45-0.7 chrono=0.5-1.5",
                Whims = "fire=2.5 guest=1.6 mend=0.4",
                Places = "table=0.6 fire=0.55 person=0.55 edge=-0.4 stores=-0.3",
                Poses = "ground_back=1.5 hand_belt=1.5",
                Leans = "joy=1.6 people=1.4 others=1.3",
                Wont = "guard:dislike miner:dislike smelter:dislike servant:house cleaner:lazy",
                Moves = "toast|toast|drink|talk_hands|fire_laugh_l|fire_laugh_r",
                Tasks = "word=1.3 fireside=2.5 trophy=1.8 greet=1.6 listen=1.5 news=1.5 sit=1.2",
                Likes = "drink=3 meat=1.5 sweet=1.3 mushroom=0.5",
                Sway = "friend=1.8 gain=1.2 pride=1 fear=0.5 duty=0.4",
                Talk = "door=0.7 insist=1 grudge=0.6",
                Takes = "joke=1.6 soft=1 blunt=0.7",
            },
            new NpcNature
            {
                Id = "grumbler", Share = 0.05f, Word = Lang.K("буркун|буркотуха"),
                Tip = Lang.K("Завжди чимось невдоволений|невдоволена, але робить, що треба."),
                Fight = "wary", Tone = "бурч",
                Traits = "chatty=0.45-0.7 diligence=0.5-0.75 bravery=0.4-0.7 laziness=0.2-0.45",
                Whims = "mend=1.3 gaze=0.7",
                Places = "stores=0.25 person=0.1",
                Poses = "arms_cross=2 sit_elbows=1.5",
                Leans = "complaint=2 joy=0.5",
                Wont = "servant:house cleaner:pride",
                Moves = "wave_off|shrug_small|arms_open",
                Tasks = "word=0.6 sit=0.6 fireside=0.7 fire=1.3 light=1.3 hearth=1.4",
                Likes = "bread=2 meat=1.5 shiny=0.3 flower=0.3",
                Sway = "duty=1.4 gain=1.3 pride=0.9 friend=0.6 fear=0.5",
                Talk = "door=1.3 insist=1.6 grudge=1.5",
                Takes = "blunt=1.5 soft=0.5 joke=0.6",
            },
        };

        /// <summary>
        /// Checked by id; the plain nature has empty rows, so SwayBy, TalkBy, TakesBy and ByWhoItIs
        /// treat it like having no nature at all.
        /// </summary>
        internal bool Plain { get { return Id == "plain"; } }
        /// <summary>
        /// Linear search over All; an unknown id gives null.
        /// </summary>
        internal static NpcNature Find(string id)
        {
            foreach (var n in All) if (n.Id == id) return n;
            return null;
        }

        /// <summary>
        /// Liking between two natures, keyed "a+b". Match looks the key up in both orders, so each
        /// pair is listed once, and any pair not listed scores 0.
        /// </summary>
        static readonly Dictionary<string, float> Pairs = new Dictionary<string, float>
        {
            { "bully+coward", -0.35f },
            { "bully+loner", -0.2f },
            { "bully+bully", -0.2f },
            { "bully+caring", -0.15f },
            { "bully+reveller", 0.15f },
            { "worker+lazy", -0.35f },
            { "worker+worker", 0.15f },
            { "worker+grumbler", 0.1f },
            { "worker+reveller", -0.15f },
            { "caring+coward", 0.2f },
            { "caring+caring", 0.2f },
            { "caring+loner", 0.05f },
            { "caring+reveller", 0.15f },
            { "reveller+reveller", 0.25f },
            { "reveller+loner", -0.25f },
            { "reveller+grumbler", -0.2f },
            { "reveller+lazy", 0.15f },
            { "nosy+loner", -0.3f },
            { "nosy+nosy", 0.1f },
            { "nosy+reveller", 0.15f },
            { "grumbler+grumbler", 0.15f },
            { "grumbler+lazy", -0.15f },
        };

        /// <summary>
        /// Used by Manner only when the nature row has no Fight word, which among All is just
        /// plain. Bravery 0.72 or more defends, below 0.4 flees, and values in between are wary.
        /// </summary>
        internal static float FightFrom = 0.72f, RunBelow = 0.4f;
        /// <summary>
        /// BullyLooks is the look-out range LooksOut gives generated bullies. The other three are
        /// the laziness and bravery thresholds ByWhoItIs uses to refuse guard, heavy and servant
        /// work.
        /// </summary>
        internal static float BullyLooks = 18f, LazyNoWatch = 0.7f, BraveNoWork = 0.3f, ProudFrom = 0.72f;
        /// <summary>
        /// HouseShare and DislikeShare are the chances that a plain man is born refusing servant
        /// work, or disliking any one other job. SlackFrom is the laziness at which smelting is
        /// refused.
        /// </summary>
        internal static float HouseShare = 0.5f, DislikeShare = 0.12f, SlackFrom = 0.75f;
        /// <summary>
        /// Bumped on every language change (see Wire). Cached refusal lines tagged with an older
        /// value are rebuilt, so they come out in the new language.
        /// </summary>
        static int _langNow;

        /// <summary>
        /// Refusal lines per reason word. Say picks one by hashing the man's seed with the job, so
        /// the same man gives the same line for the same job.
        /// </summary>
        static readonly Dictionary<string, string[]> Refuse = new Dictionary<string, string[]>
        {
            { "pride", new[] {
                Lang.K("Знайди для цього когось іншого. Я до такого не нахилюся."),
                Lang.K("Я не для того тут вижив|вижила, щоб таким займатися."),
                Lang.K("Сміятимуться ж усі. Ні."),
                Lang.K("Дай мені справжню роботу, а це хай роблять інші."),
                Lang.K("Не моє це діло, і не проси."),
                Lang.K("Таке нехай роблять ті, хто нічого кращого не вміє.") } },
            { "house", new[] {
                Lang.K("У чужому домі порядкувати не стану, хоч ми й ладнаємо."),
                Lang.K("Я не прислуга. Навіть у тебе."),
                Lang.K("Працювати на оселю — так. Бігати по чужих кімнатах — ні."),
                Lang.K("Добре, що ми ладнаємо, але слугою я не буду."),
                Lang.K("Хай твій дім доглядає той, кому це до душі."),
                Lang.K("Я сюди прийшов|прийшла жити, а не прислуговувати.") } },
            { "fear", new[] {
                Lang.K("Туди? Ні. Я ще хочу побачити завтрашній день."),
                Lang.K("Від самої думки ноги підкошуються. Не можу."),
                Lang.K("Я тебе підведу, щойно щось трапиться. Краще не треба."),
                Lang.K("Страшно мені. Соромно казати, але страшно."),
                Lang.K("Хай це робить хтось сміливіший."),
                Lang.K("Ні, ні й ні. Шукай іншого.") } },
            { "lazy", new[] {
                Lang.K("Це ж цілий день спину гнути. Ні, дякую."),
                Lang.K("Надто багато роботи. Дай щось простіше."),
                Lang.K("А коли ж відпочивати? Ні, це не для мене."),
                Lang.K("Від самої думки втомлююся."),
                Lang.K("Я за таке не візьмуся: ні сьогодні, ні завтра."),
                Lang.K("Хай старається той, кому більше за всіх треба.") } },
            { "weak", new[] {
                Lang.K("Не ті в мене сили для такого."),
                Lang.K("Спина й ноги цього вже не витримають."),
                Lang.K("Хотів|Хотіла б, та тіло не дозволить."),
                Lang.K("Я б і радий|рада, та це вже не для мого тіла."),
                Lang.K("Дай роботу, яку я справді подужаю."),
                Lang.K("Упаду на першому ж дні. Ні.") } },
            { "dislike", new[] {
                Lang.K("Не лежить душа до цього."),
                Lang.K("Що завгодно, тільки не це."),
                Lang.K("Пробував|Пробувала колись. Більше не хочу."),
                Lang.K("Ні, це не моє."),
                Lang.K("Візьмуся за щось інше, а це — ні."),
                Lang.K("Нудьга смертна. Пошукай когось іншого.") } },
        };

        /// <summary>
        /// Deterministic draw in [0,1] from a seed and a key. It XORs the seed with the key's hash,
        /// then mixes the bits with alternating shifts and multiplies. Different keys such as
        /// "nature", Id+"bravery" or "wont_guard" give separate draws from one seed.
        /// </summary>
        internal static float H(uint own, string what)
        {
            uint v = own ^ (uint)what.GetStableHashCode();
            v ^= v >> 15; v *= 0x2C1B3C6Du; v ^= v >> 12; v *= 0x297A2D39u; v ^= v >> 15;
            // Keeps the low 20 bits and divides by 2^20-1, so both 0 and exactly 1.0 can come out;
            // callers that index arrays must allow for 1.0.
            return (v & 0xFFFFFu) / 1048575f;
        }

        /// <summary>
        /// Roulette over Share in All order. For p = 0.40, the running sum is 0.35 after plain (not
        /// past p), then 0.42 after bully, so bully is chosen.
        /// </summary>
        internal static NpcNature Born(uint own)
        {
            float p = H(own, "nature"), acc = 0f;
            foreach (var n in All) { acc += n.Share; if (p < acc) return n; }
            // Reached only when p is not below the float sum of all shares, for example p = 1.0;
            // plain is returned then.
            return All[0];
        }

        /// <summary>
        /// Invariant culture, so "0.75" parses the same whatever the machine's locale uses as a
        /// decimal mark.
        /// </summary>
        static bool Number(string s, out float v) =>
            float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);

        /// <summary>
        /// Each "key=lo-hi" pair in Traits becomes one trait value on the persona, drawn with
        /// H(own, Id+key). For bully, "bravery=0.75-0.95" with a draw of 0.5 gives 0.85. Pairs
        /// without a valid range are logged and skipped.
        /// </summary>
        internal void Shape(uint own, NpcPersona p)
        {
            foreach (var part in Traits.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // The dash is searched from eq+2 so that a minus right after '=' counts as the
                // sign of lo. For "chrono=-1.5--0.5", eq is 6 and the search from 8 finds the dash
                // at 11, so lo is "-1.5" and hi is "-0.5".
                int eq = part.IndexOf('='), dash = part.IndexOf('-', eq + 2);
                if (eq <= 0 || dash < 0 || !Number(part.Substring(eq + 1, dash - eq - 1), out float lo) ||
                    !Number(part.Substring(dash + 1), out float hi)) { Npcs.Log("nature " + Id + ": no range in «" + part + "»"); continue; }
                string key = part.Substring(0, eq);
                // Mathf.Lerp clamps its third argument to [0,1]. H already stays in that range, so
                // the value always lies between lo and hi.
                p.Put(key, Mathf.Lerp(lo, hi, H(own, Id + key)));
            }
        }

        /// <summary>
        /// Gives null when the actor is missing or destroyed (through Unity's bool conversion), or
        /// when his persona has no nature.
        /// </summary>
        internal static NpcNature Of(NpcActor a) => a ? NpcPersona.Of(a).Nature : null;
        internal static bool Is(NpcActor a, string id) { var n = Of(a); return n != null && n.Id == id; }

        /// <summary>flee | wary | defend | hunt. Shipped folk keep their own; a generated man
        /// takes it from his nature's row, and failing that from his bravery.</summary>
        internal static string Manner(NpcActor a)
        {
            // A missing actor or definition is treated as one who flees.
            if (!a || a.Def == null) return "flee";
            var d = a.Def;
            // Shipped (non-generated) folk keep the Fight of their definition, whatever their
            // persona says.
            if (!d.Generated) return d.Fight;
            var p = NpcPersona.Of(a);
            if (p.Nature == null) return d.Fight;
            // Every nature in All except plain names a Fight word, so in practice only plain men
            // reach the bravery line below.
            if (p.Nature.Fight.Length > 0) return p.Nature.Fight;
            // Example: bravery 0.5 is below 0.72 and not below 0.4, so the man is "wary".
            return p.Bravery >= FightFrom ? "defend" : p.Bravery < RunBelow ? "flee" : "wary";
        }

        /// <summary>
        /// Only defend and hunt count as fighting; wary does not.
        /// </summary>
        internal static bool Fighter(NpcActor a) { var m = Manner(a); return m == "defend" || m == "hunt"; }

        /// <summary>
        /// A hired guard defends regardless of his own manner.
        /// </summary>
        internal static string FightNow(NpcActor a) => Guard.Hired(a) ? "defend" : Manner(a);

        internal static void SyncFight(NpcActor a)
        {
            // Only generated men with a mind are synced. The mind's style name, lowercased, is
            // compared with the wanted manner, and a "fight ..." order goes to the Routine layer
            // only when they differ, so repeated calls do not re-issue it.
            if (!a || !a.Mind || a.Def == null || !a.Def.Generated) return;
            string now = FightNow(a);
            if (a.Mind.Style.ToString().ToLowerInvariant() != now) a.Mind.Do("fight " + now, NpcMind.Layer.Routine);
        }

        /// <summary>
        /// Generated men may fight unless they flee, so wary counts. Shipped folk may fight only if
        /// they defend or hunt.
        /// </summary>
        internal static bool MayFight(NpcActor a) { return a && a.Def != null && (a.Def.Generated ? Manner(a) != "flee" : Fighter(a)); }

        /// <summary>
        /// Registered in NpcMind.LookOuts by Wire; gives generated bullies a range of 18 and
        /// everyone else 0.
        /// </summary>
        static float LooksOut(NpcActor a) =>
            !a || a.Def == null || !a.Def.Generated || !Is(a, "bully") ? 0f : BullyLooks;

        /// <summary>
        /// Returns the spoken refusal, or null if he takes the job. The order is the cached answer,
        /// then the nature's row, then a knack that can cancel a dislike, then personal tests, and
        /// then the chosen line.
        /// </summary>
        internal static string WontTake(NpcActor a, string job)
        {
            if (!a || a.Def == null || !a.Def.Generated || string.IsNullOrEmpty(job)) return null;
            var p = NpcPersona.Of(a);
            string cut;
            // A cache hit needs the current language tag. A cached null (he will take it) also
            // counts as a hit, since TryGetValue succeeds and hands back the stored null.
            if (p.RefusalsAt == _langNow && p.Refusals != null && p.Refusals.TryGetValue(job, out cut)) return cut;
            string why = null;
            if (p.Nature != null)
            {
                // Parsed once per nature and shared by all its men.
                if (p.Nature._wont == null) p.Nature._wont = WontOf(p.Nature.Wont);
                p.Nature._wont.TryGetValue(job, out why);
            }
            // A knack for the job outweighs a plain dislike from the nature row, but not pride,
            // fear, lazy or house.
            if (why == "dislike" && NpcBackstory.Knack(a, job) > 0f) why = null;
            // Personal tests run only when the nature gave no reason.
            why = why ?? ByWhoItIs(a, p, job);
            cut = why != null ? Say(a, job, why) : null;
            // Answers are kept only for men with a backstory. A stale dictionary from an older
            // language is replaced before storing.
            if (NpcBackstory.Has(a)) { if (p.Refusals == null || p.RefusalsAt != _langNow) { p.Refusals = new Dictionary<string, string>(); p.RefusalsAt = _langNow; } p.Refusals[job] = cut; }
            return cut;
        }

        /// <summary>
        /// Tests run in a fixed order and the first hit wins, so a limping coward asked to guard
        /// answers "weak", not "fear". An Age of 2 counts as elder.
        /// </summary>
        static string ByWhoItIs(NpcActor a, NpcPersona p, string job)
        {
            var who = NpcSettlers.Of(a);
            bool elder = who != null && who.Age == 2;
            // Without a Zdo the seed is 1, so all such men share the same chance-based draws.
            uint own = a.Zdo != null ? NpcKit.Seed(a.Zdo) : 1;
            bool heavy = job == "lumber" || job == "miner";
            // Guard, lumber and mining work are refused as too heavy by elders and by men whose
            // backstory holds that fact.
            if ((job == "guard" || heavy) &&
                (elder || NpcBackstory.Fact(a, "кульгає"))) return "weak";
            // Uses Manner, not FightNow, so a man who flees by nature refuses even though hiring
            // would make him defend.
            if (job == "guard" && Manner(a) == "flee") return "fear";
            if (job == "guard" && p.Laziness >= LazyNoWatch) return "lazy";
            // Example: bravery 0.25 is below 0.3, so lumber or mining is refused out of fear.
            if (heavy && p.Bravery < BraveNoWork) return "fear";
            if (job == "smelter" && p.Laziness >= SlackFrom) return "lazy";
            // A brave man (bravery 0.72 or more) refuses servant work with the "house" reason,
            // whatever his nature.
            if (job == "servant" && p.Bravery >= ProudFrom) return "house";
            // A knack stops only the chance-based refusals below; the tests above have already
            // run.
            if (NpcBackstory.Knack(a, job) > 0f) return null;
            // About half of plain or natureless men refuse servant work. The roll uses its own
            // key, so it does not depend on the other job draws.
            if (job == "servant" && (p.Nature == null || p.Nature.Plain) &&
                H(own, "wont_servant") < HouseShare) return "house";
            // a plain man may be born disliking a job
            if ((p.Nature == null || p.Nature.Plain) && job != "servant" &&
                H(own, "wont_" + job) < DislikeShare) return "dislike";
            // No test fired, so he takes the job. For other jobs a plain man refuses about 12% of
            // the time, with a separate draw per job because the job name is part of the key.
            return null;
        }

        /// <summary>
        /// Parses "key:value" pairs. A pair without a colon, or starting with one, is dropped
        /// silently, and a later duplicate key overwrites an earlier one. Also used for Reacts
        /// rows.
        /// </summary>
        static Dictionary<string, string> WontOf(string row)
        {
            var d = new Dictionary<string, string>();
            foreach (var p in row.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int c = p.IndexOf(':');
                if (c > 0) d[p.Substring(0, c)] = p.Substring(c + 1);
            }
            return d;
        }

        static string Say(NpcActor a, string job, string why)
        {
            // A reason word with no lines is logged and answered with a generic line instead of
            // failing.
            if (!Refuse.TryGetValue(why, out var cut))
            {
                Npcs.Log("nature: no words for a refusal «" + why + "»");
                return Lang.T("Цієї роботи не візьме.");
            }
            uint own = a.Zdo != null ? NpcKit.Seed(a.Zdo) : 1;
            // The index is floor(H*len) % len. With six lines a draw of 0.5 gives index 3, and a
            // draw of exactly 1.0 gives 6, which wraps to 0.
            return a.Form(Lang.T(cut[(int)(H(own, "say_" + job) * cut.Length) % cut.Length]));
        }

        /// <summary>
        /// Parses a "key=number" row once into the given cache field, and returns that cached table
        /// on every later call. Bad pairs are logged and skipped, and duplicate keys keep the last
        /// value. An empty row yields an empty table, so every lookup gets the default.
        /// </summary>
        static Dictionary<string, float> Table(ref Dictionary<string, float> kept, string row)
        {
            if (kept != null) return kept;
            kept = new Dictionary<string, float>();
            foreach (var p in row.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                if (p.IndexOf('=') > 0 && Number(p.Substring(p.IndexOf('=') + 1), out float v)) kept[p.Substring(0, p.IndexOf('='))] = v;
                else Npcs.Log("nature: no number in «" + p + "»");
            return kept;
        }

        /// <summary>
        /// Default for keys missing from the table.
        /// </summary>
        static float Read(Dictionary<string, float> t, string key, float none) { return t.TryGetValue(key, out var v) ? v : none; }
        /// <summary>
        /// Each lookup returns the nature's number or a neutral default. Place defaults to 0 and
        /// allows negative values, while the others default to 1. A null nature also gets the
        /// default.
        /// </summary>
        internal static float Whim(NpcNature n, string id) { return n != null ? Read(Table(ref n._whims, n.Whims), id, 1f) : 1f; }
        internal static float Place(NpcNature n, string kind) { return n != null ? Read(Table(ref n._places, n.Places), kind, 0f) : 0f; }
        internal static float Pose(NpcNature n, string pose) { return n != null ? Read(Table(ref n._poses, n.Poses), pose, 1f) : 1f; }
        internal static float Lean(NpcNature n, string group) { return n != null ? Read(Table(ref n._leans, n.Leans), group, 1f) : 1f; }
        internal static float Task(NpcNature n, string kind) { return n != null ? Read(Table(ref n._tasks, n.Tasks), kind, 1f) : 1f; }
        internal static float Like(NpcNature n, string kind) { return n != null ? Read(Table(ref n._likes, n.Likes), kind, 1f) : 1f; }

        /// <summary>How much a plea of a given kind counts for a man. His nature's row decides;
        /// a man without one, or a plain man, goes by his bravery, diligence, laziness and chat.</summary>
        internal static float SwayBy(NpcActor a, string way)
        {
            var p = NpcPersona.Of(a);
            var n = p.Nature;
            // Only a non-plain nature with a Sway row uses its table. Otherwise the plea's weight
            // follows one trait. With bravery 0.5, pride gives 0.5+1.1*0.5 = 1.05 and fear gives
            // 1.5-1.1*0.5 = 0.95.
            if (n != null && !n.Plain && n.Sway.Length > 0) return Read(Table(ref n._sway, n.Sway), way, 1f);
            switch (way)
            {
                case "pride": return Mathf.Lerp(0.5f, 1.6f, p.Bravery);
                case "fear": return Mathf.Lerp(1.5f, 0.4f, p.Bravery);
                case "duty": return Mathf.Lerp(0.5f, 1.6f, p.Diligence);
                case "gain": return Mathf.Lerp(0.6f, 1.5f, p.Laziness);
                case "friend": return Mathf.Lerp(0.6f, 1.5f, p.Chatty);
            }
            // Any plea kind not named above counts as 1.
            return 1f;
        }

        /// <summary>How a man carries talk — a shut door, insisting, a grudge. His nature's row
        /// decides; otherwise his tones do.</summary>
        internal static float TalkBy(NpcActor a, string key)
        {
            var p = NpcPersona.Of(a);
            var n = p.Nature;
            // Non-plain natures with a Talk row answer from it. Everyone else goes by tone words
            // matched as substrings of NpcPhrases.Tones, so one tone string can match several of
            // them.
            if (n != null && !n.Plain && n.Talk.Length > 0) return Read(Table(ref n._talk, n.Talk), key, 1f);
            var tone = NpcPhrases.Tones(a);
            switch (key)
            {
                // Moves from 1.3 for a silent man to 0.7 for a chatty one. Chatty 0.5 gives 1.0,
                // or 1.2 when the grumbling tone is present.
                case "door": return Mathf.Lerp(1.3f, 0.7f, p.Chatty) * (tone.Contains("бурч") ? 1.2f : 1f);
                // The first matching tone decides, so the grumbling tone wins over the timid one
                // when both are present.
                case "insist": return tone.Contains("бурч") ? 1.4f : tone.Contains("боязк") ? 0.7f : 1f;
                case "grudge": return tone.Contains("бурч") ? 1.3f : tone.Contains("весел") ? 0.7f : 1f;
            }
            return 1f;
        }

        /// <summary>How a kind of word — soft, blunt or a joke — reaches him. His nature's row
        /// decides; otherwise his tones do, kept between 0.4 and 1.8.</summary>
        internal static float TakesBy(NpcActor a, string air)
        {
            var p = NpcPersona.Of(a);
            var n = p.Nature;
            if (n != null && !n.Plain && n.Takes.Length > 0) return Read(Table(ref n._takes, n.Takes), air, 1f);
            var tone = NpcPhrases.Tones(a);
            // Tone factors multiply. A "soft" word to a man with both the grumbling and the timid
            // tone gives 0.6*1.4 = 0.84. The clamp applies only to this tone path; nature rows are
            // returned as written.
            float w = 1f;
            switch (air)
            {
                case "soft":
                    if (tone.Contains("бурч")) w *= 0.6f;
                    if (tone.Contains("боязк")) w *= 1.4f;
                    if (tone.Contains("смілив")) w *= 0.75f;
                    if (tone.Contains("стар")) w *= 1.15f;
                    break;
                case "blunt":
                    if (tone.Contains("бурч")) w *= 1.3f;
                    if (tone.Contains("боязк")) w *= 0.6f;
                    if (tone.Contains("весел")) w *= 0.85f;
                    if (tone.Contains("смілив")) w *= 1.25f;
                    break;
                case "joke":
                    if (tone.Contains("бурч")) w *= 0.7f;
                    if (tone.Contains("весел")) w *= 1.4f;
                    if (tone.Contains("стар")) w *= 0.85f;
                    if (tone.Contains("мол")) w *= 1.2f;
                    break;
            }
            return Mathf.Clamp(w, 0.4f, 1.8f);
        }

        /// <summary>
        /// The order matters for ties in BestAir.
        /// </summary>
        internal static readonly string[] Airs = { "soft", "blunt", "joke" };
        /// <summary>
        /// Returns null unless some air reaches 1.2, and a tie goes to the later air because the
        /// test is &gt;=. For bully, blunt at 1.4 beats joke at 1.2 and soft at 0.5.
        /// </summary>
        internal static string BestAir(NpcActor a)
        {
            string at = null; float best = 1.2f;
            foreach (var w in Airs) { float v = TakesBy(a, w); if (v >= best) { best = v; at = w; } }
            return at;
        }
        internal static string AirWord(string air)
        {
            // A null or unknown air gets the soft wording.
            switch (air) { case "blunt": return Lang.T("пряме слово"); case "joke": return Lang.T("жарт"); default: return Lang.T("лагідне слово"); }
        }

        internal static readonly string[] Ways = { "pride", "gain", "fear", "friend", "duty" };
        /// <summary>
        /// Always returns one of Ways, since best starts at -1. Ties go to the earlier way because
        /// the test is strict. With every relevant trait at 0.5, pride, gain, friend and duty all
        /// give 1.05 and fear 0.95, so the result is pride.
        /// </summary>
        internal static string BestWay(NpcActor a)
        {
            string w = Ways[0]; float best = -1f;
            foreach (var way in Ways) { float v = SwayBy(a, way); if (v > best) { best = v; w = way; } }
            return w;
        }
        internal static string WayWord(string way)
        {
            // Any other value, duty included, gets the duty wording.
            switch (way)
            {
                case "pride": return Lang.T("гордістю");
                case "gain": return Lang.T("вигодою");
                case "fear": return Lang.T("страхом");
                case "friend": return Lang.T("дружбою");
                default: return Lang.T("обов'язком");
            }
        }

        /// <summary>
        /// Looks up a move for an event kind in the nature's Reacts row, parsed once with WontOf.
        /// Among All only coward has a row, mapping "fright" to "shiver"; everything else gives
        /// null.
        /// </summary>
        internal static string Reaction(NpcActor a, string kind)
        {
            var n = Of(a);
            if (n == null || n.Reacts.Length == 0) return null;
            if (n._reacts == null) n._reacts = WontOf(n.Reacts);
            return n._reacts.TryGetValue(kind, out var move) ? move : null;
        }

        /// <summary>
        /// Radius, measured on the ground plane (XZ), within which a caring villager notices
        /// someone hurt.
        /// </summary>
        internal static float ComfortNear = 8f;
        /// <summary>
        /// Walks the live villagers. The first one who passes every filter turns to the hurt one
        /// and plays the calm_down clip, and at most one comforts. If his clip fails to start, the
        /// search goes on to the next one.
        /// </summary>
        internal static void Comfort(NpcActor hurt)
        {
            if (!hurt) return;
            foreach (var c in NpcActor.Live)
            {
                if (!c || c == hurt || !c.Owned || !c.Body || !c.Mind || Utils.DistanceXZ(c.transform.position, hurt.transform.position) > ComfortNear) continue;
                if (!Is(c, "caring") || !c.Mind.AtLeisure || c.Mind.SeatedNow) continue;
                if (!c.Body.ClipFree || !NpcClock.Seen(c)) continue;
                // Facing comes before the clip so the gesture plays toward the hurt villager.
                c.Mind.Face(hurt.transform.position);
                if (c.Body.Clip("calm_down", 0f)) { Npcs.Log(c.Who + ": comforts " + hurt.Who); return; }
            }
        }

        /// <summary>
        /// True only for natures with Late set.
        /// </summary>
        internal static bool WorksLate(NpcActor a) { var n = Of(a); return n != null && n.Late; }

        /// <summary>
        /// Nature-by-nature liking table, built on the first Match call and sized from All at that
        /// moment.
        /// </summary>
        static float[,] _match;
        internal static float Match(NpcActor a, NpcActor o)
        {
            var na = Of(a); var nb = Of(o);
            if (na == null || nb == null) return 0f;
            if (_match == null)
            {
                _match = new float[All.Count, All.Count];
                // Positions are stored on each nature, so later lookups index the table directly
                // instead of searching All.
                for (int i = 0; i < All.Count; i++) All[i]._index = i;
                for (int i = 0; i < All.Count; i++) for (int j = 0; j < All.Count; j++)
                        if (Pairs.TryGetValue(All[i].Id + "+" + All[j].Id, out float v) || Pairs.TryGetValue(All[j].Id + "+" + All[i].Id, out v))
                            _match[i, j] = v;
            }
            // A nature that was not in All when the table was built keeps index -1 and matches 0
            // with everyone.
            if (na._index < 0 || nb._index < 0) return 0f;
            return _match[na._index, nb._index];
        }

        /// <summary>
        /// Adds weighted voice themes for non-plain natures. The base theme always gets 28. The
        /// fled or fought theme gets 75 while the last fight value is below 90, the work theme 32
        /// while on the Job layer, the evening theme 30, and the build theme 42 while the player is
        /// in place mode.
        /// </summary>
        static void Themes(NpcActor a, Player p, List<KeyValuePair<string, float>> themes)
        {
            var nature = Of(a);
            if (nature == null || nature.Plain || a.Mind == null) return;
            if (nature._themes == null)
            {
                string root = "nature_" + nature.Id;
                nature._themes = new[] { root, root + "_fled", root + "_fought", root + "_work", root + "_evening", root + "_build" };
            }
            themes.Add(new KeyValuePair<string, float>(nature._themes[0], 28f));
            // The close flag picks the "_fled" theme; otherwise "_fought" is used.
            if (NpcMind.FoughtOf(a, out bool close, out _) < 90f)
                themes.Add(new KeyValuePair<string, float>(close ? nature._themes[1] : nature._themes[2], 75f));
            if (a.Worker != null && a.Worker.Works && NpcMind.LayerNow(a) == NpcMind.Layer.Job)
                themes.Add(new KeyValuePair<string, float>(nature._themes[3], 32f));
            if (NpcVoice.DayPart() == "evening") themes.Add(new KeyValuePair<string, float>(nature._themes[4], 30f));
            if (p && p.InPlaceMode()) themes.Add(new KeyValuePair<string, float>(nature._themes[5], 42f));
        }

        /// <summary>
        /// Each call adds the hooks again, so it belongs in one-time setup.
        /// </summary>
        internal static void Wire()
        {
            NpcVoice.Sources.Add(Themes);
            // Language changes invalidate the refusal lines cached by WontTake.
            Lang.Changed += () => _langNow++;
            NpcMind.LookOuts.Add(LooksOut);
            // Story condition "nature <id>": true when the current talk partner has that nature.
            // Here w[0] is the word itself and w[1] the id.
            StoryCond.Register("nature", new StoryCond.Kind
            {
                Usage = "nature <id>   (його вдача: plain bully caring coward lazy loner nosy worker reveller grumbler)",
                Test = (p, w) => NpcTalk.Him != null && w.Length > 1 && Is(NpcTalk.Him, w[1]),
            });
        }

        /// <summary>
        /// Rows default to empty strings, so Split, Length checks and table parsing work for
        /// natures that leave a row out; plain leaves them all out.
        /// </summary>
        internal string Id = "", Word = "", Tip = "", Fight = "", Traits = "";
        internal string Whims = "", Places = "", Poses = "", Leans = "", Tone = "", Gait = "";
        internal string Wont = "", Moves = "", Tasks = "", Reacts = "", Likes = "", Sway = "", Talk = "", Takes = "";
        /// <summary>
        /// Stays -1 until Match first builds its table.
        /// </summary>
        int _index = -1;
    }
}
