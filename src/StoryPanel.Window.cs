using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace WeldaVex {
    // A panel you drag by its bar, with the story's tools on tabs.
    internal partial class StoryPanel : MonoBehaviour {
        /// <summary>
        /// Builds the plain-text quest report: a header with the quest count, then any load errors,
        /// then one line per quest, then the world's facts.
        /// </summary>
        internal static string TrackText(Player p) {
            // The problem count is added only when there are errors, so a clean load reads just
            // "Квести: N".
            var s = new System.Text.StringBuilder("Квести: " + StoryQuests.Quests.Count
                + (StoryQuests.Errors.Count > 0 ? ", проблем " + StoryQuests.Errors.Count : ""));
            foreach (var e in StoryQuests.Errors) s.Append("\n! ").Append(e);         // what failed to load says so here too
            foreach (var q in StoryQuests.Quests) {
                // An empty state means the player has not begun the quest, and is shown as "не
                // почато".
                string have = StoryQuests.State(p, q), at = StoryQuests.At(p, q);
                s.Append("\n  ").Append(q.Id).Append(": ").Append(have.Length > 0 ? have : "не почато");
                // The stage part is added only when the player's position resolves to a known
                // stage.
                var st = q.Stage(at);
                if (st != null) s.Append(" · ").Append(st.Id).Append(" — ").Append(st.Goal)
                    .Append(" · чекає ").Append(StoryQuests.Waits(p, st));
            }
            // The world's kept facts, comma-joined, go last.
            s.Append("\nСвіт: ").Append(string.Join(", ", StoryWorld.All().ToArray()));
            return s.ToString();
        }

        Rect _rect = new Rect(40, 60, 1120, 800); // where it stands, dragged by its bar
        string _saveName = "";                // the name to write it down as
        string _placeName = "";               // what to keep this point as
        string _confirmSave = "";             // the name a second press saves under
        float _radius = 25f;                  // how near counts as being there
        bool _ring = true;                    // draw the ring you count inside

        bool _showPlaces = true;              // draw the places kept here
        string _picked = "";                  // the line read from what was clicked
        float _step = 1f;                     // how far to move a thing
        List<string> _countOdd = new List<string>();

        string _confirmDelete = "";           // second press deletes
        string _confirmPlace = "";            // second press deletes a place
        readonly List<Vector3> _ringPts = new List<Vector3>();   // the ring's outline, measured once per place
        /// <summary>
        /// The NaN never equals any place, so the first place shown always has its ring measured.
        /// </summary>
        Vector3 _ringFor = new Vector3(float.NaN, 0, 0);          // which place they are measured around
        /// <summary>
        /// -1 is no real radius, so the first draw measures the ring.
        /// </summary>
        float _ringRadius = -1f;              // and at which radius

        string _npcDef = "";                 // the file a new one is read from
        string _npcTag = "";
        string _npcSay = "Здоров був.";      // what he says
        string _npcPlace = "";

        string _saveId = "";                 // the mannequin to dress - its id
        string _saveNameNpc = "";            // its name
        /// <summary>
        /// -1 means no dress is waiting.
        /// </summary>
        float _redressAt = -1f;              // a dress put on while hidden waits
        List<string> _names = new List<string>();

        // The cut
        string _dirWho = "player";            // whom the shot is of
        string _dirWith = "";                 // and with whom
        string _dirSize = "medium";           // how big the shot is
        string _dirAngle = "";                // from which side

        string _dirTilt = "";
        float _dirPushS = 3f;                 // seconds pushing in
        string _dirLoc = "";
        string _shotName = "";                // what a marked shot is kept as
        string _shotA = "", _shotB = "";      // the two shots of an A → B cut
        string _dirLook = "";                 // what the subject is made to look at

        string _dirScene = "";
        string _dirConfirm = "";
        /// <summary>
        /// -1 means no step of the scene is chosen.
        /// </summary>
        int _dirStep = -1;
        bool _dirAtOnce = true;
        float _dirFaceDeg = 28f;
        float _dirFaceFar = 1.15f;
        float _dirSide = 0.32f;
        float _dirUp = 0.08f;
        float _dirBack = 0.95f;
        string _dirShown = "";
        float _dirBlend = 1.5f;               // how long it takes to arrive
        float _dirSecs = 4f, _dirRadius = 4f, _dirHeight = 2f, _dirDeg = 90f; // orbit

        string _editFile = "";
        string _editText = "";

        string _lookId = "";

        /// <summary>
        /// -1 means nothing is being edited.
        /// </summary>
        int _edFor = -1, _edGone = -1;
        int _edArriveFor = -1;
        string _edText = "";
        string _edShotName = "";
        string _edShotFor = "";
        float _edSecs = 1f;
        string _scenePick = "";               // a scene taken from the list

        // The shot being set
        string _shotPlace = "";
        string _shotLook = "player";
        string _shotSub = "";
        string _camName = "";
        float _shotBlend = 1.5f;
        bool _shotBars = true;

        // The mood
        string _envPick = "ThunderStorm";     // a kind from the list, word for word
        string _musicPick = "";
        float _envSecs = 60;                  // how long a test holds it
        float _bolts = 3;                     // lightning while it holds
        float _shake = 0.6f;
        bool _boltAhead = true;
        float _mixWorld = 1f;                 // the three volumes to try
        float _mixAmbient = 1f;
        float _mixMusic = 1f;

        // Tested alone
        string _testSaid = "Натисни кнопку: тут буде відповідь.";
        string _testSure = "";                // a wipe presses twice before it does it
        /// <summary>
        /// -1 never matches a real version, so the first look always rebuilds the test lists.
        /// </summary>
        int _testVersion = -1;
        readonly List<KeyValuePair<string, List<TestRow>>> _testMade =
            new List<KeyValuePair<string, List<TestRow>>>();
        readonly Dictionary<StoryQuests.StageDef, string> _waits = new Dictionary<StoryQuests.StageDef, string>(); // what each stage waits for

        string _trackPick = "";
        string _worldNew = "";                // the fact typed in to keep
        string _raise = "";

        /// <summary>
        /// Nine tabs; a tab's index is its position here.
        /// </summary>
        static readonly string[] Tabs = { "Сюжет", "Креслення", "Актори", "Вигляд",
                                          "Камера", "Сцени", "Атмосфера", "Режисер", "Тест" };
        internal static string Note = "";
        internal static bool MouseHere = true;
        static readonly string[] Emotes = { "wave", "point", "bow", "cheer", "thumbsup",
                                            "nonono", "relax", "sit", "kneel", "cry", "laugh", "headbang" };
        /// <summary>
        /// The slot order matters: a label is found by index.
        /// </summary>
        static readonly string[] SlotNames = { "Шолом", "Груди", "Ноги", "Плащ", "Пояс", "Права рука", "Ліва рука" };
        /// <summary>
        /// Each colour pairs by index with SkinNames, so both arrays must keep six entries in the
        /// same order.
        /// </summary>
        static readonly Vector3[] SkinPresets = {
            new Vector3(1.00f, 0.86f, 0.74f), new Vector3(0.85f, 0.72f, 0.60f), new Vector3(0.70f, 0.55f, 0.42f),
            new Vector3(0.50f, 0.37f, 0.27f), new Vector3(0.33f, 0.24f, 0.18f), new Vector3(0.78f, 0.80f, 0.82f) };
        static readonly string[] SkinNames = { "світла", "звичайна", "засмагла", "смаглява", "темна", "бліда (відлуння)" };
        /// <summary>
        /// Each colour pairs by index with HairNames; the two arrays must stay the same length and
        /// order.
        /// </summary>
        static readonly Vector3[] HairPresets = {
            new Vector3(0.08f, 0.07f, 0.06f), new Vector3(0.35f, 0.24f, 0.15f), new Vector3(0.62f, 0.28f, 0.12f),
            new Vector3(0.85f, 0.70f, 0.42f), new Vector3(0.60f, 0.60f, 0.58f), new Vector3(0.92f, 0.92f, 0.90f) };
        static readonly string[] HairNames = { "чорне", "каштанове", "руде", "русяве", "сиве", "біле" };
        internal static float StartBack = 11;

        // a shot reads the same spoken as written
        static readonly string[] DirKinds = { "shot", "move", "orbit", "behind", "over", "face", "follow", "on",
                                              "shoulder", "two", "off" };
        static readonly string[] DirKindWords = { "Кадр", "Переїзд A→B", "Оберт", "Через плече", "Згори",
                                              "На обличчя", "За плечем", "Один у кадрі", "Плече A → B",
                                              "Двоє збоку", "Камеру гравцю" };
        /// <summary>
        /// These four words pair by index with the size choices.
        /// </summary>
        static readonly string[] OnSizeWords = { "Крупно", "Середньо", "На зріст", "Загальний" };
        static readonly string[] OnAngleWords = { "Спереду", "Справа", "Ззаду", "Зліва" };
        // how a move or a pan starts and stops
        static readonly string[] Eases = { "both", "none", "in", "out" };
        static readonly string[] EaseWords = { "Плавно", "Рівно", "Розгін", "Гальмо" };

        /// <summary>
        /// Each entry pairs by index with ShotFromWords.
        /// </summary>
        static readonly string[] ShotFrom = { "behind", "over", "place" };
        static readonly string[] ShotFromWords = { "Через плече", "Згори", "З мітки" };

        // a test is labelled by what it says it does and fires the command as is
        sealed class TestRow {
            /// <summary>
            /// Word is the button label; Line is the console command, sent unchanged.
            /// </summary>
            public string Word, Line;
            /// <summary>
            /// When set, the row needs a second press before its command runs.
            /// </summary>
            public bool Sure;
            public TestRow(string word, string line, bool sure = false) { Word = word; Line = line; Sure = sure; }
        }
        static readonly TestRow[] TestStart = {
            new TestRow("Стерти персонажа", "wipe yes", true),
            new TestRow("Стерти сюжет світу", "story world clear", true),
            new TestRow("Лише сюжет персонажа", "story reset", true) };
        static readonly TestRow[] TestRaven = {
            new TestRow("Дати Муніна", "story own munin"),
            new TestRow("Дати Хугіна", "story own hugin"),
            new TestRow("Забрати воронів", "story unown both", true),
            new TestRow("Дати книгу", "story do book"),
            new TestRow("+10 хв гри", "story played 10") };
        static readonly TestRow[] TestState = {
            new TestRow("Де я в сюжеті", "story quests"),
            new TestRow("Чи спокійно", "story check calm"),

            new TestRow("Стоп сцена", "story scene stop"),
            new TestRow("Перечитати сцени", "story scene reload"),
            new TestRow("Люди сюжету", "story people"),
            new TestRow("Голова: цифри", "story look"),
            new TestRow("Бог", "con god"),
            new TestRow("Привид", "con ghost") };
        static readonly TestRow[] TestStage = {
            new TestRow("Манекен тут", "stage up"),
            new TestRow("Прибрати", "stage down"),
            new TestRow("Щит перед ним", "stage prop ShieldBanded"),
            new TestRow("Зупинити кліп", "stage stop"),
            new TestRow("Заміряти", "stage check"),
            new TestRow("Ходити", "stage walk 8"),
            new TestRow("Не ходити", "stage walk off"),
            new TestRow("Усі ходи", "stage gait all"),
            new TestRow("Дублі кліпу", "stage takes"),
            new TestRow("Дубль назад", "stage back", true) };
    }
}
