/*
 * Runs a settled resident's job as a stage machine and keeps his job settings. Step, or Ready,
 * asks the Job for an Errand, then walks the stages in this order: Find, ToChest to fetch what the
 * errand names, ToTarget, Use (which calls Errand.Use at a paced interval), Collect to pick up
 * named drops, Store to carry goods to the chest, then Rest and back to Find. The static Set
 * methods write the job, chest, supply chest, post, store, inbox, house and patrol to his ZDO
 * through NpcLocker under the K keys. Menu buttons reach them by deed name through the Deeds
 * table, and each calls Reset so the machine starts over. What he carries is a 16-slot Inventory
 * saved as base64 text under KCarry: changes raise _carryDirty, SaveCarry writes them once the
 * locker is ready, and the Carry getter reloads only when nothing of his own is pending.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>A resident works at the job he is given. He has a base,
    /// an assigned job, a chest and, as a guard, a post. He walks to the work, does
    /// it, carries the results to his chest, takes the materials out of it, and
    /// comes back to work when there is more to do. All of it is saved on him.</summary>
    internal sealed partial class NpcWorker : MonoBehaviour
    {
        /// <summary>
        /// Sibling components fetched in Awake; Step returns at once while either is missing, so no
        /// stage runs without them.
        /// </summary>
        private NpcActor _a;
        private NpcMind _mind;
        /// <summary>
        /// Working copy of his load. It is created on first use by the Carry getter and is never
        /// replaced, only cleared and reloaded.
        /// </summary>
        private Inventory _carry;
        /// <summary>
        /// The saved text the working copy was last loaded from or saved as. Comparing against it
        /// lets Carry skip reloading and SaveCarry skip writing an unchanged value.
        /// </summary>
        private string _carryLoaded;
        /// <summary>What he carries changed but is not saved yet — the locker was not
        /// ready for it.</summary>
        private bool _carryDirty;
        /// <summary>Both looked up once a second.</summary>
        private Container _chestNow, _supplyNow;
        /// <summary>
        /// Time after which Step looks up the chest and supply chest again. Reset sets it to zero,
        /// so the next Step looks at once.
        /// </summary>
        private float _chestLook;

        /// <summary>
        /// Cache for Target: the saved text last resolved and the id it gave. NpcKit.Resolve then
        /// runs only when the saved text changes.
        /// </summary>
        private string _targetSeen;
        private ZDOID _target = ZDOID.None;
        /// <summary>
        /// Current stage; Go and Drop move it, and Find is where work is looked for.
        /// </summary>
        private Stage _stage;
        /// <summary>
        /// The errand in hand. It is null in Find and Store-without-errand, and Rest, Drop and
        /// Reset clear it.
        /// </summary>
        private Errand _e;
        /// <summary>
        /// One time gate shared by the stages: the next search in Find, the next Use call in Use,
        /// and the next pickup sweep in Collect. Go and Reset zero it so the new stage acts on its
        /// first Step.
        /// </summary>
        private float _next;
        /// <summary>
        /// When the current stage began; the stages time out against it (60 s in Use, 30 s in
        /// Store, 5 s of pickup waiting, the breath in Rest).
        /// </summary>
        private float _stageSince;
        /// <summary>
        /// Whether the opening motion in Use, or the tired gesture in Rest, has been tried in this
        /// stage. Go clears it so each stage tries once.
        /// </summary>
        private bool _moved;
        /// <summary>
        /// The loop clip playing during Use, or null when no loop runs; LoopOff checks it to decide
        /// whether an out clip is due.
        /// </summary>
        private string _loop;
        /// <summary>
        /// Rest clip of the loop, or null when the clip set has none, which disables resting in
        /// LoopTick.
        /// </summary>
        private string _loopRest;
        /// <summary>
        /// Out clip of the loop, or an empty string when there is none.
        /// </summary>
        private string _loopOut;
        /// <summary>
        /// When LoopTick next picks between the loop and a rest.
        /// </summary>
        private float _loopNext;
        private bool _resting;
        /// <summary>
        /// State for StepIn: the thing being approached and when the approach began (-1 for none).
        /// Switching things restarts the StepInFor clock.
        /// </summary>
        private Component _inThing;
        /// <summary>
        /// The target's GameObject, found once per Use stage and reused by StepIn and AtTarget; Go
        /// clears it.
        /// </summary>
        private GameObject _inGo;
        private float _inAt = -1f;

        /// <summary>
        /// Set false at the start of every Step and true whenever he halts for lack of a job, saved
        /// data, a chest or work.
        /// </summary>
        internal bool Idle;
        /// <summary>
        /// Cleared just before each job.Find in the Find stage and shown as Doing when the search
        /// comes back empty, so a job can leave its reason here.
        /// </summary>
        internal string Why;
        internal string Doing = "";

        private static object _seenWorld;

        /// <summary>
        /// Base seconds of Rest, multiplied by the persona's WorkBreath factor.
        /// </summary>
        private const float Breath = 4f;
        /// <summary>
        /// Base seconds between Use calls before pacing factors; SetHouse also uses it as the step
        /// toward the owner.
        /// </summary>
        private const float StepEvery = 0.7f;
        /// <summary>
        /// Longest the Collect stage waits for drops that are not his to take yet.
        /// </summary>
        private const float PickupTime = 5f;
        /// <summary>
        /// Seconds between searches while Find keeps coming back empty.
        /// </summary>
        private const float Rescan = 6f;
        private const float LookAgain = 5f;

        // ---- identity ------------------------------------------------------

        internal static readonly int KJob = "RavenWatch_npcJob".GetStableHashCode();
        internal static readonly int KChest = "RavenWatch_npcChest".GetStableHashCode();
        internal static readonly int KSupply = "RavenWatch_npcSupply".GetStableHashCode();
        internal static readonly int KCarry = "RavenWatch_npcCarry".GetStableHashCode();
        internal static readonly int KPost = "RavenWatch_npcPost".GetStableHashCode();
        internal static readonly int KHouse = "RavenWatch_npcHouse".GetStableHashCode();
        internal static readonly int KStore = "RavenWatch_npcStore".GetStableHashCode();
        internal static readonly int KInbox = "RavenWatch_npcInbox".GetStableHashCode();
        internal static readonly int KNowhere = "RavenWatch_npcNowhere".GetStableHashCode();
        internal static readonly int KPatrol = "RavenWatch_npcPatrol".GetStableHashCode();
        internal static readonly int KTarget = "RavenWatch_npcTarget".GetStableHashCode();

        /// <summary>The store is the chests this close to the place the owner showed
        /// him.</summary>
        internal const float StoreReach = 6f;

        /// <summary>How far around his post a guard walks.</summary>
        internal const float PostRound = 10f;

        /// <summary>How near his post an enemy must come for a guard to strike.</summary>
        internal const float PostReach = 25f;

        /// <summary>
        /// Leads the work ring whenever at least one setting is shown; its Sub opens the job ring.
        /// </summary>
        private static readonly NpcMenu.Button ChangeJob = new NpcMenu.Button
        {
            Order = 0,
            Title = Lang.K("Змінити роботу"),
            Icon = "n-job",
            Desc = a => Lang.T("Інша робота або без роботи."),
            Sub = a => JobRing()
        };

        /// <summary>The settings ring, built once and sorted by order.</summary>
        private static List<NpcMenu.Button> _settings;
        /// <summary>
        /// Built on the first JobRing call; each button's lambdas capture their own Job.
        /// </summary>
        private static List<NpcMenu.Button> _jobRing;

        /// <summary>
        /// One set reused by WorkChests: it is cleared and refilled on each call, so what a caller
        /// holds changes at the next call.
        /// </summary>
        private static readonly HashSet<ZDOID> Work = new HashSet<ZDOID>();

        /// <summary>
        /// Delay after a work motion starts before the first Use call.
        /// </summary>
        internal static float MoveAt = 1.2f;
        /// <summary>
        /// Tiredness at which the Rest gesture may play; BrowChance is the chance it plays once
        /// that level is reached.
        /// </summary>
        internal static float BrowFrom = 40f;
        internal static float BrowChance = 0.3f;
        /// <summary>
        /// Bounds in seconds of one loop stretch and of one rest in LoopTick; RestChance is the
        /// chance of resting at each change.
        /// </summary>
        internal static float LoopMin = 2f;
        internal static float LoopMax = 6f;
        internal static float RestMin = 0.8f;
        internal static float RestMax = 2.5f;
        internal static float RestChance = 0.45f;
        /// <summary>
        /// StepIn stops this far from the nearest point of the thing, and gives up after StepInFor
        /// seconds.
        /// </summary>
        internal static float StepInTo = 0.5f;
        internal static float StepInFor = 3f;

        private static readonly Dictionary<string, KeyValuePair<float, List<Component>>> Seen =
            new Dictionary<string, KeyValuePair<float, List<Component>>>();
        /// <summary>
        /// Shared empty answer for kinds the base snapshot covers but holds none of; callers only
        /// read it.
        /// </summary>
        private static readonly List<Component> NoneLooked = new List<Component>();
        /// <summary>
        /// Timer id under which Looked reports its scene scans.
        /// </summary>
        private static readonly int PerfLook = NpcPerf.Id("work look (речі довкола бази)");

        private void Awake()
        {
            _a = GetComponent<NpcActor>();
            _mind = GetComponent<NpcMind>();
        }

        internal static IEnumerable<NpcMenu.Button> MenuButtons()
        {
            // The top Work button. Its icon follows the job, and while he works Desc adds craft as
            // a rounded percentage (0.847 gives 85%) and the wage. Non-residents are refused with
            // a reason.
            yield return new NpcMenu.Button
            {
                Order = 50, Title = Lang.K("Робота"),
                IconNow = a => a.Worker != null && a.Worker.Job != null ? a.Worker.Job.Icon : "n-job",
                Desc = a => Lang.T("Зараз: ") + Jobs.Word(a.Worker != null ? a.Worker.JobId : "") + "."
                    + (a.Worker != null && a.Worker.Works
                        ? " " + Lang.F("Ремесло: {0}%. Платня: {1} раз на 5 днів.", Mathf.RoundToInt(NpcToil.Craft(a, a.Worker.JobId) * 100f),
                            NpcToil.Wage(a))
                        : ""),
                Now = a => a.Worker != null && a.Worker.Works,
                Not = a => NpcResident.Is(a) ? null : Lang.T("Спершу оселі його: працюють на своїй базі."),
                Sub = WorkRing
            };
        }

        /// <summary>The settings that fit his job, led by the button to change
        /// the job; where none fit, the job ring itself.</summary>
        private static List<NpcMenu.Button> WorkRing(NpcActor a)
        {
            // Built once and sorted by Order: chest 90, supply 91, post 92, patrol 93, house 94,
            // area 96, store 97, inbox 98. The kitchen and tidy buttons fall in by their own
            // Order.
            if (_settings == null)
            {
                _settings = new List<NpcMenu.Button>(Settings());
                _settings.Sort((x, y) => x.Order.CompareTo(y.Order));
            }
            // The list starts only when a setting passes its Shown check, and ChangeJob goes
            // first. When nothing is shown, for example with no job, the job ring is returned
            // directly.
            List<NpcMenu.Button> own = null;
            foreach (var b in _settings)
            {
                if (b.Shown != null && !b.Shown(a)) continue;
                if (own == null)
                {
                    own = new List<NpcMenu.Button>();
                    own.Add(ChangeJob);
                }
                own.Add(b);
            }
            return own ?? JobRing();
        }

        private static IEnumerable<NpcMenu.Button> Settings()
        {
            // Every setting button routes its AtPlace or Do through NpcMenu.OnOwner with a deed
            // name that must match a key in Deeds.
            yield return new NpcMenu.Button
            {
                Order = 90, Title = Lang.K("Ящик"), Icon = "n-chest", Place = Lang.K("на ящик"),
                Shown = a => NpcResident.Is(a) && a.Worker != null && a.Worker.Job != null && a.Worker.Job.HasChest,
                Where = a => a.Worker != null ? (Vector3?)NpcKit.WhereIs(a.Worker.ChestId) : null,
                TitleNow = a => IsCook(a) ? Lang.T("Комора") : Lang.T("Ящик"),
                IconNow = a => IsCook(a) ? "n-pantry" : "n-chest",
                Desc = a => IsCook(a)
                    ? Lang.F("Комора кухаря: туди складає готове, звідти їдять мешканці. Кухня — знаряддя до {0} м від комори. Без окремої скрині інгредієнтів бере сире теж звідси.", Mathf.RoundToInt(NpcKitchen.Reach))
                    : Lang.T("Його ящик запасів: звідти бере, туди складає."),
                Now = a => a.Worker != null && !a.Worker.ChestId.IsNone(),
                AtPlace = (a, at) => NpcMenu.OnOwner(a, "chest", at)
            };
            // Shown only to a cook; pointing at a chest sets it, and pointing again at one of his
            // own chests clears it in SetSupply.
            yield return new NpcMenu.Button
            {
                Order = 91, Title = Lang.K("Інгредієнти"), Icon = "n-ingredients", Place = Lang.K("на скриню інгредієнтів"),
                Shown = a => NpcResident.Is(a) && IsCook(a),
                Where = a => a.Worker != null ? (Vector3?)NpcKit.WhereIs(a.Worker.SupplyId) : null,
                Desc = a => Lang.T("Скриня, з якої кухар бере все для страв і пальне: стояти може де завгодно. Готує з усього, що в ній лежить. Покажи її ще раз — і він знову братиме з комори."),
                Now = a => a.Worker != null && !a.Worker.SupplyId.IsNone(),
                AtPlace = (a, at) => NpcMenu.OnOwner(a, "supply", at)
            };
            yield return NpcKitchen.Button(); // where he cooks and where he eats.
            // Only for a guard; Where reads the post through Post, so a post saved at the world
            // origin counts as none.
            yield return new NpcMenu.Button
            {
                Order = 92, Title = Lang.K("Пост"), Icon = "n-post", Place = Lang.K("на місце посту"),
                Shown = a => a.Worker != null && a.Worker.JobId == "guard",
                Where = a => a.Worker != null && a.Worker.Post(out Vector3 p) ? (Vector3?)p : null,
                Desc = a => Lang.F("Де він вартує: стоїть там і обходить довкола (до {0} м). Б'є лише ворогів, що підходять до посту (до {1} м) — далі за ними не женеться; мирних звірів не чіпає.", Mathf.RoundToInt(PostRound), Mathf.RoundToInt(PostReach)),
                Now = a => a.Worker != null && a.Worker.Post(out Vector3 _),
                AtPlace = (a, at) => NpcMenu.OnOwner(a, "post", at)
            };
            yield return new NpcMenu.Button
            {
                Order = 97, Title = Lang.K("Склад"), Icon = "n-store", Place = Lang.K("на місце складу"),
                Shown = a => a.Worker != null && a.Worker.JobId == "servant",
                Where = a => a.Worker != null && a.Worker.StoreAt(out Vector3 p) ? (Vector3?)p : null,
                Desc = a => Lang.F("Скрині довкола місця, яке покажеш (до {0} м): звідси він бере пальне для дому у свою скриню, сюди розкладає те, що ти приніс у його скриню. Нема місця на складі — шукає по скринях бази.", Mathf.RoundToInt(StoreReach)),
                Now = a => a.Worker != null && a.Worker.StoreAt(out Vector3 _),
                AtPlace = (a, at) => NpcMenu.OnOwner(a, "store", at)
            };
            // The description appends what the last tidying could not place, read back through
            // Nowhere, when that list is not empty.
            yield return new NpcMenu.Button
            {
                Order = 98, Title = Lang.K("Розбір"), Icon = "n-inbox", Place = Lang.K("на скриню для розбору"),
                Shown = a => a.Worker != null && a.Worker.JobId == "servant",
                Where = a => { var ib = a.Worker != null ? a.Worker.Inbox : null; return ib != null ? (Vector3?)ib.transform.position : null; },
                Desc = a => Lang.T("Скриня, куди кладеш речі для нього: час від часу він її перевіряє і розносить усе на склад — туди, де лежить те саме, в будь-яку вільну скриню складу, а нема місця — по скринях бази (не в доми інших гравців). Сюжетні й особливі речі не чіпає.")
                    + (Nowhere(a).Length > 0 ? "\n" + Lang.F("Не знайшов місця: {0}", Nowhere(a)) : ""),
                Now = a => a.Worker != null && a.Worker.Inbox != null,
                AtPlace = (a, at) => NpcMenu.OnOwner(a, "inbox", at)
            };
            yield return new NpcMenu.Button
            {
                Order = 94, Title = Lang.K("Дім"), Icon = "n-house", Place = Lang.K("на дім, який доглядатиме"),
                Shown = a => a.Worker != null && a.Worker.JobId == "servant",
                Where = a => a.Worker != null && a.Worker.HouseAt(out Vector3 p) ? (Vector3?)p : null,
                Desc = a => Lang.T("Дім, який він доглядає: вогнища й світильники, підлога, двері, побиті стіни.") + (a.Worker != null && a.Worker.House != null ? a.Worker.House.Trouble() : ""),
                Now = a => a.Worker != null && a.Worker.HouseAt(out Vector3 _),
                AtPlace = (a, at) => NpcMenu.OnOwner(a, "house", at)
            };
            // For lumber and miner jobs. The text uses PostReach as the radius and 150 m as the
            // limit from base; NpcHew holds the area itself.
            yield return new NpcMenu.Button
            {
                Order = 96, Title = Lang.K("Ділянка"), Icon = "n-area", Place = Lang.K("на ділянку"),
                Shown = a => a.Worker != null && (a.Worker.JobId == "lumber" || a.Worker.JobId == "miner"),
                Where = a => NpcHew.Area(a, out Vector3 p) ? (Vector3?)p : null,
                Desc = a => Lang.F("Де він працює: {0} м довкола місця, на яке наведеш (до {1} м від бази). Поза базою він без її захисту.", Mathf.RoundToInt(PostReach), Mathf.RoundToInt(150f)),
                Now = a => NpcHew.Area(a, out Vector3 _),
                AtPlace = (a, at) => NpcMenu.OnOwner(a, "area", at)
            };
            yield return NpcTidy.Button();
            // Do sends the patrol deed, which flips the current Patrols flag.
            yield return new NpcMenu.Button
            {
                Order = 93, Title = Lang.K("Обхід бази"), Icon = "n-patrol",
                // Only for a guard.
                Shown = a => a.Worker != null && a.Worker.JobId == "guard",
                Desc = a => Patrols(a)
                    ? Lang.T("Зараз обходить усю базу. Натисни — знову межею (або дай йому пост).")
                    : Lang.T("Ходить усією базою, куди схоче, і валить кожного ворога, що з'явиться в її межах. Пост тоді знімається."),
                Now = Patrols,
                Do = (a, p) => NpcMenu.OnOwner(a, "patrol", p.transform.position)
            };
        }

        private static bool IsCook(NpcActor a) => a.Worker != null && a.Worker.JobId == "cook";

        /// <summary>Every job he can be put to, and none. Built once.</summary>
        private static List<NpcMenu.Button> JobRing()
        {
            // Built once. Order follows each job's index in Jobs.All, and the no-job button gets
            // 99.
            if (_jobRing != null) return _jobRing;
            _jobRing = new List<NpcMenu.Button>();
            for (int i = 0; i < Jobs.All.Count; i++)
            {
                Job j = Jobs.All[i];
                _jobRing.Add(new NpcMenu.Button
                {
                    Order = i, Title = j.Word,
                    TitleNow = a =>
                    {
                        // Capitalizes only the first letter of the localized word, so "miner"
                        // shows as "Miner".
                        string word = Jobs.Word(j.Id);
                        return word.Substring(0, 1).ToUpperInvariant() + word.Substring(1);
                    },
                    Icon = j.Icon,
                    Desc = a => Lang.T(j.Desc),
                    Now = a => a.Worker != null && a.Worker.JobId == j.Id,
                    Not = a => WhyNot(a, j),
                    Do = (a, p) => NpcMenu.OnOwner(a, "job", p.transform.position, j.Id),
                    Place = j.Place,
                    AtPlace = j.Place != null
                        ? (Func<NpcActor, Vector3, string>)((a, at) => NpcMenu.OnOwner(a, "jobat", at, j.Id))
                        : null
                });
            }
            _jobRing.Add(new NpcMenu.Button
            {
                Order = 99, Title = Lang.K("Без роботи"), Icon = "n-none",
                Desc = a => Lang.T("Не працює: удень походжає базою."),
                Now = a => a.Worker == null || !a.Worker.Works,
                Do = (a, p) => NpcMenu.OnOwner(a, "job", p.transform.position, "")
            });
            return _jobRing;
        }

        /// <summary>Why he cannot take this job, or null when he can. No job
        /// is always allowed.</summary>
        internal static string WhyNot(NpcActor a, Job j)
        {
            // Checks run in order (levers, nature, then the job's own Can), and the first reason
            // found is returned.
            if (j == null) return null; // back to no work is always in
            var no = NpcLevers.NoJob(a, j.Id); if (no != null) return no;
            string n = NpcNature.WontTake(a, j.Id); if (n != null) return n;
            return j.Can(a);
        }

        // ---- choosing ------------------------------------------------------

        /// <summary>Give him a job, or none for an empty id. A job he cannot take is
        /// refused with the reason; a generated resident's manner of fighting follows
        /// the job, and without a job he puts down what he carries.</summary>
        internal static string SetJob(NpcActor a, string id, Player giver = null)
        {
            // A busy resident is refused before anything is checked; a non-resident may only be
            // set to no job.
            string busy = NpcKit.Busy(a);
            if (busy != null) return busy;
            if (!NpcResident.Is(a) && !string.IsNullOrEmpty(id))
                return Lang.T("Спершу оселі його: працюють на своїй базі.");
            // An id that Find does not resolve behaves as no job: WhyNot passes it, and an empty
            // id is saved.
            Job j = Jobs.Find(id);
            string not = WhyNot(a, j);
            if (not != null) return not;
            NpcLocker.Put(a.Zdo, KJob, j != null ? j.Id : "");
            // Only generated residents with a mind change manner: a guard defends, and anyone else
            // takes his nature's manner on the routine layer.
            if (a.Def != null && a.Def.Generated && a.Mind != null)
                a.Mind.Do("fight " + (j != null && j.Id == "guard" ? "defend" : NpcNature.Manner(a)), NpcMind.Layer.Routine);
            a.Redress();
            var w = a.GetComponent<NpcWorker>();
            if (w != null)
            {
                // Reset makes the worker search again under the new job; with no job, his load is
                // put down at his feet.
                w.Reset();
                if (j == null) w.DropCarry(); // no work is all that is left of carrying
            }
            // Goals are credited only when a player gave a real job.
            if (j != null && giver != null) NpcGoals.JobGiven(a, giver, j.Id);
            if (j == null) return Lang.T("Без роботи.");
            // A job that needs a chest gets a reminder in the answer while no chest is found.
            return w != null && w.Chest == null && j.NeedsChest
                ? Lang.F("Робота: {0}. Дай йому ящик запасів.", Lang.T(j.Word))
                : Lang.F("Робота: {0}.", Lang.T(j.Word));
        }

        /// <summary>The resident this is.</summary>
        internal NpcActor Actor => _a;

        /// <summary>The job itself; null when he has none (or one that no longer
        /// exists).</summary>
        internal Job Job => Jobs.Find(JobId);

        internal bool Works => Job != null;

        /// <summary>Where a guard's post is, if he has one.</summary>
        internal bool Post(out Vector3 at)
        {
            // A zero vector means no post, so a post placed exactly at the world origin would read
            // as none; HouseAt and StoreAt follow the same rule.
            var z = _a != null ? _a.Zdo : null;
            at = z != null ? NpcLocker.Vec(z, KPost, Vector3.zero) : Vector3.zero;
            return at != Vector3.zero;
        }

        /// <summary>The house he keeps, if he has one.</summary>
        internal bool HouseAt(out Vector3 at)
        {
            var z = _a != null ? _a.Zdo : null;
            at = z != null ? NpcLocker.Vec(z, KHouse, Vector3.zero) : Vector3.zero;
            return at != Vector3.zero;
        }

        /// <summary>The house he keeps, or null.</summary>
        internal NpcHouse House => HouseAt(out Vector3 p) ? NpcHouse.For(p) : null;

        internal Container Inbox
        {
            get
            {
                // Resolved from the saved reference on every read; null while the chest is not
                // loaded nearby or none is set.
                var g = NpcKit.Find(NpcLocker.Ref(_a != null ? _a.Zdo : null, KInbox));
                return g != null ? g.GetComponentInChildren<Container>() : null;
            }
        }

        internal static string SetInbox(NpcActor a, Vector3 aim)
        {
            string busy = NpcKit.Busy(a);
            if (busy != null) return busy;
            if (!NpcResident.Is(a)) return Lang.T("Спершу оселі його.");
            // Only built containers (those with a Piece) within 3 m of the aim count. SetChest and
            // SetSupply pick their chests the same way.
            var ct = NpcKit.Nearest<Container>(aim, 3f, x => x.GetComponent<Piece>() != null);
            if (ct == null) return Lang.T("Не бачу скрині там, куди ти дивишся.");
            var view = ct.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return Lang.T("Ця скриня ще не готова.");
            // The inbox may not be his work chest, so tidying never empties the chest he works
            // from.
            if (a.Worker != null && view.GetZDO().m_uid == a.Worker.ChestId)
                return Lang.T("Це його робоча скриня — для розбору потрібна інша.");

            NpcLocker.PutRef(a.Zdo, KInbox, view.GetZDO().m_uid);
            // Clearing the no-room list lets the next tidying report afresh.
            NpcLocker.Put(a.Zdo, KNowhere, ""); // he tries again where the chest is new
            var w = a.Worker;
            if (w != null) w.Reset();
            return Lang.T("Скриня для розбору: що покладеш сюди, він рознесе на склад.");
        }

        /// <summary>What his tidying has no room for — told as the goods, or not
        /// at all.</summary>
        internal static string Nowhere(NpcActor a)
        {
            // Kept as comma-separated item names. Empty parts are skipped, and each name is
            // localized when Localization exists, so "a,,b" shows as two words.
            string s = a != null && a.Zdo != null ? NpcLocker.Text(a.Zdo, KNowhere) : "";
            if (s.Length == 0) return "";
            var names = new List<string>();
            foreach (var k in s.Split(','))
                if (k.Length > 0) names.Add(Localization.instance != null ? Localization.instance.Localize(k) : k);
            return string.Join(", ", names.ToArray());
        }

        /// <summary>What he reported he could not put away, written only when it
        /// changes. Owner only.</summary>
        internal void SetNowhere(ICollection<string> names)
        {
            // Only the owner writes, and only when the joined text differs; the same names in a
            // different order count as a change.
            if (_a == null || _a.Zdo == null || !_a.Owned) return;
            string s = string.Join(",", new List<string>(names).ToArray());
            if (NpcLocker.Text(_a.Zdo, KNowhere) != s) NpcLocker.Put(_a.Zdo, KNowhere, s);
        }

        /// <summary>A copy of what he is carrying right now.</summary>
        internal List<ItemDrop.ItemData> Carried() => new List<ItemDrop.ItemData>(Carry.GetAllItems());

        /// <summary>Not his to move: quest items, things with no drop prefab,
        /// and this mod's own things.</summary>
        internal static bool Untouchable(ItemDrop.ItemData it)
        {
            // Any null item data, quest item or item without a drop prefab counts as untouchable;
            // so does a prefab with the RavenWatch_ prefix or any custom data key starting with
            // RavenWatch.
            if (it == null || it.m_shared == null || it.m_shared.m_questItem || it.m_dropPrefab == null) return true;
            if (it.m_dropPrefab.name.StartsWith("RavenWatch_")) return true;
            if (it.m_customData != null)
                foreach (string k in it.m_customData.Keys)
                    if (k.StartsWith("RavenWatch")) return true;
            return false;
        }

        /// <summary>The same for a thing lying on the ground: quest items
        /// and this mod's own, by object name or by its data.</summary>
        internal static bool Untouchable(ItemDrop d)
        {
            // Same tests for a ground drop, using the object's name instead of the drop prefab's;
            // a missing drop prefab is not checked here.
            if (d == null || d.m_itemData == null || d.m_itemData.m_shared == null || d.m_itemData.m_shared.m_questItem) return true;
            if (d.gameObject.name.StartsWith("RavenWatch_", StringComparison.Ordinal)) return true;
            if (d.m_itemData.m_customData != null)
                foreach (string k in d.m_itemData.m_customData.Keys)
                    if (k.StartsWith("RavenWatch", StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>Where his stores are, out param like Post.</summary>
        internal bool StoreAt(out Vector3 at)
        {
            var z = _a != null ? _a.Zdo : null;
            at = z != null ? NpcLocker.Vec(z, KStore, Vector3.zero) : Vector3.zero;
            return at != Vector3.zero;
        }

        internal static string SetStore(NpcActor a, Vector3 aim)
        {
            string busy = NpcKit.Busy(a);
            if (busy != null) return busy;
            if (!NpcResident.Is(a)) return Lang.T("Спершу оселі його.");
            // A spot the home base refuses is rejected with the base's reason.
            string far = NpcBase.For(NpcRules.Home(a)).Refuse(aim);
            if (far != null) return far;
            // Counts built base chests within StoreReach (flat distance) of the spot, only for the
            // answer; the spot is saved even when none are there.
            int n = 0;
            var w0 = a.Worker;
            if (w0 != null)
                foreach (var c in w0.InBase<Container>())
                    if (c.GetComponent<Piece>() != null && Utils.DistanceXZ(c.transform.position, aim) <= StoreReach) n++;
            NpcLocker.Put(a.Zdo, KStore, aim); // set by position
            var w = a.Worker;
            if (w != null) w.Reset();
            return n > 0 ? Lang.F("Тут склад: скринь довкола — {0}.", n) : Lang.T("Тут склад — але скринь довкола поки нема.");
        }

        /// <summary>Give him a house to keep, close to his base. The spot is
        /// moved a step toward the owner who points at it.</summary>
        internal static string SetHouse(NpcActor a, Vector3 aim)
        {
            string busy = NpcKit.Busy(a);
            if (busy != null) return busy;
            if (!NpcResident.Is(a)) return Lang.T("Спершу оселі його: служать у своїй базі.");
            // Flat distance of more than 50 m from his home is refused.
            if (Utils.DistanceXZ(aim, NpcRules.Home(a)) > 50f)
                return Lang.T("Цей дім далеко від його бази.");
            Player by = NpcMenu.By;
            // Moves the spot 0.7 m toward the pointing player on the ground plane. With the owner
            // 5 m east of the aim, the spot moves 0.7 m east. An owner within 0.1 m leaves it as
            // it is.
            if (by != null)
            {
                Vector3 toward = by.transform.position - aim;
                toward.y = 0f;
                if (toward.sqrMagnitude > 0.01f) aim += toward.normalized * StepEvery;
            }
            NpcLocker.Put(a.Zdo, KHouse, aim);
            var w = a.Worker;
            if (w != null) w.Reset();
            NpcHouse.For(aim).ShowSoon();
            return Lang.T("Цей дім тепер його турбота. Межі дому — бірюзові вогники.");
        }

        /// <summary>Whether the guard does the rounds of the whole base, like an
        /// ordinary worker, instead of holding a post.</summary>
        internal static bool Patrols(NpcActor a)
        {
            var z = a != null ? a.Zdo : null;
            return z != null && NpcLocker.Flag(z, KPatrol);
        }

        internal static string SetPatrol(NpcActor a, bool on)
        {
            string busy = NpcKit.Busy(a);
            if (busy != null) return busy;
            NpcLocker.Put(a.Zdo, KPatrol, on);
            // Turning patrol on zeroes the post, which reads as no post; SetPost turns patrol off
            // in turn.
            if (on) NpcLocker.Put(a.Zdo, KPost, Vector3.zero); // one choice at a time
            var w = a.Worker;
            if (w != null) w.Reset();
            return on ? Lang.T("Обходить усю базу.") : Lang.T("Знову обходить межу бази.");
        }

        internal static string SetPost(NpcActor a, Vector3 aim)
        {
            string busy = NpcKit.Busy(a);
            if (busy != null) return busy;
            // A post must lie within his own base.
            string far = NpcBase.For(NpcRules.Home(a)).Refuse(aim);
            if (far != null) return far;
            NpcLocker.Put(a.Zdo, KPost, aim);
            NpcLocker.Put(a.Zdo, KPatrol, false); // one choice at a time
            var w = a.Worker;
            if (w != null) w.Reset();
            return Lang.T("Тут його пост.");
        }

        /// <summary>Hand him his chest: the one the owner is looking at.</summary>
        internal static string SetChest(NpcActor a, Vector3 aim)
        {
            string busy = NpcKit.Busy(a);
            if (busy != null) return busy;
            if (!NpcResident.Is(a)) return Lang.T("Спершу оселі його.");
            var c = NpcKit.Nearest<Container>(aim, 3f, x => x.GetComponent<Piece>() != null);
            if (c == null) return Lang.T("Не бачу ящика там, куди ти дивишся.");
            var view = c.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return Lang.T("Цей ящик ще не готовий.");
            // Saved as a reference to the chest's ZDO, so it holds while the chest is unloaded.
            NpcLocker.PutRef(a.Zdo, KChest, view.GetZDO().m_uid);
            var w = a.GetComponent<NpcWorker>();
            if (w != null) w.Reset();
            return Lang.T("Тепер це його ящик запасів.");
        }

        /// <summary>Give him a chest he takes his raw things from: the one the
        /// owner is looking at.</summary>
        internal static string SetSupply(NpcActor a, Vector3 aim)
        {
            string busy = NpcKit.Busy(a);
            if (busy != null) return busy;
            if (!NpcResident.Is(a)) return Lang.T("Спершу оселі його.");
            var c = NpcKit.Nearest<Container>(aim, 3f, x => x.GetComponent<Piece>() != null);
            if (c == null) return Lang.T("Не бачу ящика там, куди ти дивишся.");
            var view = c.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return Lang.T("Цей ящик ще не готовий.");
            var w = a.GetComponent<NpcWorker>();
            var id = view.GetZDO().m_uid;
            // Pointing at either of his own chests clears the supply chest.
            bool same = w != null && (id == w.ChestId || id == w.SupplyId);
            NpcLocker.PutRef(a.Zdo, KSupply, same ? ZDOID.None : id);
            if (w != null) w.Reset();
            return same
                ? Lang.T("Окремої скрині інгредієнтів більше нема: бере з комори.")
                : Lang.T("Тепер це його скриня інгредієнтів: звідси бере, а готове несе в комору.");
        }

        // ---- the reason he cannot keep a job -------------------------------

        /// <summary>What he needs for his work that he does not have, or null.</summary>
        internal static List<string> Lacks(NpcActor a)
        {
            var w = a != null ? a.Worker : null;
            var j = w != null ? w.Job : null;
            if (j == null) return null;
            var lacks = new List<string>();
            // A missing chest is reported alone and the list returned at once; the other checks
            // need a chest.
            if (j.NeedsChest && w.ChestId.IsNone()) { lacks.Add(Lang.T("нема ящика запасів: Q → Робота → Ящик")); return lacks; }
            var c = w.Chest;
            // A chest counts as full when it has no empty slot, even if some stacks still have
            // room.
            if (c != null && c.GetInventory() != null && c.GetInventory().GetEmptySlots() == 0)
                lacks.Add(Lang.T("ящик повний: забери з нього щось"));
            // A job's own check that throws is logged and skipped, so the menu still shows the
            // reasons gathered before it.
            try { j.Lacks(w, lacks); } catch (Exception e) { Npcs.Log(a.Id + ": what its work lacks could not be told: " + e.Message); }
            return lacks.Count > 0 ? lacks : null;
        }

        /// <summary>The deeds the menu runs on the owner's side, bound once by
        /// name.</summary>
        internal static void Deeds()
        {
            // The keys must match the deed names the buttons pass to NpcMenu.OnOwner; each handler
            // returns the text answer of its Set method.
            NpcMenu.Deeds["supply"] = (a, at, arg) => SetSupply(a, at);
            NpcMenu.Deeds["chest"] = (a, at, arg) => SetChest(a, at);
            NpcMenu.Deeds["post"] = (a, at, arg) => SetPost(a, at);
            NpcMenu.Deeds["store"] = (a, at, arg) => SetStore(a, at);
            NpcMenu.Deeds["inbox"] = (a, at, arg) => SetInbox(a, at);
            NpcMenu.Deeds["house"] = (a, at, arg) => SetHouse(a, at);
            NpcMenu.Deeds["area"] = (a, at, arg) => NpcHew.SetArea(a, at);
            // Flips the current state rather than setting it from the menu's argument.
            NpcMenu.Deeds["patrol"] = (a, at, arg) => SetPatrol(a, !Patrols(a));
            NpcMenu.Deeds["job"] = (a, at, arg) => SetJob(a, arg, NpcMenu.By);
            // Returns null for an id Jobs.Find does not know.
            NpcMenu.Deeds["jobat"] = (a, at, arg) => { var j = Jobs.Find(arg); return j != null ? j.Assign(a, at) : null; }; // the job's own rule
        }

        /// <summary>The id of his job; empty without one.</summary>
        internal string JobId
        {
            get
            {
                var z = _a != null ? _a.Zdo : null;
                // Read from his ZDO on every access; empty when he has no actor or ZDO yet.
                return z != null ? NpcLocker.Text(z, KJob) : "";
            }
        }

        internal ZDOID ChestId => NpcLocker.Ref(_a != null ? _a.Zdo : null, KChest);

        internal Container Chest
        {
            get
            {
                // Looked up on every read, so hot paths use ChestNow or the cached copies Step
                // refreshes each second.
                var g = NpcKit.Find(ChestId);
                return g != null ? g.GetComponentInChildren<Container>() : null;
            }
        }

        /// <summary>
        /// None unless the current job HasSupply. A supply chest saved under an earlier job is
        /// ignored, not erased, and comes back if he returns to a job that uses one.
        /// </summary>
        internal ZDOID SupplyId => this.Job is Job jj && jj.HasSupply ? NpcLocker.Ref(_a != null ? _a.Zdo : null, KSupply) : ZDOID.None;

        internal Container Supply
        {
            get
            {
                var id = SupplyId;
                var g = id.IsNone() ? null : NpcKit.Find(id);
                return g != null ? g.GetComponentInChildren<Container>() : null;
            }
        }

        /// <summary>What he works from right now — his supply chest where there is
        /// one, else his own chest.</summary>
        private Container From => _supplyNow != null ? _supplyNow : ChestNow;

        /// <summary>Where his raw things are: his supply chest where he has one,
        /// his own chest otherwise.</summary>
        internal Container Source => Supply is Container s && s != null ? s : Chest;

        /// <summary>His chest as last looked up, else looked up now.</summary>
        internal Container ChestNow => _chestNow != null ? _chestNow : Chest;

        internal string Describe()
        {
            var j = Job;
            // When a job needs a chest that is saved but not found, the far-chest note is used
            // instead of the no-chest note; then what he is doing in brackets, then the carried
            // count including stacks.
            return j == null ? "без роботи"
                : j.Word + (Chest == null && j.NeedsChest ? ChestId.IsNone() ? ", без ящика" : ", ящик далеко" : "")
                  + (Doing.Length > 0 ? " (" + Doing + ")" : "")
                  + (CarriesAnything ? ", несе " + Carry.NrOfItemsIncludingStacks() : "");
        }

        // ---- carrying ------------------------------------------------------

        /// <summary>What he carries, read again from his saved data whenever it changed
        /// there and nothing of his own is waiting to be saved.</summary>
        private Inventory Carry
        {
            get
            {
                // Read on every access.
                string saved = NpcLocker.Get(_a, KCarry);
                // Made once with 8 by 2 slots (16) and kept.
                if (_carry == null) _carry = new Inventory("npc_carry", null, 8, 2);
                // Reloads only when the saved text differs from the last one loaded and none of
                // his own changes are pending, so pending edits are not overwritten by an older
                // save. A null saved value leaves the inventory as it is.
                if (saved != null && saved != _carryLoaded && !_carryDirty)
                {
                    _carryLoaded = saved;
                    _carry.RemoveAll();
                    if (saved.Length > 0)
                    {
                        // On a read failure the inventory stays empty, but _carryLoaded already
                        // holds that text, so it is not retried until the saved text changes.
                        try { _carry.Load(new ZPackage(saved)); }
                        catch (Exception e) { Npcs.Log(Name + ": what it carries could not be read: " + e.Message); }
                    }
                }
                return _carry;
            }
        }

        private void FlushCarry()
        {
            if (_carryDirty) SaveCarry();
        }

        private void SaveCarry()
        {
            if (_a == null || _a.Zdo == null || _carry == null) return;
            // Deferred, by marking dirty, while the locker is not ready or while saved data exists
            // but nothing has been loaded yet, so an empty working copy never overwrites goods not
            // yet read.
            if (!NpcLocker.Ready(_a) || (_carryLoaded == null && NpcLocker.Has(_a)))
            {
                _carryDirty = true;
                return;
            }
            _carryDirty = false;
            var pkg = new ZPackage();
            _carry.Save(pkg);
            // An empty inventory is saved as an empty string, which the Carry getter treats as
            // nothing carried.
            string s = _carry.NrOfItems() > 0 ? pkg.GetBase64() : "";
            // An unchanged value is not written again.
            if (s == _carryLoaded) return;
            // A failed write keeps the dirty flag, so FlushCarry tries again at the next Go or
            // Reset.
            if (NpcLocker.Set(_a, KCarry, s)) _carryLoaded = s;
            else _carryDirty = true;
        }

        internal int Carrying(string name) => Carry.CountItems(name, -1, true);

        internal bool CarriesAnything => Carry.NrOfItems() > 0;

        /// <summary>
        /// True while at least 2 of his 16 slots are empty; Collect stops picking up below that.
        /// </summary>
        internal bool Room => Carry.GetEmptySlots() >= 2;

        /// <summary>Put everything he carries down at his feet.</summary>
        internal void DropCarry()
        {
            // Only the owner drops, once his saved data is ready and he carries something, so no
            // goods are dropped from an unread load.
            if (_a == null || !_a.Owned || !NpcLocker.Ready(_a) || !CarriesAnything) return;
            Vector3 at = transform.position + transform.forward * 0.8f + Vector3.up * 0.5f;
            // The loop runs over a copy because the drops are made before the inventory is
            // cleared; they land 0.8 m ahead and 0.5 m up.
            foreach (var it in new List<ItemDrop.ItemData>(Carry.GetAllItems()))
                ItemDrop.DropItem(it, it.m_stack, at, Quaternion.identity);
            Carry.RemoveAll();
            SaveCarry();
            Npcs.Log(Name + ": put down what it carried");
        }

        /// <summary>
        /// Removes one item and only marks the change; it is written at the next Go, Reset or save.
        /// </summary>
        internal bool Spend(string name)
        {
            if (Carry.CountItems(name, -1, true) <= 0) return false;
            Carry.RemoveItem(name, 1, -1, true);
            _carryDirty = true;
            return true;
        }

        /// <summary>Pick a thing up off the ground. True when it is dealt with (taken or
        /// gone), false while it is not his to take yet or there is no room.</summary>
        internal bool PickUp(ItemDrop d)
        {
            if (d == null) return true;
            var view = d.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return true;
            // A drop he may not pick up yet gets an ownership request and stays; Collect keeps
            // waiting for it up to PickupTime.
            if (!d.CanPickup(false))
            {
                d.RequestOwn();
                return false;
            }
            // The item data is refreshed from the drop's ZDO, and a clone is taken before the
            // world object is destroyed.
            d.Load();
            var it = d.m_itemData.Clone();
            // Without room the drop stays on the ground, and false is returned so the caller can
            // treat it as not done.
            if (!Carry.CanAddItem(it, -1)) return false;
            Carry.AddItem(it);
            _carryDirty = true;
            ZNetScene.instance.Destroy(d.gameObject);
            return true;
        }

        /// <summary>
        /// Opening goes through his mind, within 1.2 m; false while the chest cannot be opened, for
        /// example while it is in use.
        /// </summary>
        private bool OpenChest(Container c) => _mind != null && _mind.Open(c, 1.2f);

        internal int InChest(string name)
        {
            var c = From;
            return c != null ? c.GetInventory().CountItems(name, -1, true) : 0;
        }

        internal int QualityOf(string name)
        {
            var it = Carry.GetItem(name, -1, false);
            // A quality of 1 is assumed when he carries none of it.
            return it != null ? it.m_quality : 1;
        }

        /// <summary>Take made things into his hands; what does not fit falls at his feet.</summary>
        internal void Receive(GameObject prefab, int count)
        {
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) return;
            var inv = Carry;
            var proto = drop.m_itemData.Clone();
            proto.m_dropPrefab = prefab;
            // Adds in stacks no larger than the item's max stack, each limited by Space. With 120
            // items, a max stack of 50 and empty slots, he takes 50, 50 and then 20. Whatever
            // still does not fit is dropped at his feet.
            int stack = Mathf.Max(1, proto.m_shared.m_maxStackSize);
            while (count > 0)
            {
                int n = Mathf.Min(Mathf.Min(count, stack), Space(inv, proto));
                if (n <= 0) break;
                var it = proto.Clone();
                it.m_stack = n;
                if (!inv.AddItem(it)) break;
                count -= n;
            }
            // Saved before the leftover is dropped, so what he holds is recorded even when part
            // falls.
            SaveCarry();
            if (count > 0)
                ItemDrop.DropItem(proto, count, transform.position + transform.forward * 0.8f + Vector3.up * 0.5f, Quaternion.identity);
        }

        /// <summary>How many of this thing still fit in the inventory.</summary>
        internal static int Space(Inventory inv, ItemDrop.ItemData it)
        {
            if (inv == null || it == null) return 0;
            int stack = Mathf.Max(1, it.m_shared.m_maxStackSize);
            // Free room in partly filled stacks plus empty slots times the stack size. With a
            // stack of 50, one stack holding 30 and 2 empty slots, that is 20 + 100 = 120.
            // Unstackable things count one per empty slot.
            return (stack > 1 ? inv.FindFreeStackSpace(it.m_shared.m_name, it.m_worldLevel) : 0) + inv.GetEmptySlots() * stack;
        }

        private static int Move(Inventory from, Inventory to, ItemDrop.ItemData it, int count)
        {
            // Moves the smallest of the request, the stack and the room left. When AddItem fails,
            // 0 is returned and the source is left untouched.
            int n = Mathf.Min(Mathf.Min(count, it.m_stack), Space(to, it));
            if (n <= 0) return 0;
            var moved = it.Clone();
            moved.m_stack = n;
            if (!to.AddItem(moved)) return 0;
            from.RemoveItem(it, n);
            return n;
        }

        /// <summary>Take up to count of a thing out of the chest; -1 while the chest
        /// cannot be opened.</summary>
        private int TakeFromChest(Container c, string name, int count)
        {
            if (!OpenChest(c)) return -1;
            var from = c.GetInventory();
            var to = Carry;
            int got = 0;
            // Goes stack by stack until the count is reached or none of the item is left. Wanting
            // 25 from stacks of 10 and 30 takes 10, then 15.
            while (got < count)
            {
                var it = from.GetItem(name, -1, false);
                if (it == null) break;
                int n = Move(from, to, it, count - got);
                if (n <= 0) break;
                got += n;
            }
            if (got > 0)
            {
                SaveCarry();
                // Only takings from his own chest are reported to NpcRequests; takings from the
                // supply chest are not.
                if (c == Chest) NpcRequests.Used(_a, name, got);
            }
            return got;
        }

        internal int TakeFrom(Container c, string name, int count) => TakeFromChest(c, name, count);

        /// <summary>Put everything of this name he carries into the chest; -1 while the
        /// chest cannot be opened.</summary>
        internal int PutInto(Container c, string name)
        {
            if (!OpenChest(c)) return -1;
            var to = c.GetInventory();
            var from = Carry;
            int put = 0;
            // Moves every stack with that name, over a copy of the list because stacks leave it as
            // they move.
            foreach (var it in new List<ItemDrop.ItemData>(from.GetAllItems()))
                if (it.m_shared.m_name == name) put += Move(from, to, it, it.m_stack);
            if (put > 0) SaveCarry();
            return put;
        }

        /// <summary>Every chest a working resident works from.</summary>
        internal static HashSet<ZDOID> WorkChests()
        {
            // Cleared and refilled from every live working resident's chest and supply chest on
            // each call.
            Work.Clear();
            foreach (var a in NpcActor.Live)
            {
                if (a == null || a.Worker == null || !a.Worker.Works) continue;
                var id = a.Worker.ChestId;
                if (!id.IsNone()) Work.Add(id);
                id = a.Worker.SupplyId;
                if (!id.IsNone()) Work.Add(id);
            }
            return Work;
        }

        /// <summary>Put what he carries (all of it, or what passes the filter) into the
        /// chest. False when something did not fit or the chest would not open.</summary>
        private bool StoreInChest(Container c, Func<ItemDrop.ItemData, bool> which = null)
        {
            if (!OpenChest(c)) return false;
            var to = c.GetInventory();
            var from = Carry;
            bool full = false;
            foreach (var it in new List<ItemDrop.ItemData>(from.GetAllItems()))
            {
                if (which != null && !which(it)) continue;
                int n = it.m_stack;
                // Any stack that moves only in part marks the chest as full. What moved is still
                // saved, and the caller waits or gives up.
                if (Move(from, to, it, n) < n) full = true;
            }
            SaveCarry();
            if (full) Npcs.Log(Name + ": its chest is full");
            return !full;
        }

        // ---- working -------------------------------------------------------

        /// <summary>Start over: look for work again.</summary>
        internal void Reset()
        {
            _chestLook = 0f;
            // A Reset within half a second of entering a working stage with an errand is ignored,
            // so a burst of Resets right after he set out does not cancel him. The chest lookup is
            // still forced.
            if (_e != null && _stage != Stage.Find && Time.time - _stageSince < 0.5f) return;
            // Writes any pending load, clears the saved target and his tools, then searches again
            // on the next Step.
            FlushCarry();
            SetTarget(ZDOID.None);
            NpcHew.PutAway(_a);
            if (_a != null) NpcChores.Hammer(_a, false);
            _e = null;
            _stage = Stage.Find;
            _stageSince = Time.time;
            _next = 0f;
        }

        private void Go(Stage s)
        {
            // Leaving Use ends any work loop with its out clip.
            if (_stage == Stage.Use && s != Stage.Use) LoopOff();
            FlushCarry();
            _stage = s;
            _stageSince = Time.time;
            _next = 0f;
            _moved = false;
            _inAt = -1f;
            _inGo = null;
            _inThing = null;
            // The mind is given a fresh goal, so walking toward the old spot stops.
            if (_mind != null) _mind.NewGoal();
        }

        private bool Moves(string clip) =>
            !string.IsNullOrEmpty(clip) && _a.Body != null && NpcClock.Seen(_a) && _a.Body.Clip(clip, 0f);

        /// <summary>Step up close to the thing he works at, for a short while at most.
        /// True while he is still stepping.</summary>
        private bool StepIn(float dt, Component thing)
        {
            if (thing == null || _a.Body == null || !NpcClock.Seen(_a)) return false;
            // A new thing restarts the StepInFor clock; after 3 s he stops trying for that thing.
            if (_inThing != thing)
            {
                _inThing = thing;
                _inAt = Time.time;
            }
            if (Time.time - _inAt > StepInFor) return false;
            Vector3 me = transform.position;
            Vector3 near = NpcMind.Nearest(thing, me);
            // Already within arm's reach means no step; a zero distance on the ground plane also
            // gives up.
            if (Utils.DistanceXZ(me, near) <= NpcMind.ArmReach) return false;
            Vector3 away = me - near;
            away.y = 0f;
            if (away.sqrMagnitude < 0.0001f) return false;
            // The goal lies StepInTo (0.5 m) from the nearest point, on the line toward him. If
            // that point is 3 m away, he walks 2.5 m in. Arrival counts within 0.15 m.
            Vector3 to = near + away.normalized * StepInTo;
            to.y = me.y;
            return !_mind.Walk(dt, to, 0.15f);
        }

        private bool AtTarget()
        {
            // Uses the target found in Use, else resolves the errand's target; with no target he
            // is never at it, so no work motion plays.
            var go = _inGo != null ? _inGo : _e != null && !_e.Target.IsNone() ? NpcKit.Find(_e.Target) : null;
            return go != null && _mind.AtArm(go.transform);
        }

        /// <summary>Start a looping work motion (in, loop, rest, out) where the clip has one.</summary>
        private bool LoopStart(string clip)
        {
            // A loop needs an ".loop" clip. An ".in" clip plays first when present, and the first
            // change waits for its length. For a clip X: X.in, then X.loop, with X.rest and X.out
            // used when they exist.
            if (string.IsNullOrEmpty(clip) || BodyClips.Find(clip + ".loop") == null) return false;
            PAnimClip intro = BodyClips.Find(clip + ".in");
            if (!Moves(intro != null ? clip + ".in" : clip + ".loop")) return false;
            _loop = clip + ".loop";
            _loopRest = BodyClips.Find(clip + ".rest") != null ? clip + ".rest" : null;
            _loopOut = BodyClips.Find(clip + ".out") != null ? clip + ".out" : "";
            _resting = false;
            _loopNext = Time.time + (intro != null ? intro.Length : 0f);
            return true;
        }

        private void LoopTick()
        {
            if (_loop == null || Time.time < _loopNext || _a.Body == null) return;
            // Never rests twice in a row. With a rest clip, each change rests at RestChance (0.45)
            // for 0.8 to 2.5 s, or loops for 2 to 6 s.
            bool rest = !_resting && _loopRest != null && UnityEngine.Random.value < RestChance;
            float len = rest ? UnityEngine.Random.Range(RestMin, RestMax) : UnityEngine.Random.Range(LoopMin, LoopMax);
            // Each clip is asked to run one second longer than the stretch, so it is still playing
            // when the next change comes.
            _a.Body.Clip(rest ? _loopRest : _loop, len + 1f);
            _resting = rest;
            _loopNext = Time.time + len;
        }

        private void LoopOff()
        {
            if (_loop == null) return;
            if (_a.Body != null) _a.Body.Clip(_loopOut, 0f);
            _loop = null;
        }

        /// <summary>Whether he has something to do right now; if so, he is set to it.</summary>
        internal bool Ready()
        {
            // Refreshes both chest copies, then chooses: a load to carry comes first, as Store
            // without an errand; otherwise the job's errand, going to the chest first when he is
            // short of what it needs.
            Job job = Job;
            Container chest = _chestNow = Chest;
            _supplyNow = job != null && job.HasSupply ? Supply : null;
            if (job == null || (chest == null && job.NeedsChest)) return false;
            if (CarriesAnything)
            {
                _e = null;
                _stage = Stage.Store;
                Idle = false;
                return true;
            }
            Errand e = job.Find(this);
            if (e == null) return false;
            _e = e;
            SetTarget(e.Target);
            Doing = e.Word;
            Idle = false;
            _stage = Short(e) ? Stage.ToChest : Stage.ToTarget;
            _stageSince = Time.time;
            _next = 0f;
            return true;
        }

        /// <summary>He lacks something the errand needs in his hands.</summary>
        private bool Short(Errand e)
        {
            // With Take "wood" and Count 10, carrying 4 is short; any Also item below its count is
            // short as well.
            if (!string.IsNullOrEmpty(e.Take) && Carrying(e.Take) < e.Count) return true;
            if (e.Also != null)
                foreach (var kv in e.Also)
                    if (Carrying(kv.Key) < kv.Value) return true;
            return false;
        }

        private static bool Needs(Errand e, string name)
        {
            // Whether a carried name belongs to the errand; StoreExcept keeps such things in his
            // hands.
            if (e.Take == name) return true;
            if (e.Also != null)
                foreach (var kv in e.Also)
                    if (kv.Key == name) return true;
            return false;
        }

        internal void Step(float dt)
        {
            if (_mind == null || _a == null) return;
            Idle = false;
            Job job = Job;
            // Chests are looked up at most once a second; the stages below use these copies.
            if (Time.time >= _chestLook)
            {
                _chestLook = Time.time + 1f;
                _chestNow = Chest;
                _supplyNow = job != null && job.HasSupply ? Supply : null;
            }
            Container chest = _chestNow;
            if (job == null)
            {
                _mind.Halt();
                Doing = Lang.K("без роботи");
                Idle = true;
                return;
            }
            // A job that needs a chest waits until his saved data is ready, so what he carries is
            // known before he works.
            if (job.NeedsChest && !NpcLocker.Ready(_a))
            {
                _mind.Halt();
                Doing = Lang.K("чекає свої речі");
                Idle = true;
                return;
            }
            if (chest == null && job.NeedsChest)
            {
                _mind.Halt();
                Doing = ChestId.IsNone() ? Lang.K("чекає на ящик запасів") : Lang.K("ящик запасів далеко");
                Idle = true;
                return;
            }

            switch (_stage)
            {
                case Stage.Find:
                {
                    // While nothing is found, he searches at most every Rescan seconds; the first
                    // search after Reset or Go runs at once because _next is zero.
                    if (Time.time < _next) { _mind.Halt(); return; }
                    _next = Time.time + Rescan;
                    Why = null;
                    _e = job.Find(this);
                    if (_e == null)
                    {
                        // No work but a load in hand: he takes it to his chest before idling.
                        if (CarriesAnything) { Go(Stage.Store); return; }
                        _mind.Halt();
                        Doing = Why ?? Lang.K("нема роботи");
                        Idle = true;
                        return;
                    }
                    SetTarget(_e.Target);
                    Doing = _e.Word;
                    Go(Short(_e) ? Stage.ToChest : Stage.ToTarget);
                    return;
                }
                case Stage.ToChest:
                {
                    // Takes from the supply chest when there is one, else from his chest.
                    var src = _supplyNow != null ? _supplyNow : chest;
                    if (src == null || _e == null) { Drop(); return; }
                    Doing = Lang.K("іде до ящика");
                    if (!_mind.Walk(dt, src.transform.position, 2f)) return;
                    if (StepIn(dt, src)) return;
                    // First unloads what the errand does not need. What the job keeps stays in his
                    // hands only when the source is a separate supply chest.
                    if (CarriesAnything) StoreExcept(src, _e, src != chest ? job : null);
                    // Taking only part is fine: with 3 of 10 found, he goes on with 3. He drops
                    // the errand only when he ends up holding none.
                    int want = !string.IsNullOrEmpty(_e.Take) ? _e.Count - Carrying(_e.Take) : 0;
                    int got = want > 0 ? TakeFromChest(src, _e.Take, want) : 0;
                    if (got < 0)
                    {
                        Doing = Lang.K("ящик відкритий — чекає");
                        _mind.Halt();
                        return;
                    }
                    if (!string.IsNullOrEmpty(_e.Take) && got == 0 && Carrying(_e.Take) == 0) { Drop(); return; }
                    if (_e.Also != null)
                    {
                        foreach (var kv in _e.Also)
                        {
                            int more = kv.Value - Carrying(kv.Key);
                            // Also items are all or nothing: an open chest makes him wait, and any
                            // count still short drops the errand.
                            if (more > 0 && TakeFromChest(src, kv.Key, more) < 0)
                            {
                                Doing = Lang.K("ящик відкритий — чекає");
                                _mind.Halt();
                                return;
                            }
                            if (Carrying(kv.Key) < kv.Value) { Drop(); return; }
                        }
                    }
                    Go(Stage.ToTarget);
                    return;
                }
                case Stage.ToTarget:
                {
                    // A target whose ZDO is gone ends the errand in Rest.
                    if (Gone) { Go(Stage.Rest); return; }
                    Doing = _e.Word;
                    // Reaching within the errand's Near distance of At starts Use.
                    if (_mind.Walk(dt, _e.At, _e.Near)) Go(Stage.Use);
                    return;
                }
                case Stage.Use:
                {
                    if (Gone) { Go(Stage.Rest); return; }
                    // Steps in only once, before the first motion, and only when there is a motion
                    // and a target.
                    if (!_moved && !string.IsNullOrEmpty(_e.Move ?? job.Move) && !_e.Target.IsNone())
                    {
                        if (_inGo == null) _inGo = NpcKit.Find(_e.Target);
                        if (_inGo != null && StepIn(dt, _inGo.transform)) return;
                    }
                    _mind.Halt();
                    _mind.Face(_e.At + Vector3.up);
                    if (!_moved)
                    {
                        _moved = true;
                        // A clip plays only within arm's reach of the target. Once a motion
                        // starts, the first Use waits MoveAt (1.2 s); without one, Use runs at
                        // once.
                        string clip = AtTarget() ? _e.Move ?? job.Move : null;
                        if (LoopStart(clip) || Moves(clip))
                        {
                            _next = Time.time + MoveAt;
                            return;
                        }
                    }
                    LoopTick();
                    if (Time.time < _next) return;
                    // Pace between Use calls. For example 0.7 × WorkStep 1 × Slow 1.5 / Knack 1.2
                    // / Pace 1 = 0.875 s; hunger lengthens it, knack and pace shorten it.
                    _next = Time.time + StepEvery * Ways.WorkStep * NpcHunger.Slow(_a) / NpcKnack.Of(_a, JobId) / NpcToil.Pace(_a);
                    // The work ends when Use returns true, when there is no Use, or after 60 s. He
                    // then collects if the errand names drops, stores when the errand made
                    // something and he carries it, and otherwise rests.
                    if (Time.time - _stageSince > 60f || _e.Use == null || _e.Use(this, _e))
                        Go(_e.Collect != null ? Stage.Collect : _e.Made && CarriesAnything ? Stage.Store : Stage.Rest);
                    return;
                }
                case Stage.Collect:
                {
                    _mind.Halt();
                    if (Time.time < _next) return;
                    _next = Time.time + 0.4f;
                    bool waiting = false;
                    // Every 0.4 s he sweeps drops within 3.5 m whose object name, without
                    // "(Clone)", is in the errand's list, and stops when fewer than 2 slots are
                    // free.
                    foreach (var d in Drops(_e.At, 3.5f))
                    {
                        if (!_e.Collect.Contains(d.gameObject.name.Replace("(Clone)", "").Trim())) continue;
                        if (!Room) break;
                        if (!PickUp(d)) waiting = true;
                    }
                    // Stays at least 1 s, and up to PickupTime while some drop is not yet his to
                    // take.
                    if ((waiting && Time.time - _stageSince < PickupTime) || Time.time - _stageSince < 1f) return;
                    // He stores when out of room or when the job stores after each errand;
                    // otherwise he rests with the load.
                    Go(!Room || job.StoreAfterEach ? Stage.Store : Stage.Rest);
                    return;
                }
                case Stage.Store:
                {
                    Doing = Lang.K("несе до ящика");
                    if (!CarriesAnything || chest == null) { Go(Stage.Rest); return; }
                    // With a separate supply chest, what the job keeps goes to his own
                    // chest and the rest back to the supply chest.
                    bool split = _supplyNow != null && _supplyNow != chest;
                    // With a separate supply chest he makes up to two trips. While he carries
                    // anything the job keeps, he goes to his own chest with only those things; the
                    // next Store sees no kept things and takes the rest back to the supply chest.
                    bool back = split && !CarriesKept(job);
                    var to = back ? _supplyNow : chest;
                    if (!_mind.Walk(dt, to.transform.position, 2f)) return;
                    var which = split ? (Func<ItemDrop.ItemData, bool>)(it => job.Keeps(it) != back) : null;
                    // A chest that will not open or is full holds him for up to 30 s from the
                    // stage start; after that he rests, still carrying.
                    if (!StoreInChest(to, which) && Time.time - _stageSince < 30f)
                    {
                        Doing = CarriesAnything ? Lang.K("ящик повний або відкритий") : Doing;
                        _mind.Halt();
                        return;
                    }
                    // After the first of two trips, Store is entered again for the rest of the
                    // load, within the same 30 s limit.
                    if (split && !back && CarriesAnything && Time.time - _stageSince < 30f)
                    {
                        Go(Stage.Store);
                        return;
                    }
                    Go(Stage.Rest);
                    return;
                }
                default:
                {
                    _mind.Halt();
                    if (!_moved)
                    {
                        _moved = true;
                        // Tired to BrowFrom (40) or more, he plays one of two gestures, with a 30%
                        // chance and each gesture at even odds.
                        if (NpcToil.Tired(_a) >= BrowFrom && UnityEngine.Random.value < BrowChance)
                            Moves(UnityEngine.Random.value < 0.5f ? "wipe_brow" : "back_ache");
                    }
                    if (_e != null)
                    {
                        SetTarget(ZDOID.None);
                        _e = null;
                    }
                    // Rests Breath (4 s) times the persona's WorkBreath, then searches again on
                    // the next Step.
                    if (Time.time - _stageSince < Breath * Ways.WorkBreath) return;
                    _stage = Stage.Find;
                    _next = 0f;
                    return;
                }
            }
        }

        /// <summary>The thing he was going to work at is no longer there.</summary>
        private bool Gone =>
            _e != null && !_e.Target.IsNone() && ZDOMan.instance != null && ZDOMan.instance.GetZDO(_e.Target) == null;

        /// <summary>
        /// Ends the errand in Rest without Go, leaving the note that the chest lacks what was
        /// needed.
        /// </summary>
        private void Drop()
        {
            SetTarget(ZDOID.None);
            _e = null;
            _stage = Stage.Rest;
            _stageSince = Time.time;
            Doing = Lang.K("у ящику нема потрібного");
        }

        /// <summary>Put into the chest what he carries and the errand does not need,
        /// except what the job keeps.</summary>
        private void StoreExcept(Container chest, Errand e, Job kept)
        {
            // Nothing is unloaded when the chest will not open. Things that do not fit stay in his
            // hands, as do things the errand needs and things the job keeps.
            if (!OpenChest(chest)) return;
            var to = chest.GetInventory();
            foreach (var it in new List<ItemDrop.ItemData>(Carry.GetAllItems()))
            {
                if (Needs(e, it.m_shared.m_name)) continue;
                if (kept != null && kept.Keeps(it)) continue;
                if (!to.CanAddItem(it, -1)) continue;
                to.AddItem(it.Clone());
                Carry.RemoveItem(it);
            }
            SaveCarry();
        }

        private bool CarriesKept(Job job)
        {
            foreach (var it in Carry.GetAllItems())
                if (job.Keeps(it)) return true;
            return false;
        }

        /// <summary>What he is working at, as saved on him.</summary>
        internal ZDOID Target
        {
            get
            {
                // Resolved again only when the saved text changes.
                string s = _a != null && _a.Zdo != null ? NpcLocker.Text(_a.Zdo, KTarget) : "";
                if (s != _targetSeen)
                {
                    _targetSeen = s;
                    _target = NpcKit.Resolve(s);
                }
                return _target;
            }
        }

        private void SetTarget(ZDOID id)
        {
            // Only the owner writes, and only when the target changes.
            if (_a == null || _a.Zdo == null || !_a.Owned || Target == id) return;
            NpcLocker.PutRef(_a.Zdo, KTarget, id);
        }

        private NpcPersona Ways => NpcPersona.Of(_a);

        internal ZDOID Me => _a != null && _a.Zdo != null ? _a.Zdo.m_uid : ZDOID.None;

        private string Name => _a != null ? _a.Id : "npc";

        internal Vector3 Pos => transform.position;

        internal NpcBase Base => NpcBase.For(NpcRules.Home(_a));

        // ---- looking around ------------------------------------------------

        /// <summary>Things lying on the ground within r of the spot, each once.</summary>
        internal static List<ItemDrop> Drops(Vector3 at, float r)
        {
            var list = new List<ItemDrop>();
            var seen = new HashSet<ItemDrop>();
            // Colliders on the item layer, each traced to its parent ItemDrop; the set keeps a
            // drop with several colliders from being listed twice.
            foreach (var c in Physics.OverlapSphere(at, r, LayerMask.GetMask("item")))
            {
                var d = c.GetComponentInParent<ItemDrop>();
                if (d != null && seen.Add(d)) list.Add(d);
            }
            return list;
        }

        internal List<T> InBase<T>() where T : Component => InBaseOf<T>(Base, Pos);

        /// <summary>The things of this kind in the base, nearest to me first.</summary>
        internal static List<T> InBaseOf<T>(NpcBase b, Vector3 me) where T : Component
        {
            // The base snapshot answers for its kinds. A null answer means the kind is not in the
            // snapshot: a kind named in NpcBase.Kinds then yields nothing, and any other kind is
            // scanned for.
            List<Component> found = b.Things(typeof(T));
            if (found == null)
                found = Array.IndexOf(NpcBase.Kinds, typeof(T)) >= 0 ? NoneLooked : Looked<T>(b);
            var list = new List<T>(found.Count);
            foreach (var c in found)
                if (c != null) list.Add((T)c);
            // Nearest first by squared 3D distance from the given spot.
            list.Sort((x, y) => (x.transform.position - me).sqrMagnitude.CompareTo((y.transform.position - me).sqrMagnitude));
            return list;
        }

        /// <summary>Things of a kind the base does not keep in its snapshot: looked up in its
        /// bounds each time they are asked for.</summary>
        private static List<Component> Looked<T>(NpcBase b) where T : Component
        {
            long t = NpcPerf.Now();
            var found = new List<Component>();
            // Scans every object of the kind in the scene on each call and keeps those inside the
            // base bounds; the time is reported under PerfLook.
            foreach (T c in UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None))
                if (c != null && b.Holds(c.transform.position)) found.Add(c);
            NpcPerf.Add(PerfLook, t);
            return found;
        }

        /// <summary>One piece of work: where, what to bring, what to do there and what
        /// to gather afterwards.</summary>
        internal sealed class Errand
        {
            /// <summary>
            /// Where he stands to work, and what he must bring: Take up to Count, plus each Also
            /// name with its own count.
            /// </summary>
            public Vector3 At;
            public string Take;
            public int Count;
            public List<KeyValuePair<string, int>> Also;
            /// <summary>
            /// When true and he carries something after Use, he goes to Store instead of Rest.
            /// </summary>
            public bool Made;
            /// <summary>
            /// Called by Use at each paced step; returning true ends the work.
            /// </summary>
            public Func<NpcWorker, Errand, bool> Use;
            /// <summary>
            /// Object names of drops to pick up after the work; null skips Collect.
            /// </summary>
            public HashSet<string> Collect;
            public bool Urgent;
            /// <summary>
            /// Work motion clip; null falls back to the job's own.
            /// </summary>
            public string Move;
            /// <summary>
            /// The thing worked at; when its ZDO vanishes the errand ends. Near is the walking
            /// tolerance at At, and Word is shown as Doing.
            /// </summary>
            public ZDOID Target = ZDOID.None;
            public float Near = 2f;
            public string Word = "";
        }

        /// <summary>
        /// Rest is handled by the default branch of Step, which sends him back to Find.
        /// </summary>
        private enum Stage
        {
            Find = 0,
            ToChest = 1,
            ToTarget = 2,
            Use = 3,
            Collect = 4,
            Store = 5,
            Rest = 6,
        }
    }
}
