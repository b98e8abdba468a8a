/*
 * Shows an F9 story window, opened only by a local admin, as a Unity immediate-mode GUI window
 * with tabs. One hidden component instance, kept across scene loads, holds all the window's state.
 * Tick reads the hotkeys and Toggle opens or closes the panel. While it is enabled, Update hands
 * game UI input to or from the window, and OnGUI sizes the window and calls Draw. Draw then calls
 * one tab method per frame, and the Actors tab turns button clicks into text orders sent to the
 * chosen NPC.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;

namespace WeldaVex
{
    /// <summary>F9 — вікно сюжету.</summary>
    internal partial class StoryPanel : MonoBehaviour
    {
        /// <summary>
        /// Draw sets _tab to the loop index of the clicked button in Tabs, so these numbers must
        /// match the order of the Tabs entries.
        /// </summary>
        private const int TrackTab = 0, BuildTab = 1, ActorsTab = 2, LookTab = 3, CameraTab = 4, ScenesTab = 5, AirTab = 6, DirectorTab = 7, TestTab = 8;
        private const int EditNone = 0, EditQuest = 1, EditScene = 2;
        private const float TestButton = 138f;
        private const int TestInRow = 5;
        /// <summary>
        /// Created once by Toggle and then only enabled or disabled, so all state survives closing
        /// the window.
        /// </summary>
        private static StoryPanel _inst;
        private int _tab;
        private GUIStyle _win, _tabOn, _head, _hint, _sel, _warn;
        private Texture2D _bg, _dot, _dotGold;
        /// <summary>
        /// The EventSystem this panel turned off while the mouse was over the window; UiBack
        /// re-enables exactly that one, and null means there is nothing to restore.
        /// </summary>
        private EventSystem _uiOff;
        private Vector2 _listScroll, _placeScroll, _rightScroll;
        private Blueprint.Info _info;
        /// <summary>
        /// Unscaled time at which the next piece count may run, so the count still refreshes when
        /// game time is paused or slowed.
        /// </summary>
        private float _countAt;
        private int _countPieces, _countKinds;

        private NpcActor _npc;
        private Vector2 _defScroll, _liveScroll, _npcPlaceScroll;

        private Vector2 _lookScroll;
        private static List<string> _hairs,_beards;
        private static Dictionary<int,List<string>> _bySlot;
        private Vector2 _ordersScroll;

        private float _dirOnDeg;
        private float _dirPushM;
        private int _dirLineSide;
        private bool _dirTrack;
        private Vector2 _dirWhos;
        private int _dirKind, _dirEase;
        private bool _dirCut;
        private bool _dirWait;
        private float _dirLive;
        private float _dirFov;
        private Vector2 _dirShots, _dirLooks, _dirSteps;

        private int _editKind;
        private Vector2 _editScroll;
        private Vector2 _peopleScroll;
        private bool _drag;
        private bool _dirMore;
        private bool _dirAdding;
        private Vector2 _edStrip;

        private Vector2 _sceneList, _sceneSteps, _sceneLog;

        private int _shotFrom;
        private float _shotFov;
        private Vector2 _shotPlaces, _shotLooks;

        private bool _airAll;

        private Vector2 _envScroll,_musicScroll,_soundScroll;

        private Vector2 _testScroll, _testOut;
        private List<TestRow> _testClips;
        private float _waitsAt;

        /// <summary>
        /// Sorts test rows by Word with an ordinal comparison, so the order does not depend on the
        /// current culture.
        /// </summary>
        private static Comparison<TestRow> eol = (x,y) => string.CompareOrdinal(x.Word,y.Word);

        private Vector2 _trackList, _trackStages, _trackLog;

        /// <summary>
        /// Plain F9 toggles the window; Shift+F9 only moves the mouse between window and game while
        /// the window is open, and does nothing while it is closed. All keys are ignored while the
        /// console is shown, chat has focus, the developer panel is open or the player is not an
        /// admin.
        /// </summary>
        internal static void Tick()
        {
            if(!Blueprint.On || Player.m_localPlayer==null || DevPanel.IsOpen || !Plugin.IsLocalAdmin())return;
            if(!Input.GetKeyDown(KeyCode.F9))return;
            if(Console.IsVisible() || Chat.instance!=null && Chat.instance.HasFocus())return;
            bool shift=Input.GetKey(KeyCode.LeftShift)||Input.GetKey(KeyCode.RightShift);
            if(shift && IsOpen) { MouseHere=!MouseHere; return; }
            if(!shift)Toggle();
        }

        internal static bool IsOpen => _inst!=null && _inst.enabled;

        /// <summary>
        /// True only when the window is open and owns the mouse; LateUpdate uses it to decide
        /// whether to free the cursor.
        /// </summary>
        internal static bool Wants => IsOpen && MouseHere;

        /// <summary>
        /// Opens the window with the mouse on it and reloads the blueprint list, creating the host
        /// object on first use only.
        /// </summary>
        internal static void Toggle()
        {
            if(IsOpen) { Close(); return; }
            if(_inst==null) {
                GameObject host=new GameObject("RavenWatch_StoryPanel");
                UnityEngine.Object.DontDestroyOnLoad(host);
                _inst=host.AddComponent<StoryPanel>();
            }
            _inst.enabled=true;
            MouseHere=true; // відкрив — мишка одразу в ньому
            _inst.Refresh();
        }

        internal static string Said()
        {
            return IsOpen
                ? "Вікно сюжету відкрито. F9 — закрити, Shift+F9 — мишка між вікном і грою."
                : "Вікно сюжету закрито.";
        }

        /// <summary>
        /// Update stops running once the component is disabled, so the EventSystem must be restored
        /// here or game UI would stay dead after closing.
        /// </summary>
        private static void Close()
        {
            if(_inst==null)return;
            _inst.enabled=false;
            _inst.UiBack();
        }

        private void UiBack()
        {
            if(_uiOff!=null) { _uiOff.enabled=true; _uiOff=null; }
        }

        /// <summary>
        /// Closes itself when the local player disappears or loses admin rights.
        /// </summary>
        private void Update()
        {
            if(Player.m_localPlayer==null || !Plugin.IsLocalAdmin()) { Close(); return; }
            // Input.mousePosition counts y from the bottom but GUI rects count from the top, so y
            // is flipped: with a height of 1080, a mouse y of 1000 becomes 80.
            Vector2 mouse=new Vector2(Input.mousePosition.x, Screen.height-Input.mousePosition.y);
            bool over=MouseHere && _rect.Contains(mouse);
            EventSystem es=EventSystem.current;
            // While the mouse is over the window, the game's EventSystem is switched off so clicks
            // do not reach game UI behind it, and it is turned back on as soon as the mouse
            // leaves.
            if(over && es!=null && es.enabled) { es.enabled=false; _uiOff=es; }
            else if(!over) UiBack();
            // Counts nearby pieces at most once per second, and only while the build tab is shown.
            if(_tab==BuildTab && Time.unscaledTime>=_countAt) {
                _countAt=Time.unscaledTime+1f;
                Count();
            }
        }

        /// <summary>
        /// Runs after every Update, so any cursor lock set by game code in the same frame is undone
        /// while the window owns the mouse.
        /// </summary>
        private void LateUpdate()
        {
            if(!Wants)return;
            Cursor.lockState=CursorLockMode.None;
            Cursor.visible=true;
        }

        /// <summary>
        /// Keeps the current blueprint if it still exists; otherwise it picks the first name, or
        /// the empty string when there are none, in which case _info is null.
        /// </summary>
        private void Refresh()
        {
            _names = Blueprint.Names();
            List<string> all = _names;
            if(_picked.Length==0 || !all.Contains(_picked))
                _picked = (all.Count>0) ? all[0] : "";
            _info   = (_picked.Length>0) ? Blueprint.Describe(_picked) : null;
        }

        /// <summary>
        /// Counts pieces within _radius of the player. HashSet.Add is true only for a new prefab
        /// name, so each non-vanilla name enters _countOdd once. For example, wall, wall and a
        /// custom piece give 3 pieces, 2 kinds and one odd name if the custom piece does not look
        /// vanilla.
        /// </summary>
        private void Count()
        {
            Player p = Player.m_localPlayer;
            if(p==null)return;
            HashSet<string> prefabs = new HashSet<string>();
            _countOdd.Clear();
            var near = Blueprint.Around(p.transform.position, _radius);
            foreach(Piece x in near){
                string n = Utils.GetPrefabName(x.gameObject);
                if(prefabs.Add(n) && !Blueprint.LooksVanilla(n)) _countOdd.Add(n); }
            _countPieces = near.Count;
            _countKinds  = prefabs.Count;
        }

        /// <summary>
        /// A low depth draws this window above other GUI with a higher depth. Textures and styles
        /// are built on the first frame, when the GUI skin is available, and again only if _win or
        /// _bg is lost.
        /// </summary>
        private void OnGUI() {
            GUI.depth=-2000;
            if(_win==null || _bg==null) {
                _bg=Plugin.Solid(new Color(0.07f,0.07f,0.09f,0.95f));
                _dot=Plugin.Solid(new Color(0.55f,0.85f,1f,0.9f));
                _dotGold=Plugin.Solid(new Color(1f,0.82f,0.35f,0.95f));
                _win=new GUIStyle(GUI.skin.window);
                _win.normal.background=_bg; _win.onNormal.background=_bg;
                _win.focused.background=_bg; _win.onFocused.background=_bg;
                _win.normal.textColor=new Color(0.75f,0.88f,1f); _win.onNormal.textColor=_win.normal.textColor;
                _win.fontSize=15; _win.padding=new RectOffset(12,12,28,12);
                _tabOn=new GUIStyle(GUI.skin.button); _tabOn.fontStyle=FontStyle.Bold;
                _tabOn.normal.textColor=new Color(1f,0.83f,0.3f);
                _head=new GUIStyle(GUI.skin.label); _head.fontSize=15; _head.fontStyle=FontStyle.Bold;
                _head.normal.textColor=new Color(1f,0.83f,0.3f);
                _hint=new GUIStyle(GUI.skin.label); _hint.wordWrap=true;
                _hint.normal.textColor=new Color(0.7f,0.7f,0.72f);
                _sel=new GUIStyle(GUI.skin.button); _sel.fontStyle=FontStyle.Bold;
                _sel.normal.textColor=new Color(1f,0.83f,0.3f); _sel.alignment=TextAnchor.MiddleLeft;
                _warn=new GUIStyle(GUI.skin.label); _warn.wordWrap=true;
                _warn.normal.textColor=new Color(1f,0.55f,0.45f);
            }
            WorldMarks();
            // колір GUI після малювання міток — біла, щоб стилі вікна малювались
            GUI.color=Color.white; GUI.backgroundColor=Color.white;
            // Width is 460 in compact director mode, 1260 on the director tab with its extra
            // column, and 1120 otherwise, capped to the screen. Position is clamped: with a screen
            // 1280 wide and a width of 1120, x stays within 0..160, and y keeps at least 60 px of
            // the window on screen.
            _rect.width =Mathf.Min(DirCompact ? 460f : (_tab==DirectorTab && _dirMore ? 1260f : 1120f), Screen.width-10f);
            _rect.height=Mathf.Min(DirCompact ? 150f : 800f, Screen.height-40f);
            _rect.x=Mathf.Clamp(_rect.x, 0f, Mathf.Max(0f,Screen.width-_rect.width));
            _rect.y=Mathf.Clamp(_rect.y, 0f, Mathf.Max(0f,Screen.height-60f));
            // A fixed window id keeps the window's identity stable between frames; the returned
            // rect carries the user's drag moves.
            _rect=GUI.Window(0x52575354, _rect, Draw, "Ворони: сюжет", _win);
        }

        private void Draw(int id)
        {
			// Compact director mode draws only the flying controls plus a drag strip and skips
			// tabs, note and close button.
			if(DirCompact) { DirFlying(); GUI.DragWindow(new Rect(0,0,10000,26)); return; }
			GUILayout.Label(MouseHere
                ? "Мишка: ВІКНО. Shift+F9 — віддати мишку грі (ходити, дивитись). F9 — закрити вікно."
                : "Мишка: ГРА. Shift+F9 — повернути мишку на вікно.", _hint);

            GUILayout.BeginHorizontal();
            for(int i=0;i<Tabs.Length;i++){
                if(GUILayout.Button(Tabs[i], (i==_tab)?_tabOn:GUI.skin.button)) _tab=i; }
            // Resets GUI.enabled in case an earlier frame's tab method left it false, so tab
            // contents do not start out disabled.
            GUI.enabled=true;
            GUILayout.EndHorizontal();
            GUILayout.Space(6);
            // Literal 0, 1 and 3 are TrackTab, BuildTab and LookTab.
            if(_tab==0) Track();
            else if(_tab==1) Build();
            else if(_tab==ActorsTab) Actors();
            else if(_tab==3) Look();
            else if(_tab==ScenesTab) ScenesTabDraw();
            else if(_tab==CameraTab) CameraTabDraw();
            else if(_tab==AirTab) AirTabDraw();
            else if(_tab==DirectorTab) DirectorTabDraw();
            else if(_tab==TestTab) TestTabDraw();

            GUILayout.FlexibleSpace();
            // Note is the status text that tab actions set; it stays until another action
            // overwrites it.
            if(Note.Length>0) GUILayout.Label(Note, _hint);
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            if(GUILayout.Button("Закрити (F9)", GUILayout.Width(120))) Close();
            GUILayout.EndHorizontal();
            // Only the top 26 px, about the title bar given its 28 px top padding, drag the
            // window, so clicks on controls are not taken as drags.
            GUI.DragWindow(new Rect(0,0,10000,26));
        }

        /// <summary>
        /// Builds three columns: templates and places for spawning, the live actors to pick from,
        /// and orders for the picked actor.
        /// </summary>
        private void Actors()
        {
            Player p=Player.m_localPlayer;
			// The player's ZDOID as a reference string, used by the follow and look orders to
			// point at the player.
			string mine=NpcKit.Ref(p.GetZDOID());
            // Drops the selection once the actor is no longer in the live list, so orders are
            // never sent to a removed actor.
            if(_npc==null || !NpcActor.Live.Contains(_npc)) _npc=null;

            GUILayout.BeginHorizontal();
            // зліва — що створюємо
            GUILayout.BeginVertical(GUILayout.Width(250));
            GUILayout.Label("1 · Кого створити (шаблони)", _head);
            _defScroll=GUILayout.BeginScrollView(_defScroll, GUILayout.Height(230));
            foreach(NpcDef d in NpcDefs.All()){
                string label=d.Name+"  ("+d.Id+(d.Odin?", Одін":"")+")";
                if(GUILayout.Button(label, d.Id==_npcDef?_sel:GUI.skin.button)) _npcDef=d.Id;
            }
            GUILayout.EndScrollView();
            if(GUILayout.Button("Перечитати шаблони з файлів")){
                NpcDefs.Reload();
                Note="Шаблонів: "+NpcDefs.All().Count+" (файли: config/RavenWatch/npc/*.txt).";
            }
            GUILayout.BeginHorizontal();
            GUILayout.Label("Тег у сцені:", GUILayout.Width(90));
            _npcTag=GUILayout.TextField(_npcTag, 32);
            GUILayout.EndHorizontal();
            GUILayout.Label("Тег — ім'я актора для сцени (vidlunnia, odin…). Можна порожнім.", _hint);
            // Both spawn buttons stay disabled until a template is chosen; the create-at-place
            // button also needs a known place.
            GUI.enabled=_npcDef.Length>0;
            if(GUILayout.Button("Створити переді мною", GUILayout.Height(28))){
                // Spawns 3 m in front of the player, turned back to face the player, with the
                // player's ID as owner and the optional tag.
                NpcActor a=Npcs.Spawn(_npcDef, p.transform.position+p.transform.forward*3f,
                    Quaternion.LookRotation(-p.transform.forward), p.GetPlayerID(), _npcTag);
                Note=(a!=null)?("Створено: "+a.Describe(p)):"Не вийшло (див. лог: Npc:).";
                if(a!=null)_npc=a;
            }
            // Found once per frame from the selected name; null when nothing is picked or the name
            // no longer exists. The order column reuses it.
            StoryPlaces.Place np=(_npcPlace.Length>0)?StoryPlaces.Find(_npcPlace):null;
            GUI.enabled=_npcDef.Length>0 && np!=null;
            if(GUILayout.Button((np!=null)?("Створити на мітці «"+np.Name+"»"):"Створити на мітці (обери мітку нижче)", GUILayout.Height(28))){
                NpcActor a=Npcs.Spawn(_npcDef, np.Pos, Quaternion.Euler(0, np.Yaw, 0), p.GetPlayerID(), _npcTag);
                Note=(a!=null)?("Створено на «"+np.Name+"»: "+a.Describe(p)):"Не вийшло (див. лог: Npc:).";
                if(a!=null)_npc=a;
            }
            GUI.enabled=true;
            GUILayout.Space(6);
            GUILayout.Label("Мітка (для «створити на мітці» і «іди до мітки»):", _hint);
            _npcPlaceScroll=GUILayout.BeginScrollView(_npcPlaceScroll, GUILayout.Height(160));
            if(StoryPlaces.All.Count==0) GUILayout.Label("Міток нема — постав у «Кресленні», крок 3.", _hint);
            foreach(StoryPlaces.Place pl in StoryPlaces.All){
                // Shows each place with its distance from the player, rounded to whole metres.
                string label=pl.Name+"  · "+Mathf.RoundToInt(Vector3.Distance(p.transform.position,pl.Pos))+" м";
                if(GUILayout.Button(label, pl.Name==_npcPlace?_sel:GUI.skin.button)) _npcPlace=pl.Name;
            }
            GUILayout.EndScrollView();

            GUILayout.EndVertical();

            GUILayout.Space(12);

            // посередині — хто живе зараз (можна натиснути — керуй)
            GUILayout.BeginVertical(GUILayout.Width(250));
            GUILayout.Label("2 · Живі поруч ("+NpcActor.Live.Count+")", _head);
            _liveScroll=GUILayout.BeginScrollView(_liveScroll, GUILayout.Height(420));
            if(NpcActor.Live.Count==0) GUILayout.Label("Нікого. Створи зліва.", _hint);
            foreach(NpcActor a in NpcActor.Live){
                if(a==null)continue;
                if(GUILayout.Button(a.Describe(p), a==_npc?_sel:GUI.skin.button)) _npc=a;
            }
            GUILayout.EndScrollView();
            if(GUILayout.Button("Обрати найближчого")){
                // Searches a 60 m radius; a null result also clears the current selection.
                _npc=Npcs.Nearest(p.transform.position, 60f);
                Note=(_npc!=null)?("Обрано: "+_npc.Describe(p)):"Нікого в 60 м.";
            }
            GUI.enabled=NpcActor.Live.Count>0;
            if(GUILayout.Button("Прибрати всіх")){
                // Loops over a copy so the loop is not affected if Remove changes the live
                // collection; null entries are skipped and not counted.
                int n=0; foreach(NpcActor a in NpcActor.Live.ToArray()){ if(a==null)continue; a.Remove(); n++; }
                _npc=null; Note="Прибрано: "+n+".";
            }
            GUI.enabled=true;
            GUILayout.EndVertical();

            GUILayout.Space(12);

            // справа — накази обраному
            GUILayout.BeginVertical();
            _ordersScroll=GUILayout.BeginScrollView(_ordersScroll);
            // The tag is shown in guillemets only when it is not empty.
            GUILayout.Label("3 · Накази"+((_npc!=null)?(": "+_npc.Id+(_npc.Tag.Length>0?(" «"+_npc.Tag+"»"):"")):""), _head);
            if(_npc==null){ GUILayout.Label("Обери актора посередині.", _hint); }
            else {
                GUILayout.Label("Зараз: "+((_npc.Mind!=null)?_npc.Mind.Describe():"без розуму (Одін стоїть)"), _hint);
                GUILayout.Label("Рух", _head);
                GUILayout.BeginHorizontal();
                // Orders are plain text commands: a verb followed by arguments, with positions
                // formatted by Npcs.V; "run" makes this move a run.
                if(GUILayout.Button("До мене")) _npc.Order("go "+Npcs.V(p.transform.position)+" run");
                if(GUILayout.Button("Туди, куди дивлюсь")) _npc.Order("go "+Npcs.V(Npcs.Aim(p)));
                if(GUILayout.Button("За мною")) _npc.Order("follow "+mine+" 3");
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                if(GUILayout.Button("Стій")) _npc.Order("stay");
                if(GUILayout.Button("Відпусти")) _npc.Order("free");
                // Wander radius is 8 around the actor's current position, not the player's.
                if(GUILayout.Button("Блукай тут (8 м)")) _npc.Order("wander 8 "+Npcs.V(_npc.transform.position));
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                // With no place picked these buttons are disabled and never return true, so np is
                // not null inside them.
                GUI.enabled=np!=null;
                if(GUILayout.Button((np!=null)?("Іди до мітки «"+np.Name+"»"):"Іди до мітки (обери зліва)")) _npc.Order("go "+Npcs.V(np.Pos));
                if(GUILayout.Button("Сядь біля мітки")) _npc.Order("sit "+Npcs.V(np.Pos));
                GUI.enabled=true;
                if(GUILayout.Button("Переставити до мене")) _npc.Order("tp "+Npcs.V(p.transform.position+p.transform.forward*2f));
                GUILayout.EndHorizontal();
                GUILayout.Label("Погляд і поза", _head);
                GUILayout.BeginHorizontal();
                if(GUILayout.Button("Дивись на мене")) _npc.Order("look "+mine);
                if(GUILayout.Button("Не дивись")) _npc.Order("look none");
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                if(GUILayout.Button("Сядь (де дивлюсь)")) _npc.Order("sit "+Npcs.V(Npcs.Aim(p)));
                if(GUILayout.Button("Встань")) _npc.Order("stand");
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                // Breaks the row before indices 4, 8 and so on, giving four emote buttons per row.
                for(int i=0;i<Emotes.Length;i++){
                    if(i>0 && i%4==0){ GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); }
                    if(GUILayout.Button(Emotes[i])) _npc.Order("emote "+Emotes[i]);
                }
                GUILayout.EndHorizontal();
                GUILayout.Label("Мова", _head);
                GUILayout.BeginHorizontal();
                _npcSay=GUILayout.TextField(_npcSay, 200);
                if(GUILayout.Button("Скажи",GUILayout.Width(80))) _npc.Say(_npcSay);
                GUILayout.EndHorizontal();
                GUILayout.Label("Бій", _head);
                GUILayout.BeginHorizontal();
                if(GUILayout.Button("Тікати")) _npc.Order("fight flee");
                if(GUILayout.Button("Обережний")) _npc.Order("fight wary");
                if(GUILayout.Button("Не битись")) _npc.Order("fight off");
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                if(GUILayout.Button("Захищатись")) _npc.Order("fight defend");
                if(GUILayout.Button("Полювати")) _npc.Order("fight hunt");
                GUILayout.EndHorizontal();
                GUILayout.Label("Мешканець", _head);
                // Resident controls appear only when the actor carries a resident component.
                NpcResident rz=_npc.GetComponent<NpcResident>();
                if(rz!=null){
                    GUILayout.Label(rz.Describe(), _hint);
                    GUILayout.BeginHorizontal();
                    if(GUILayout.Button("Оселити тут (де стоїть)")) Note=NpcResident.Settle(_npc, _npc.transform.position, false);
                    if(GUILayout.Button("Оселити біля мене")) Note=NpcResident.Settle(_npc, p.transform.position, false);
                    GUILayout.EndHorizontal();
                    GUILayout.BeginHorizontal();
                    if(GUILayout.Button("Виселити")) Note=NpcResident.Unsettle(_npc);
                    GUILayout.EndHorizontal();
                    GUILayout.BeginHorizontal();
                    if(GUILayout.Button("Його ліжко — куди дивлюсь")) Note=NpcResident.GiveBed(_npc, Npcs.Aim(p));
                    // The whim button is enabled only for actors that are settled residents; it
                    // forces a whim chosen at random, since Range's int upper bound is exclusive.
                    GUI.enabled=NpcResident.Is(_npc);
                    if(GUILayout.Button("Примха зараз")) Note=NpcWhims.Force(rz, NpcWhims.All[UnityEngine.Random.Range(0,NpcWhims.All.Count)].Id);
                    GUI.enabled=true;
                    GUILayout.EndHorizontal();
                }
                GUILayout.Space(8);
                // Clears the selection together with the removal, so the next frame does not draw
                // orders for a removed actor.
                if(GUILayout.Button("Прибрати цього")){ _npc.Remove(); _npc=null; }
            }
            GUILayout.EndScrollView();
            GUILayout.EndVertical();

            GUILayout.EndHorizontal();
        }
    }
}
