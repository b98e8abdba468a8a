using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace WeldaVex
{
    // Small tasks the residents ask of the people of their hearth: pass a word to
    // a neighbour, feed one who goes hungry, greet a newcomer, sit or stand by,
    // tend the fire, set a light by the bed, deal with a beast near home.
    //
    // A task is asked only when its reason is in the resident's own state or
    // memory, and a reason once asked is kept in a short list, so the same
    // reason is not asked for twice.
    internal static class NpcTasks
    {
        // ---- the task kinds ---------------------------------------------------

        // Why a task can be asked: the key that keeps it from being asked twice,
        // and what it is about.
        internal sealed class Reason
        {
            public string Source = "";
            public string Arg = "";
        }

        // One task a resident has out: whom he asked, of what kind, and for what.
        internal sealed class Task
        {
            public long Player;
            public string Sort = "";
            public string Arg = "";
            public string Source = "";
            public long Until;
        }

        // What a kind is about: the reason it can be asked at all, what it
        // reads as, how it is done and what is told afterwards — all of it
        // optional but the reason. A kind can be done by being handed over by
        // a person, or by the thing itself happening where the resident is.
        internal sealed class Kind
        {
            public string Id = "";
            public string Word = "";
            public string Done = "";
            public string Tell = "";
            public string ToldTheme = "";
            public string Here = "";
            public string Yes = "> Добре. || Зроблю. || Гаразд.";
            public string No = "> Не зараз. || Іншим разом.";
            public string YesTheme = "task_ok";
            public string NoTheme = "task_no";
            public string Thread = "";
            public bool Reties;
            public float Trust;
            public float Days = 0.25f;
            public float Toward = 3f;
            public Func<NpcActor, Player, Reason> Why;
            public Func<NpcActor, Task, string> Line;
            public Func<NpcActor, Task, string> About;
            public Func<NpcActor, NpcActor, Player, Task, string> Deliver;
            public string HoldTheme = "";
            public float HoldFor;
            public Func<NpcActor, Task, Player, bool> Holds;   // and by staying with the resident
            public bool SitsToo;                               // takes a seat as well
            public Func<NpcActor, Task, Vector3?> Spot;        // by going to a place
            public Func<NpcActor, Task, string> What;          // the thing noticed about the person
            public Ev? When;                                    // by a thing happening near where he is
            public Func<NpcActor, Task, string, bool> Test;
            public Func<NpcActor, Task, Piece, bool> Built;    // by the thing itself being put somewhere
            public bool Hung;                                  // by a trophy placed in the place
        }
        private sealed class AtHeart                           // who holds what, for one look round
        {
            public float Until;
            public readonly List<KeyValuePair<NpcActor, Task>> Who = new List<KeyValuePair<NpcActor, Task>>();
        }

        internal static readonly int KTask = "RavenWatch_npcTask".GetStableHashCode();
        internal static readonly int KTaskSeen = "RavenWatch_npcTaskSeen".GetStableHashCode();
        internal static readonly int KTaskNext = "RavenWatch_npcTaskNext".GetStableHashCode();
        internal static readonly Dictionary<string, Kind> Kinds = new Dictionary<string, Kind>();

        // How often, how near and how likely a resident asks.
        internal static float LookEvery = 30f;
        internal static float HeartEvery = 5f;
        internal static float MineEvery = 3f;
        internal static float AskNear = 12f;
        internal static float Chance = 0.25f;
        internal static float GapDays = 0.5f;
        internal static float ThemeAsked = 55f;        // saying it back, asked
        internal static float ThemeSaid = 25f;         // used on him speaking first
        internal static float StayNear = 8f;
        internal static float StayEvery = 12f;
        internal static float StayFor = 25f;
        private static readonly int PerfAsk = NpcPerf.Id("resident: small tasks (дрібні завдання)");
        private const int PerHeart = 2;                // tasks out at once per hearth
        private const int SeenMost = 32;               // reasons remembered, to not ask twice
        private const string Whose = "task";           // the whim that stays and does a deed
        private const string SitYes = "> Гаразд, посиджу. || Посиджу.";

        private static readonly List<Character> Around = new List<Character>();
        private static readonly Dictionary<ZDOID, AtHeart> _hearts = new Dictionary<ZDOID, AtHeart>();
        private static readonly Dictionary<NpcActor, float> Next = new Dictionary<NpcActor, float>();
        private static readonly List<KeyValuePair<NpcActor, Task>> _mine = new List<KeyValuePair<NpcActor, Task>>();
        private static float _mineAt;
        private static readonly HashSet<Ev> Watched = new HashSet<Ev>();
        private static float _pollAt;
        private static readonly Dictionary<string, float> _stayAt = new Dictionary<string, float>();
        private static readonly Dictionary<string, float> _held = new Dictionary<string, float>();
        private static readonly HashSet<string> _shown = new HashSet<string>();
        private static string _reply = "";
        private static readonly string[] TalkWords = Lang.Keys(
            // the word that is checked
            "Передам.", "Гаразд, скажу.", "Самі розбирайтеся.", "Це не моя справа.",
            // the words it is delivered with
            "Тобі дещо просили передати.", "Є слово для тебе.",
            "Тримай, поїж. Це за тебе просили.", "На, з'їж. Сусід за тебе хвилюється.",
            "Ласкаво просимо до оселі.", "Вітаю тебе тут. Освоюйся.",
            // staying at a seat or near a place
            "Гаразд, посиджу.", "Вибач. Сідаю.", "Посиджу.", "Постою.",
            "Гаразд, я тут.", "Гляну.", "Гаразд, постою.", "Слухаю.", "Дивись.",
            "Підходь, дивись.", "Сідай, розкажу.", "Далеко бу{в|ла}. Слухай.",
            // the common answers
            "Добре.", "Зроблю.", "Гаразд.", "Не зараз.", "Іншим разом.", "Мені зараз не до того.");

        // Distances, freshness and thresholds the reasons are judged by.
        internal static float SitNear = 4f;
        internal static float StandNear = 6f;
        internal static float FreshDays = 2f;
        internal static float LightNear = 8f;
        internal static float FireLow = 1.5f;
        internal static float BeastNear = 35f;
        // The chance that the one a word is passed to takes it well; a grumpy
        // one does less often.
        internal static float WordYes = 0.75f;
        internal static float WordYesGrumpy = 0.35f;

        // ---- what one is about to do, and where the task lives -----------------

        private static float Day
        {
            get { return EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800f; }
        }
        private static long Today
        {
            get { return (long)(NpcRescue.Now / Day); }
        }
        private static string Id(long v)
        {
            return v.ToString(CultureInfo.InvariantCulture);
        }
        // Whose house this is — several families may share one, so every task
        // is between the people of one hearth.
        private static ZDOID Heart(NpcActor a)
        {
            return a != null && a.Zdo != null ? NpcKit.GetRef(a.Zdo, NpcResident.KHeart) : ZDOID.None;
        }
        private static float From(Vector3 at, Vector3 to)
        {
            return Utils.DistanceXZ(at, to);
        }
        private static bool AtBase(NpcActor a, Vector3 at)
        {
            return From(NpcRules.Home(a), at) <= 50f;
        }
        private static bool Sitting(Player p)
        {
            return p.IsSitting() || p.IsAttached();
        }
        private static bool By(NpcActor a, Player p, float m)
        {
            return From(p.transform.position, a.transform.position) <= m;
        }
        // Sits now and is beside the resident — mending, sitting, story, fire.
        private static Func<NpcActor, Task, Player, bool> SitsBy(float m)
        {
            return (a, t, p) => Sitting(p) && By(a, p, m);
        }
        // The local person is at the resident's base when the thing happens.
        private static bool YouAtHome(NpcActor a, Task t, string arg)
        {
            return AtBase(a, Player.m_localPlayer.transform.position);
        }
        private static List<Component> Fires(NpcActor a)
        {
            NpcBase b = NpcBase.For(NpcRules.Home(a));
            return b != null ? b.Round(typeof(Fireplace)) : null;
        }
        private static string Seed(NpcActor o)
        {
            return NpcKit.Seed(o.Zdo).ToString(CultureInfo.InvariantCulture);
        }
        private static void K(Kind k)
        {
            Kinds[k.Id] = k;
        }

        static NpcTasks()
        {
            K(new Kind
            {
                Id = "word", Word = Lang.K("передати слово"), Done = Lang.K("ти переда{в|ла} його|її слово"),
                Thread = "word", Trust = 25f, Days = 0.5f, Toward = 6f, Why = WordWhy, Deliver = WordDeliver,
                Line = (a, t) => Lang.F("передати слово: {0}", OtherName(a, t)),
                About = (o, t) => Lang.F("є слово від: {0}", MainName(o, t)),
                Tell = "> Тобі дещо просили передати. || Є слово для тебе. => c_task_told !taskdo word",
                Yes = "> Передам. || Гаразд, скажу.", No = "> Самі розбирайтеся. || Це не моя справа.",
                YesTheme = "task_word_yes", NoTheme = "task_word_drop",
            });
            K(new Kind
            {
                Id = "feed", Word = Lang.K("нагодувати сусіда"),
                Done = Lang.K("ти нагоду{вав|вала} сусіда, коли він|вона попросив|попросила"),
                Trust = 10f, Days = 0.25f, Toward = 4f, Why = FeedWhy, ToldTheme = "task_feed_told",
                Line = (a, t) => Lang.F("нагодувати: {0}", OtherName(a, t)),
                About = (o, t) => Lang.T("принести поїсти: просить сусід"),
                Tell = "> Тримай, поїж. Це за тебе просили. || На, з'їж. Сусід за тебе хвилюється. => c_task_told ?hasfood !givefood !taskdo feed",
            });
            K(new Kind
            {
                Id = "greet", Word = Lang.K("привітати новенького"),
                Done = Lang.K("ти приві{тав|тала} новенького, коли він|вона попросив|попросила"),
                Why = GreetWhy, ToldTheme = "task_greet_told", Days = 0.5f,
                Line = (a, t) => Lang.F("привітати: {0}", OtherName(a, t)),
                About = (o, t) => Lang.T("привітай: новенький тут"),
                Tell = "> Ласкаво просимо до оселі. || Вітаю тебе тут. Освоюйся. => c_task_told !taskdo greet",
            });
            K(new Kind
            {
                Id = "mend", Word = Lang.K("посидіти, щоб помиритись"),
                Done = Lang.K("ти посиді{в|ла} поруч, коли не дотрима{в|ла} слова"),
                Thread = "word", Reties = true, Trust = -60f, Toward = 5f, Why = MendWhy, SitsToo = true,
                HoldFor = 20f, Holds = SitsBy(SitNear), Yes = "> Гаразд, посиджу. || Вибач. Сідаю.",
                YesTheme = "task_mend_yes", NoTheme = "task_mend_no",
            });
            K(new Kind
            {
                Id = "sit", Word = Lang.K("посидіти поруч"),
                Done = Lang.K("ти посиді{в|ла} поруч, коли йому|їй було важко"),
                Thread = "time", Trust = 15f, Toward = 6f, Why = SitWhy, SitsToo = true, Yes = SitYes,
                HoldFor = 20f, Holds = SitsBy(SitNear),
            });
            K(new Kind
            {
                Id = "calm", Word = Lang.K("постояти поруч"),
                Done = Lang.K("ти постоя{в|ла} поруч, коли йому|їй було страшно"),
                Thread = "time", Toward = 6f, Why = CalmWhy, Yes = "> Постою. || Гаразд, я тут.",
                HoldFor = 25f, Holds = (a, t, p) => By(a, p, StandNear),
            });
            K(new Kind
            {
                Id = "look", Word = Lang.K("глянути, що там"),
                Done = Lang.K("ти схо{див|дила} глянути, чого він|вона боявся|боялася"),
                Why = LookWhy, Toward = 4f, Spot = (a, t) => SpotOf(t),
            });
            K(new Kind
            {
                Id = "fire", Word = Lang.K("підкинути у вогонь"),
                Done = Lang.K("ти підкину{в|ла} у вогонь, коли він|вона попросив|попросила"),
                Why = FireWhy, Toward = 2f, When = Ev.Fuel, Test = YouAtHome,
            });
            K(new Kind
            {
                Id = "hearth", Word = Lang.K("розпалити вогонь в оселі"), Done = Lang.K("ти да{в|ла} оселі вогонь"),
                Why = HearthWhy, Toward = 5f, Days = 0.5f, When = Ev.Fuel, Test = YouAtHome,
                Built = (a, t, made) => made.GetComponent<Fireplace>() != null && AtBase(a, made.transform.position),
            });
            K(new Kind
            {
                Id = "light", Word = Lang.K("поставити світло біля ліжка"),
                Done = Lang.K("ти постави{в|ла} світло біля його|її ліжка"),
                Why = LightWhy, Toward = 4f, Days = 0.5f,
                Built = (a, t, made) =>
                {
                    GameObject bed = BedOf(a);
                    return bed != null && made.GetComponent<Fireplace>() != null
                        && From(bed.transform.position, made.transform.position) <= LightNear;
                },
            });
            K(new Kind
            {
                Id = "beast", Word = Lang.K("розібратися зі звіром"),
                Done = Lang.K("ти розібра{вся|лась} зі звіром біля оселі"),
                Why = BeastWhy, Toward = 4f, When = Ev.Kill,
                Test = (a, t, arg) => arg == t.Arg.TrimStart('$')
                    && From(NpcRules.Home(a), Player.m_localPlayer.transform.position) <= 50f + BeastNear,
                What = (a, t) => Localization.instance != null ? Localization.instance.Localize(t.Arg).ToLowerInvariant() : t.Arg,
            });
            K(new Kind
            {
                Id = "trophy", Word = Lang.K("повісити трофей"),
                Done = Lang.K("ти пові{сив|сила} трофей, коли він|вона попросив|попросила"),
                Why = TrophyWhy, Days = 0.5f, Hung = true,
            });
            K(new Kind
            {
                Id = "fireside", Word = Lang.K("посидіти біля вогню"), Done = Lang.K("ти посиді{в|ла} з ним|нею біля вогню"),
                Trust = 10f, Why = FiresideWhy, SitsToo = true, Yes = SitYes, HoldFor = 20f, Holds = SitsBy(StandNear),
            });
            K(new Kind
            {
                Id = "stars", Word = Lang.K("подивитись на зорі"), Done = Lang.K("ти диви{вся|лась} з ним|нею на зорі"),
                Thread = "time", Trust = 10f, Toward = 4f, Why = StarsWhy, Yes = "> Гляну. || Гаразд, постою.",
                HoldFor = 15f,
                Holds = (a, t, p) => By(a, p, StandNear * 1.5f) && !NpcToil.Roof(p.transform.position + Vector3.up),
            });
            K(new Kind
            {
                Id = "listen", Word = Lang.K("послухати історію"), Done = Lang.K("ти слуха{в|ла} його|її історію"),
                Thread = "time", Trust = 10f, Toward = 4f, Why = ListenWhy, SitsToo = true, HoldTheme = "tale",
                Yes = "> Слухаю. || Гаразд, посиджу.", HoldFor = 30f, Holds = SitsBy(StandNear),
            });
            K(new Kind
            {
                Id = "raven", Word = Lang.K("показати ворона"), Done = Lang.K("ти показа{в|ла} йому|їй свого ворона"),
                Why = RavenWhy, Yes = "> Дивись. || Підходь, дивись.", HoldFor = 4f,
                Holds = (a, t, p) => By(a, p, StandNear * 0.6f) && HasRaven(p),
            });
            K(new Kind
            {
                Id = "news", Word = Lang.K("розповісти, де ти бу{в|ла}"), Done = Lang.K("ти розпові{в|ла}, де бу{в|ла}"),
                Why = NewsWhy, Here = "> Сідай, розкажу. || Далеко бу{в|ла}. Слухай. => c_task_here !taskhere",
            });
        }

        // The newest memory of the given kinds about this player (0: about anyone).
        private static NpcMemory.Entry Newest(NpcActor a, long player, Func<string, bool> kinds)
        {
            NpcMemory.Entry best = null;
            foreach (NpcMemory.Entry e in NpcMemory.About(a, player))
                if (kinds(e.Kind) && (best == null || e.At > best.At)) best = e;
            return best;
        }
        private static bool Fresh(NpcMemory.Entry e, float days)
        {
            return e != null && NpcRescue.Now - e.At <= days * Day;
        }
        // Another settler of the same hearth.
        private static bool Folk(NpcActor a, NpcActor o)
        {
            return o != null && o != a && o.Zdo != null && o.Def != null && o.Def.Settler;
        }
        private static NpcActor NamedAtHome(NpcActor a, string name)
        {
            foreach (NpcActor o in NpcHeart.Residents(Heart(a)))
                if (Folk(a, o) && o.Key == name) return o;
            return null;
        }

        // ---- the reasons, one kind each ----------------------------------------

        // A quarrel with a neighbour of the hearth lately: pass a word to them.
        private static Reason WordWhy(NpcActor a, Player p)
        {
            NpcMemory.Entry e = Newest(a, 0, (k) => k.StartsWith("quarrel_", StringComparison.Ordinal));
            NpcActor o = Fresh(e, FreshDays) ? NamedAtHome(a, e.What) : null;
            // Source keeps the memory's kind and time joined by '@'; WordDeliver splits at that
            // '@' to know which quarrel to make up.
            return o == null ? null : new Reason { Source = e.Kind + "@" + Id(e.At), Arg = Seed(o) };
        }
        // Someone of the heart went without, and the resident is fed: see to
        // that mouth, once in a while. It is neighbourly without taking sides.
        private static Reason FeedWhy(NpcActor a, Player p)
        {
            if (NpcHunger.IsHungry(a)) return null;
            foreach (NpcActor o in NpcHeart.Residents(Heart(a)))
                if (Folk(a, o) && NpcHunger.IsHungry(o)
                    && (NpcHunger.IsStarving(o) || NpcMeals.NothingToEat(o)))
                    return new Reason { Source = "feed" + Seed(o) + "@" + Id(Today), Arg = Seed(o) };
            return null;
        }
        // A newcomer is there to make welcome — first thing he heard of them.
        private static Reason GreetWhy(NpcActor a, Player p)
        {
            NpcMemory.Entry e = Newest(a, 0, (k) => k == "news_newcomer");
            NpcActor o = Fresh(e, FreshDays) ? NamedAtHome(a, e.What) : null;
            return o == null ? null : new Reason { Source = "greet" + Id(e.At), Arg = Seed(o) };
        }
        // This person broke a promise to the resident lately: sit together to
        // make up.
        private static Reason MendWhy(NpcActor a, Player p)
        {
            NpcMemory.Entry e = NpcMemory.Find(a, "promise_broken", p.GetPlayerID());
            return Fresh(e, 5f) ? new Reason { Source = "mend" + Id(e.At) } : null;
        }
        // Grieving, or a neighbour left lately: sit with him a while.
        private static Reason SitWhy(NpcActor a, Player p)
        {
            string sort;
            float left;
            if (NpcFeel.Of(a, out sort, out left) && sort == "grief")
                return new Reason { Source = "sit" + Id(Today) };
            NpcMemory.Entry lost = NpcMemory.Find(a, "neighbour_left", 0);
            return Fresh(lost, FreshDays) ? new Reason { Source = "sit" + Id(lost.At) } : null;
        }
        // Frightened, and no raid near: stand by him.
        private static bool Frightened(NpcActor a)
        {
            string sort;
            float left;
            return NpcFeel.Of(a, out sort, out left) && sort == "fright";
        }
        private static Reason CalmWhy(NpcActor a, Player p)
        {
            return !Frightened(a) || NpcNews.RaidNear(a) ? null : new Reason { Source = "calm" + Id(Today) };
        }
        // Frightened, a fight lately, or a timid one at night: go and look at
        // the door of home farthest from him (and not right by the person).
        private static Reason LookWhy(NpcActor a, Player p)
        {
            // A fight within the last day, fright, or a timid tone at night each open this; with
            // none of them there is no reason.
            NpcMemory.Entry lost = Newest(a, 0, (k) => k == "fight_lost" || k == "fight_won");
            if (!Frightened(a) && !Fresh(lost, 1f) && (!NpcPhrases.Tones(a).Contains("боязк") || !EnvMan.IsNight()))
                return null;
            NpcBase b = NpcBase.For(NpcRules.Home(a));
            List<Component> doors = b != null ? b.Round(typeof(Door)) : null;
            if (doors == null) return null;
            Component at = null;
            // Only a door farther than 8 from the resident can be picked, and none within twice
            // StandNear of the person, so the walk is never a step.
            float far = 8f;
            foreach (Component d in doors)
            {
                if (d == null || From(d.transform.position, p.transform.position) <= StandNear * 2f) continue;
                float f = From(d.transform.position, a.transform.position);
                if (f > far) { far = f; at = d; }
            }
            if (at == null) return null;
            Vector3 pos = at.transform.position;
            return new Reason
            {
                Source = "look" + Id(Today),
                Arg = pos.x.ToString("0", CultureInfo.InvariantCulture) + "_"
                    + pos.y.ToString("0", CultureInfo.InvariantCulture) + "_"
                    + pos.z.ToString("0", CultureInfo.InvariantCulture),
            };
        }
        private static Vector3? SpotOf(Task t)
        {
            string[] f = t.Arg.Split('_');
            float x, y, z;
            // Fewer than three parts or any part not a number gives no place, and Poll then
            // neither shows nor completes it.
            if (f.Length < 3
                || !float.TryParse(f[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                || !float.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y)
                || !float.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out z)) return null;
            return new Vector3(x, y, z);
        }
        // A fire at home is about to die: the half log that would keep it.
        // None to do it if the heart has its own stoker for the fires — the
        // task would sit stale, asking for nothing a body could do.
        private static Reason FireWhy(NpcActor a, Player p)
        {
            foreach (NpcActor o in NpcHeart.Residents(Heart(a)))
                if (o != null && o.Worker != null && o.Worker.JobId == "stoker")
                    return null;
            List<Component> c = Fires(a);
            if (c == null) return null;
            foreach (Component o in c)
            {
                Fireplace f = o as Fireplace;
                ZNetView n = f != null ? f.GetComponent<ZNetView>() : null;
                // A fire that burns forever, cannot be refilled, takes no fuel or is switched off
                // is passed over; only a lit one running low counts.
                if (n == null || !n.IsValid() || f.m_infiniteFuel || !f.m_canRefill || f.m_fuelItem == null
                    || (f.m_canTurnOff && n.GetZDO().GetInt(ZDOVars.s_state, 1) == 0)) continue;
                float fuel = n.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
                // Zero fuel does not count: only a fire still burning with at most FireLow left,
                // so the ask is about keeping it, not relighting.
                if (fuel > 0f && fuel <= FireLow)
                    return new Reason { Source = "fire" + Id(Today) };
            }
            return null;
        }
        // No warming fire burns at home: ask for one, once a day.
        private static Reason HearthWhy(NpcActor a, Player p)
        {
            List<Component> c = Fires(a);
            if (c == null) return null;
            foreach (Component o in c)
            {
                Fireplace f = o as Fireplace;
                if (f != null && f.IsBurning() && NpcKit.Warms(f)) return null;
            }
            return new Reason { Source = "hearth" + Id(Today) };
        }
        // The resident's bed has no light near it: ask for one by it.
        private static GameObject BedOf(NpcActor a)
        {
            return NpcKit.Find(NpcLocker.Ref(a.Zdo, NpcResident.KBed));
        }
        /// <summary>
        /// Sources are kept joined by ';', and task records by '|', so both signs are stripped from
        /// the bed's text before it becomes part of the key.
        /// </summary>
        private static Reason LightWhy(NpcActor a, Player p)
        {
            GameObject bed = BedOf(a);
            List<Component> c = bed != null ? Fires(a) : null;
            if (c == null) return null;
            foreach (Component o in c)
                if (o != null && From(o.transform.position, bed.transform.position) <= LightNear) return null;
            return new Reason { Source = "light" + NpcLocker.Text(a.Zdo, NpcResident.KBed, "").Replace(";", "").Replace("|", "") };
        }
        // Something hostile is near home now — asked about once a day: deal
        // with it. Its name is the thing kept.
        private static Reason BeastWhy(NpcActor a, Player p)
        {
            Vector3 home = NpcRules.Home(a);
            Around.Clear();
            NpcFoes.Near(home, BeastNear, Around);
            foreach (Character c in Around)
                if (c != null && !c.IsBoss() && !c.IsTamed() && c.m_faction != Character.Faction.AnimalsVeg
                    && c.m_faction != Character.Faction.Players
                    && c.GetComponent<NpcActor>() == null && From(c.transform.position, home) <= BeastNear)
                    return new Reason { Source = "beast" + c.m_name.Replace("|", "") + Id(Today), Arg = c.m_name };
            return null;
        }
        private static Reason TrophyWhy(NpcActor a, Player p)
        {
            NpcMemory.Entry won = Newest(a, 0, (k) => k.StartsWith("news_boss_", StringComparison.Ordinal));
            return Fresh(won, 3f) ? new Reason { Source = "trophy" + Id(won.At) } : null;
        }
        // Evening, with a warm fire burning close to the resident: sit by it
        // together.
        private static Reason FiresideWhy(NpcActor a, Player p)
        {
            if (NpcVoice.DayPart() != "evening") return null;
            List<Component> f = Fires(a);
            if (f == null) return null;
            foreach (Component o in f)
            {
                Fireplace fire = o as Fireplace;
                if (fire != null && fire.IsBurning() && NpcKit.Warms(fire)
                    && From(fire.transform.position, a.transform.position) <= 10f)
                    return new Reason { Source = "fireside" + Id(Today) };
            }
            return null;
        }
        // To look at the stars: a spirit who knows the sky, on a clear night.
        private static Reason StarsWhy(NpcActor a, Player p)
        {
            if (!NpcBackstory.Fact(a, "зорі") || !EnvMan.IsNight() || NpcVoice.Weather().Length > 0) return null;
            return new Reason { Source = "stars" + Id(Today) };
        }
        // To listen to a tale: a storyteller, in the evening.
        private static Reason ListenWhy(NpcActor a, Player p)
        {
            if (!NpcBackstory.Fact(a, "оповідач") || NpcVoice.DayPart() != "evening") return null;
            return new Reason { Source = "listen" + Id(Today) };
        }
        // To see the raven: a curious resident asks it of the person who has
        // the raven free, and only once.
        private static bool HasRaven(Player p)
        {
            return p == Player.m_localPlayer && (EmoteTalk.Free(p, true) || EmoteTalk.Free(p, false));
        }
        private static Reason RavenWhy(NpcActor a, Player p)
        {
            // The raven is asked once per person ever: a remembered task_raven about him ends it,
            // and the Source carries his id.
            return HasRaven(p) && NpcPersona.Of(a).Curiosity > 0.4f
                && NpcMemory.Find(a, "task_raven", p.GetPlayerID()) == null
                    ? new Reason { Source = "raven" + Id(p.GetPlayerID()) } : null;
        }
        // A travel report: the resident missed this person lately.
        private static Reason NewsWhy(NpcActor a, Player p)
        {
            NpcMemory.Entry e = NpcMemory.Find(a, "missed", p.GetPlayerID());
            return Fresh(e, 1f) ? new Reason { Source = "news" + Id(e.At) } : null;
        }

        // ---- the shared record --------------------------------------------------

        // The task this resident has out, or null when there is none or it ran out.
        internal static Task Of(NpcActor a)
        {
            string r = a != null ? NpcLocker.Get(a, KTask) : null;
            if (string.IsNullOrEmpty(r)) return null;
            string[] f = r.Split('|');
            Task t = new Task();
            // The record is "sort|player|arg|until|source"; it needs five fields, a known kind,
            // and an Until not yet past, so an expired task reads as none. Arg may be empty, but
            // must never hold a '|', or the fields shift.
            if (f.Length < 5 || !Kinds.ContainsKey(f[0])
                || !long.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out t.Player)
                || !long.TryParse(f[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out t.Until)
                || NpcRescue.Now > t.Until) return null;
            t.Sort = f[0];
            t.Arg = f[2];
            t.Source = f[4];
            return t;
        }
        private static void Write(NpcActor a, Task t)
        {
            _hearts.Clear();
            _mineAt = 0f;
            // Writing clears both caches, so the next Look or Mine reads the new record rather
            // than one up to a few seconds old.
            NpcLocker.Set(a, KTask, t == null ? ""
                : t.Sort + "|" + Id(t.Player) + "|" + t.Arg + "|" + Id(t.Until) + "|" + t.Source);
        }
        // One look round the hearth: who holds what, warm for a few seconds so
        // a page of speech — and the hovering mark — is not a scan per lines.
        private static AtHeart Look(ZDOID heart)
        {
            // The cache lasts HeartEvery seconds per hearth and is rebuilt whole on the next call
            // after that.
            AtHeart v;
            if (_hearts.TryGetValue(heart, out v) && Time.time < v.Until) return v;
            v = new AtHeart { Until = Time.time + HeartEvery };
            foreach (NpcActor o in NpcHeart.Residents(heart))
            {
                Task have = Of(o);
                if (have != null) v.Who.Add(new KeyValuePair<NpcActor, Task>(o, have));
            }
            return _hearts[heart] = v;
        }
        // The resident of the same hearth who has a task out about `other`,
        // for this player and this kind when given.
        private static NpcActor MainOf(NpcActor other, long player, string kind, out Task task)
        {
            task = null;
            ZDOID heart = Heart(other);
            if (heart.IsNone() || other.Zdo == null) return null;
            string whom = Seed(other);
            foreach (KeyValuePair<NpcActor, Task> w in Look(heart).Who)
                if (w.Key != null && w.Key != other && w.Value.Arg == whom
                    && (player == 0 || w.Value.Player == player) && (kind == null || w.Value.Sort == kind))
                { task = w.Value; return w.Key; }
            return null;
        }
        // Someone referred to by seed in the task's own Arg: the kinds that
        // are about a third party (the word, the hungry one, the newcomer).
        private static NpcActor OtherOf(NpcActor a, Task t)
        {
            uint seed;
            // Arg is a seed only for the kinds about a third party; for the others it does not
            // parse and no one is found.
            if (t == null || !uint.TryParse(t.Arg, NumberStyles.Integer, CultureInfo.InvariantCulture, out seed)) return null;
            foreach (NpcActor o in NpcHeart.Residents(Heart(a)))
                if (o != null && o.Zdo != null && NpcKit.Seed(o.Zdo) == seed) return o;
            return null;
        }
        private static string OtherName(NpcActor a, Task t)
        {
            NpcActor o = OtherOf(a, t);
            return o != null ? o.Name : "…";
        }
        private static string OtherKey(NpcActor a, Task t)
        {
            NpcActor o = OtherOf(a, t);
            return o != null ? o.Key : "…";
        }
        private static string MainName(NpcActor o, Task t)
        {
            Task _;
            NpcActor m = MainOf(o, t.Player, t.Sort, out _);
            return m != null ? m.Name : "…";
        }

        // ---- the asking ----------------------------------------------------------

        private static void Forget(NpcActor a) { Next.Remove(a); }

        private static void Tick(NpcActor a)
        {
            // each resident looks again every so often, spread out so that not
            // all of them look at once
            float then;
            if (!Next.TryGetValue(a, out then))
            {
                // The first sight only schedules a look at 0.2 to 1 of LookEvery, so residents
                // loaded together do not all ask in the same frame; later looks drift by 0.8 to
                // 1.2.
                Next[a] = Time.time + LookEvery * UnityEngine.Random.Range(0.2f, 1f);
                return;
            }
            if (Time.time < then) return;
            Next[a] = Time.time + LookEvery * UnityEngine.Random.Range(0.8f, 1.2f);
            string has = NpcLocker.Get(a, KTask);
            // Null means the stored record is not loaded yet; an empty string means loaded and no
            // task. Only the second may go on to ask.
            if (has == null) return;                  // dwell not read yet
            if (has.Length > 0)
            {
                // A record that Of no longer accepts (run out or unreadable) is cleared here, so
                // the hearth's count frees a place.
                if (Of(a) == null) { Write(a, null); Npcs.Log(a.Id + ": its small task passed"); }
                return;
            }
            if ((a.Def == null || !a.Def.Settler) || !NpcResident.Is(a)) return;
            long now = (long)NpcRescue.Now;
            Player near = Player.GetClosestPlayer(a.transform.position, AskNear);
            if (near == null || a.Mind == null || a.Mind.NowLayer >= NpcMind.Layer.Flee
                || !NpcVoice.Free(a) || NpcPatience.Angry(a)) return;
            long at;
            string wait = NpcLocker.Get(a, KTaskNext);
            // KTaskNext holds the earliest time of the next ask; an empty or unreadable value puts
            // no wait in the way.
            if (wait != null && long.TryParse(wait, NumberStyles.Integer, CultureInfo.InvariantCulture, out at) && now < at) return;
            // a hearth has only so many tasks out at once
            if (Look(Heart(a)).Who.Count >= PerHeart) return;
            long took = NpcPerf.Now();
            Ask(a, near, null);
            NpcPerf.Add(PerfAsk, took);
        }
        // Every kind whose reason holds and was not asked for yet is open, past
        // trust and chance (the nature weighs each kind); one is picked at
        // random. `only` asks for that one kind, without trust or chance.
        private static string Ask(NpcActor a, Player p, string only)
        {
            long player = p.GetPlayerID();
            float toward = NpcAttitude.Of(a, player);
            NpcNature nat = NpcNature.Of(a);
            string raw = NpcLocker.Get(a, KTaskSeen) ?? "";
            string[] seen = raw.Split(';');
            var open = new List<KeyValuePair<Kind, Reason>>();
            foreach (Kind k in Kinds.Values)
            {
                // With `only` set, trust and chance are skipped and every other kind is passed
                // over; otherwise each kind rolls its own chance, Chance times the nature's
                // weight, e.g. 0.25 × 2 = 0.5.
                if (only != null ? k.Id != only
                    : (toward < k.Trust || UnityEngine.Random.value > Chance * NpcNature.Task(nat, k.Id)))
                    continue;
                Reason r = k.Why(a, p);
                // The seen list is matched by whole Source string, so a Source that repeats (same
                // day, same memory time) is never asked a second time while it is still
                // remembered.
                if (r != null && Array.IndexOf(seen, r.Source) < 0) open.Add(new KeyValuePair<Kind, Reason>(k, r));
            }
            if (open.Count == 0) return null;
            KeyValuePair<Kind, Reason> picked = open[UnityEngine.Random.Range(0, open.Count)];
            long t = (long)NpcRescue.Now;
            Write(a, new Task { Sort = picked.Key.Id, Player = player, Arg = picked.Value.Arg,
                Source = picked.Value.Source, Until = t + (long)(picked.Key.Days * Day) });
            var keep = new List<string>(raw.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
            keep.Add(picked.Value.Source);
            // Only the last SeenMost sources are kept, oldest dropped first, so after 32 newer
            // asks an old reason may be asked again.
            if (keep.Count > SeenMost) keep.RemoveRange(0, keep.Count - SeenMost);
            NpcLocker.Set(a, KTaskSeen, string.Join(";", keep.ToArray()));
            // The next ask waits GapDays of game time, e.g. 0.5 × 1800 = 900 seconds.
            NpcLocker.Set(a, KTaskNext, Id(t + (long)(GapDays * Day)));
            Npcs.Log(a.Id + ": asks a small task «" + picked.Key.Id + "» of " + player + " (" + picked.Value.Source + ")");
            NpcPhrases.SayOr(a, "task_" + picked.Key.Id + "_ask", "…", null, NpcActor.Voice.Event);
            return picked.Key.Id;
        }

        private static Dictionary<string, string> ToldBy(NpcActor main)
        {
            return new Dictionary<string, string> { { "task_other", main.Name } };
        }
        // The one the word is passed to answers it — well or ill, as his
        // character takes it; taken well, the quarrel is made up.
        private static string WordDeliver(NpcActor main, NpcActor other, Player p, Task t)
        {
            // A dry patience toward this person means a refusal however the dice fall; otherwise a
            // grumpy one agrees with 0.35, others with 0.75.
            bool yes = NpcPatience.Of(other, p) >= NpcPatience.Dry
                && UnityEngine.Random.value < (NpcPhrases.Tones(other).Contains("бурч") ? WordYesGrumpy : WordYes);
            string said = NpcPhrases.Compose(other, yes ? "task_word_told_yes" : "task_word_told_no",
                p, ToldBy(main)) ?? "…";
            int stamp = t.Source.IndexOf('@');
            // Only a Source with a stamp after its first character makes up the quarrel; the part
            // before '@' names it.
            if (yes && stamp > 0) NpcAttitude.MakeUp(main, other, t.Source.Substring(0, stamp));
            return said;
        }

        // ---- done: handed over, held out, left, or not at all -------------------

        // This person's own errands among the heart's: who holds them and what.
        private static List<KeyValuePair<NpcActor, Task>> Mine()
        {
            // The list is rebuilt at most every MineEvery seconds; Write and Complete reset the
            // time so a change shows at once.
            if (Time.time < _mineAt) return _mine;
            _mineAt = Time.time + MineEvery;
            _mine.Clear();
            Player me = Player.m_localPlayer;
            if (me == null) return _mine;
            long player = me.GetPlayerID();
            foreach (NpcActor o in NpcActor.Live)
            {
                Task t = o != null ? Of(o) : null;
                if (t != null && t.Player == player) _mine.Add(new KeyValuePair<NpcActor, Task>(o, t));
            }
            return _mine;
        }
        private static void Complete(NpcActor main, Task t)
        {
            // Completion goes through the resident's act with player and Until, so only the game
            // that owns the resident writes the record, and only for that same task.
            main.Act("taskdone " + Id(t.Player) + " " + Id(t.Until));
            _held.Remove(HeldKey(main, t));
            _mineAt = 0f;
            _hearts.Clear();
        }
        // A trophy hung by the local person at a resident's base completes the
        // trophy task that resident has out for him.
        internal static void Hung(Player p)
        {
            if (p == null || p != Player.m_localPlayer) return;
            foreach (KeyValuePair<NpcActor, Task> w in Mine())
                if (w.Key != null && Kinds[w.Value.Sort].Hung && AtBase(w.Key, p.transform.position))
                    Complete(w.Key, w.Value);
        }
        // What happened that a task hangs on — a fuel added, a creature slain —
        // checked against this person's own errands.
        internal static void OnEvent(Ev type, string arg)
        {
            if (!Watched.Contains(type) || Player.m_localPlayer == null) return;
            foreach (KeyValuePair<NpcActor, Task> w in Mine())
            {
                Kind k = Kinds[w.Value.Sort];
                if (w.Key != null && k.When == type && k.Test != null && k.Test(w.Key, w.Value, arg))
                    Complete(w.Key, w.Value);
            }
        }
        // Whatever this person places: the light set by the bed, the fire
        // built at home.
        internal static void Built(Player p, Piece made)
        {
            if (p == null || made == null || p != Player.m_localPlayer) return;
            foreach (KeyValuePair<NpcActor, Task> w in Mine())
            {
                Kind k = Kinds[w.Value.Sort];
                if (w.Key != null && k.Built != null && k.Built(w.Key, w.Value, made)) Complete(w.Key, w.Value);
            }
        }
        private static string HeldKey(NpcActor a, Task t) { return Seed(a) + "@" + Id(t.Until); }

        // The per-second check the local game keeps while an errand is out: a
        // kind done at a place shows the place once and is done on reaching
        // it; a kind done by staying nudges the resident to stay and counts
        // the seconds it holds.
        private static void Poll()
        {
            if (Time.time < _pollAt) return;
            _pollAt = Time.time + 1f;
            Player me = Player.m_localPlayer;
            if (me == null) return;
            foreach (KeyValuePair<NpcActor, Task> w in Mine())
            {
                NpcActor a = w.Key;
                Task t = w.Value;
                Kind k = Kinds[t.Sort];
                if (a == null || a.Zdo == null) continue;
                if (k.Spot != null)
                {
                    Vector3? at = k.Spot(a, t);
                    if (at != null)
                    {
                        // The sets are emptied when past 64 rather than trimmed, so at worst a
                        // place is shown again or held seconds start over.
                        if (_shown.Count > 64) _shown.Clear();
                        if (_shown.Add(HeldKey(a, t)))
                            NpcMenu.ShowPlace(at.Value, null, a.Form(Grammar.Fix(Lang.T(k.Word), me)));
                        if (From(me.transform.position, at.Value) <= StandNear) Complete(a, t);
                    }
                }
                else if (k.Holds != null)
                {
                    string key = HeldKey(a, t);
                    float nudge;
                    _stayAt.TryGetValue(key, out nudge);
                    // The stay nudge is sent at most every StayEvery seconds, and only while the
                    // person is within StayNear.
                    if (By(a, me, StayNear) && Time.time >= nudge)
                    {
                        if (_stayAt.Count > 64) _stayAt.Clear();
                        _stayAt[key] = Time.time + StayEvery;
                        a.Act("taskstay " + Id(t.Player) + " " + Id(t.Until));
                    }
                    float had;
                    _held.TryGetValue(key, out had);
                    if (k.Holds(a, t, me))
                    {
                        // Held seconds grow only on polls where the condition holds and are not
                        // reset when it breaks, so 20 seconds need not run together.
                        if (++had >= k.HoldFor) Complete(a, t);
                        else { if (_held.Count > 64) _held.Clear(); _held[key] = had; }
                    }
                }
            }
        }
        // The resident's taskstay act: he stays where he is for a while, and a
        // kind that is also a seat sits down too.
        private static void Stay(NpcActor a, Kind k)
        {
            if (a.Mind == null) return;
            NpcMind.Plan w = a.Mind.Of(NpcMind.Layer.Whim);
            // A stay whim already held for tasks is only lengthened, so repeated nudges do not
            // start a new plan each time.
            if (w != null && w.Whose == Whose) w.Until = Time.time + StayFor;
            else if (!a.Mind.TakeWhim(new NpcMind.Plan { Kind = k.SitsToo ? NpcMind.Task.Sit : NpcMind.Task.Stay,
                    To = a.transform.position }, StayFor, Whose, false)) return;
            if (k.HoldTheme.Length > 0) NpcPhrases.SayOr(a, k.HoldTheme, "…", null, NpcActor.Voice.Unasked);
        }
        private static void Act(NpcActor a, string[] w)
        {
            long player, at;
            // The act is done only on the owning game, from the player it names, and for the exact
            // task still out: an old or foreign act finds a different Until and stops.
            if (w.Length < 3 || !a.Owned
                || !long.TryParse(w[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out player)
                || !long.TryParse(w[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out at)
                || !NpcActor.SentBy(player)) return;
            Task mine = Of(a);
            if (mine == null || mine.Player != player || mine.Until != at) return;
            Kind k = Kinds[mine.Sort];
            if (w[0] == "taskstay") { Stay(a, k); return; }
            // The other's key is read before the record is cleared, as OtherOf needs the task's
            // Arg.
            string key = OtherKey(a, mine);               // the one his doing is about
            Write(a, null);
            if (a.Mind != null) a.Mind.EndWhim(Whose);
            if (w[0] == "taskdrop") { Npcs.Log(a.Id + ": its small task «" + mine.Sort + "» let go"); return; }
            // With no third party the memory is kept with an empty subject rather than the "…"
            // placeholder.
            NpcMemory.Remember(a, "task_" + mine.Sort, player, key == "…" ? "" : key);
            NpcFeel.Feel(a, "joy", 60f, a.transform.position, false);
            // Thanks are said aloud only when the one who did it is near; a
            // kind done by talk at home says it in the talk instead.
            Player near = Player.GetClosestPlayer(a.transform.position, 30f);
            // A kind finished in talk says its thanks there, so no second line is spoken aloud.
            if (k.Here.Length == 0 && near != null && near.GetPlayerID() == player)
                NpcPhrases.SayOr(a, "task_" + mine.Sort + "_done", "…", null, NpcActor.Voice.Event);
            Npcs.Log(a.Id + ": its small task «" + mine.Sort + "» done by " + player);
            StoryBus.Raise("npc_task_done", a.Id, 0, a.transform.position);
        }

        // ---- the seeking lines --------------------------------------------------

        // While a task is out for this person, its asking line is a theme the
        // resident may bring up.
        private static void Themes(NpcActor a, Player p, List<KeyValuePair<string, float>> themes)
        {
            Task t = Of(a);
            if (t != null && t.Player == p.GetPlayerID())
                themes.Add(new KeyValuePair<string, float>("task_" + t.Sort + "_ask",
                    NpcVoice.Asked ? ThemeAsked : ThemeSaid));
        }
        // {task_thing}/{task_other} fill in by what was asked, and who of.
        private static void Values(NpcActor a, Player to, Dictionary<string, string> v)
        {
            Task t = Of(a);
            if (t != null && Kinds[t.Sort].What != null) v["task_thing"] = Kinds[t.Sort].What(a, t);
            NpcActor o = OtherOf(a, t);
            // With no third party in this resident's task, the one who has a task out about him is
            // named instead.
            if (o == null) { Task _; o = MainOf(a, to != null ? to.GetPlayerID() : 0, null, out _); }
            if (o != null) v["task_other"] = o.Name;
        }

        // ---- what a hovering person sees, and what the deeds set out ------------

        // The line for the task this resident has out for this person, with
        // the time it has left.
        internal static List<KeyValuePair<string, long>> Yours(NpcActor a, Player p)
        {
            var list = new List<KeyValuePair<string, long>>();
            if (a == null || p == null) return list;
            long player = p.GetPlayerID();
            long now = (long)NpcRescue.Now;
            Task t = Of(a);
            if (t != null && t.Player == player)
            {
                Kind k = Kinds[t.Sort];
                list.Add(new KeyValuePair<string, long>(k.Line != null ? k.Line(a, t) : a.Form(Grammar.Fix(Lang.T(k.Word), p)), t.Until - now));
            }
            return list;
        }
        // The menu lists this resident's task for the person, and a task
        // another resident has out about him.
        private static void MenuTasks(NpcActor a, Player p, List<string> l)
        {
            foreach (KeyValuePair<string, long> y in Yours(a, p)) l.Add(y.Key);
            Task t;
            if (MainOf(a, p.GetPlayerID(), null, out t) != null && Kinds[t.Sort].About != null)
                l.Add(Kinds[t.Sort].About(a, t));
        }
        // The person walked to a request — delivered to whom it is of.
        private static void DoDeed(NpcActor other, Player p, string[] w)
        {
            // The reply starts as "…" so a deed that finds nothing shows that rather than the last
            // reply.
            _reply = "…";
            if (w.Length < 2 || p == null) return;
            Task t;
            NpcActor main = MainOf(other, p.GetPlayerID(), w[1], out t);
            if (main == null) return;
            Kind k = Kinds[t.Sort];
            _reply = k.Deliver != null ? k.Deliver(main, other, p, t)
                : NpcPhrases.Compose(other, k.ToldTheme, p, ToldBy(main)) ?? "…";
            Complete(main, t);
        }
        // Told in the talk itself: the resident answers, and the task is done.
        private static void HereDeed(NpcActor a, Player p, string[] w)
        {
            _reply = "…";
            Task t = Of(a);
            // Only the one the task was asked of can finish it by talk.
            if (t == null || p == null || t.Player != p.GetPlayerID()) return;
            _reply = NpcPhrases.Compose(a, "task_" + t.Sort + "_done", p) ?? "…";
            Complete(a, t);
        }
        // The person turned the task down.
        private static void DropDeed(NpcActor a, Player p, string[] w)
        {
            Task t = Of(a);
            // Refusing is sent as an act to the owner; the caches are cleared even when there was
            // nothing to drop.
            if (t != null && p != null && t.Player == p.GetPlayerID()) a.Act("taskdrop " + Id(t.Player) + " " + Id(t.Until));
            _hearts.Clear();
            _mineAt = 0f;
        }

        // ---- the talk -----------------------------------------------------------

        // The dialog lines for every kind, built from the kinds themselves and
        // added to the common talk.
        private static string BuildTalk()
        {
            var b = new StringBuilder("[talk common +]\n@start +\n");
            foreach (Kind k in Kinds.Values)
                if (k.Tell.Length > 0)
                    b.Append("?? taskabout ").Append(k.Id).Append('\n').Append(k.Tell).Append('\n');
            // Both told and here pages just show the reply the deed left in _reply, then return to
            // the start.
            b.Append("@c_task_told\n{task_reply}\n> {@say_ok} => start\n"
                + "@c_task_here\n{task_reply}\n> {@say_ok} => start\n");
            foreach (Kind k in Kinds.Values)
            {
                b.Append("@c_task_").Append(k.Id).Append("_ask\n{concern}\n");
                if (k.Here.Length > 0) b.Append(k.Here).Append('\n');
                else b.Append(k.Yes).Append(" => c_task_").Append(k.Id).Append("_yes\n");
                // Every kind can be refused, which drops the task; the last line leaves the talk
                // coldly and keeps the task out.
                b.Append(k.No).Append(" => c_task_").Append(k.Id).Append("_no !taskdrop\n"
                    + "> Мені зараз не до того. => end !tone cold\n");
                if (k.Here.Length == 0)
                    b.Append("@c_task_").Append(k.Id).Append("_yes\n{@").Append(k.YesTheme)
                        .Append("}\n> {@say_ok} => start\n");
                b.Append("@c_task_").Append(k.Id).Append("_no\n{@").Append(k.NoTheme)
                    .Append("}\n> {@say_ok} => start\n");
            }
            return b.ToString();
        }

        // ---- the command ----------------------------------------------------------

        private static string Cmd(Player p, NpcActor a, string[] w)
        {
            if (w.Length < 4)
            {
                Task t = Of(a);
                return a.Name + ": " + (t != null ? t.Sort + " · " + t.Source + " · ще " + NpcRescue.Left(t.Until - (long)NpcRescue.Now) : "завдання нема");
            }
            if (!a.Owned) return NpcKit.Busy(a) ?? "Його веде інша гра.";
            if (w[3] == "clear")
            { Write(a, null); NpcLocker.Set(a, KTaskSeen, ""); NpcLocker.Set(a, KTaskNext, ""); return a.Name + ": завдання й пам'ять про причини знято."; }
            if (!Kinds.ContainsKey(w[3])) return "raven npc task <хто> " + string.Join("|", new List<string>(Kinds.Keys).ToArray()) + "|clear";
            // An existing task is cleared first so the asked kind replaces it.
            if (Of(a) != null) Write(a, null);
            return Ask(a, p, w[3]) == null ? a.Name + ": причини нема (або вже просив про неї)." : a.Name + ": просить.";
        }

        internal static void Wire()
        {
            foreach (Kind k in Kinds.Values)
            {
                string kind = "task_" + k.Id;
                NpcMemory.AddKind(kind, new NpcMemory.Kind
                {
                    Weight = 2f, FadeDays = 15f, Yours = true, Toward = k.Toward
                }, k.Done, false);
                // Kinds with a thread tie their memory to it; mend also passes Reties.
                if (k.Thread.Length > 0) NpcThreads.TiedBy(k.Thread, kind, k.Reties);
                // Only events some kind waits for are watched; OnEvent ignores the rest.
                if (k.When != null) Watched.Add(k.When.Value);
            }
            NpcActor.Acts["taskdone"] = Act;
            NpcActor.Acts["taskdrop"] = Act;
            NpcActor.Acts["taskstay"] = Act;
            NpcActor.Ticks.Add(Tick);
            NpcActor.Everywhere.Add((a) => Poll());
            NpcActor.Unloaded.Add(Forget);
            NpcVoice.Sources.Add(Themes);
            NpcPhrases.ValueSources.Add(Values);
            NpcMenu.Tasks.Add(MenuTasks);
            NpcActor.HoverMarks.Add((a) => {
                // a resident with a request out shows that mark instead
                Player me = Player.m_localPlayer;
                // A resident with a request out shows that mark instead, so the task mark is left
                // empty.
                Task t = me != null && NpcRequests.Of(a) == null ? Of(a) : null;
                return t != null && t.Player == me.GetPlayerID() ? " <color=#ffd15c><b>!</b></color>" : ""; });
            NpcTalk.More.Add(BuildTalk());
            NpcTalk.Words["{task_reply}"] = (a, p) => _reply;
            NpcTalk.Deeds["taskdo"] = DoDeed;
            NpcTalk.Deeds["taskhere"] = HereDeed;
            NpcTalk.Deeds["taskdrop"] = DropDeed;
            Npcs.Commands[Whose] = (p, who, a, aim) => Cmd(p, who, a);
        }

        internal static void Register()
        {
            StoryCond.Register("taskabout", new StoryCond.Kind
            {
                Usage = "taskabout <вид>   (хтось просив тебе зробити щось для цієї людини)", Min = 1,
                Test = (p, w) => { Task t; return NpcTalk.Him != null && p != null
                    && MainOf(NpcTalk.Him, p.GetPlayerID(), w[1], out t) != null; } });
        }
    }
}
