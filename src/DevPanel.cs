/*
 * Runs the in-game test window as a single component, created on first use and kept across scene
 * loads, that shows one tab at a time. Toggle creates the object and its panels and switches tabs,
 * calling Leave on the old tab before Enter on the new one. Close shuts every panel and disables
 * the component. While the component is enabled, Update handles F8 and pointer tracking so the
 * game's EventSystem is switched off over the window, and LateUpdate frees the cursor. OnGUI sizes
 * the window per tab and has Draw render the tab bar and the chosen panel.
 */
using System;
using BepInEx;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace WeldaVex
{
    // The test window: one tab per part of the ravens (landing, sounds,
    // passives, flight, workshop and the rest), with a button to fire each
    // passive gift now. F8 hands the mouse back to the game while the camera
    // and the character move, without closing the window.
    internal class DevPanel : MonoBehaviour
    {
        /// <summary>
        /// The single instance. Once created it is never destroyed; closing only disables it.
        /// </summary>
        private static DevPanel _inst;

        internal static bool IsOpen => _inst != null && _inst.enabled;

        /// <summary>
        /// True when the window is open and the mouse is handed to it, not only when the pointer is
        /// over it. LateUpdate uses it to keep the cursor free.
        /// </summary>
        internal static bool Wants => IsOpen && MouseHere;

        internal static void Toggle(int tab)
        {
            // On an open window, a negative tab or the tab already shown closes it. On a closed
            // window, a negative tab reopens the last tab.
            if (IsOpen && (tab < 0 || tab == _inst._tab))
            {
                Close();
                return;
            }
            if (_inst == null)
            {
                // Created once and kept across scene loads. The component panels live on this same
                // object. All except the landing and sounds panels start disabled and are switched
                // on by their tab's entry step.
                var go = new GameObject("RavenWatch_DevPanel");
                UnityEngine.Object.DontDestroyOnLoad(go);
                _inst = go.AddComponent<DevPanel>();
                _inst._land = go.AddComponent<LandPanel>();
                _inst._sounds = go.AddComponent<SoundPanel>();
                _inst._wings = go.AddComponent<WingPanel>();
                _inst._wings.enabled = false;
                _inst._takeoff = go.AddComponent<TakeoffPanel>();
                _inst._takeoff.enabled = false;
                _inst._workshop = go.AddComponent<Workshop>();
                _inst._workshop.enabled = false;
                _inst._photo = go.AddComponent<PhotoPanel>();
                _inst._photo.enabled = false;
                _inst._looks = go.AddComponent<LooksPanel>();
                _inst._looks.enabled = false;
                _inst._runes = go.AddComponent<RunePanel>();
                _inst._runes.enabled = false;
            }
            // were and was are captured before the change so a switch can be told apart from an
            // opening. Example: open on Flight (3), click Wings (4): Leave(3) closes the flight
            // stage, then Enter(4) enables the wing panel. Opening from closed calls only Enter.
            var were = IsOpen;
            var was = _inst._tab;
            if (tab >= 0)
            {
                _inst._tab = tab;
            }
            _inst.enabled = true;
            // Every opening hands the mouse back to the window, even if F8 had given it to the
            // game.
            MouseHere = true;
            if (were && was != _inst._tab)
            {
                _inst.Leave(was);
            }
            if (!were || was != _inst._tab)
            {
                _inst.Enter(_inst._tab);
            }
        }

        // What a tab does besides drawing its buttons.
        private void Enter(int tab)
        {
            // Only these tabs have an entry step. The other tabs' panels are simply drawn by Draw.
            if (tab == WingsTab)
            {
                _wings.enabled = true;
            }
            else if (tab == TakeoffTab)
            {
                // Takeoff turns on the flight stage's takeoff preview before enabling its panel.
                FlightStage.TakeoffPreview = true;
                _takeoff.enabled = true;
            }
            else if (tab == WorkshopTab)
            {
                _workshop.Opened();
            }
            else if (tab == PhotoTab)
            {
                _photo.Opened();
            }
            else if (tab == LooksTab)
            {
                _looks.Opened();
            }
            else if (tab == PlayerTab)
            {
                _player.Opened();
            }
            else if (tab == RunesTab)
            {
                _runes.Opened();
            }
        }

        private void Leave(int tab)
        {
            // When switching away, each tab's stage or panel is undone. Flight and Templates both
            // close the shared flight stage, and Turn also resets the held turn to -1.
            if (tab == WingsTab)
            {
                _wings.Closed();
            }
            else if (tab == TakeoffTab)
            {
                _takeoff.Closed();
            }
            else if (tab == WorkshopTab)
            {
                _workshop.Closed(false);
            }
            else if (tab == PhotoTab)
            {
                _photo.Closed();
            }
            else if (tab == LooksTab)
            {
                _looks.Closed();
            }
            else if (tab == FlightTab)
            {
                FlightStage.Close();
            }
            else if (tab == TemplatesTab)
            {
                _templates.Closed();
                FlightStage.Close();
            }
            else if (tab == TurnTab)
            {
                PerchTurn.Hold = -1f;
                PerchTurnStage.Close();
            }
            else if (tab == SitTab)
            {
                _sit.Closed();
            }
            else if (tab == PlayerTab)
            {
                _player.Closed();
            }
            else if (tab == RunesTab)
            {
                _runes.Closed();
            }
        }

        // For the stage: what is open now.
        internal static string Said()
        {
            // This indexes Tabs by the current tab, so Tabs needs a name for every tab constant.
            return IsOpen ? "Тестове вікно: " + Tabs[_inst._tab] + ". F8 — мишка між вікном і грою." : "Тестове вікно закрито.";
        }

        private static void Close()
        {
            if (_inst == null)
            {
                return;
            }
            // Every panel is told to close, not only the current tab's, so no stage stays open.
            // The workshop gets true here and false on a plain tab switch.
            _inst._land.Closed();
            _inst._sounds.Closed();
            _inst._wings.Closed();
            _inst._takeoff.Closed();
            _inst._workshop.Closed(true);
            _inst._photo.Closed();
            _inst._looks.Closed();
            _inst._runes.Closed();
            _inst._templates.Closed();
            _inst._sit.Closed();
            _inst._player.Closed();
            PerchTurn.Hold = -1f;
            PerchTurnStage.Close();
            FlightStage.Close();
            // Disabling the component stops Update, LateUpdate and OnGUI. The EventSystem must
            // therefore be restored here, because Update will no longer do it.
            _inst.enabled = false;
            _inst.UiBack();
        }

        // Game menus do not tell UGUI about the window: paused controls would
        // still shine through it and could take clicks.
        private void UiBack()
        {
            // This re-enables only the EventSystem this window switched off, then forgets it, so
            // repeated calls do nothing.
            if (_uiOff != null)
            {
                _uiOff.enabled = true;
                _uiOff = null;
            }
        }

        /// <summary>
        /// True means the window owns the mouse. F8 flips it, and every Toggle that opens or
        /// switches sets it back to true.
        /// </summary>
        internal static bool MouseHere = true;

        /// <summary>
        /// These panels are plain objects owned by the window, unlike the component panels added in
        /// Toggle, and they live as long as the instance.
        /// </summary>
        private readonly FlightPanel _flight = new FlightPanel();
        private readonly TemplatePanel _templates = new TemplatePanel();
        private readonly PerchTurnPanel _turn = new PerchTurnPanel();
        private LandPanel _land;
        private SoundPanel _sounds;
        private WingPanel _wings;
        private TakeoffPanel _takeoff;
        private Workshop _workshop;
        private PhotoPanel _photo;
        private LooksPanel _looks;
        private RunePanel _runes;
        private int _tab;
        private readonly SitPanel _sit = new SitPanel();
        private readonly PlayerAnimPanel _player = new PlayerAnimPanel();
        private readonly ErrandPanel _errands = new ErrandPanel();
        /// <summary>
        /// Names are indexed by the constants below, so both must stay in the same order. Order
        /// lists all fifteen tabs once and only sets the order of the tab bar.
        /// </summary>
        private static readonly string[] Tabs = { "Посадка", "Звуки", "Пасивки", "Політ", "Змах крил", "Майстерня", "Шаблони", "Розворот", "Зліт", "Фото", "Сидіння", "Фарби", "Персонаж", "Доручення", "Руни" };
        internal const int AnimTab = 0;
        internal const int SoundsTab = 1;
        internal const int PassivesTab = 2;
        internal const int FlightTab = 3;
        internal const int WingsTab = 4;
        internal const int WorkshopTab = 5;
        internal const int TemplatesTab = 6;
        internal const int TurnTab = 7;
        internal const int TakeoffTab = 8;
        internal const int PhotoTab = 9;
        internal const int SitTab = 10;
        internal const int LooksTab = 11;
        internal const int PlayerTab = 12;
        internal const int ErrandsTab = 13;
        internal const int RunesTab = 14;
        private static readonly int[] Order = { ErrandsTab, AnimTab, FlightTab, TemplatesTab, SitTab, WingsTab, TakeoffTab, WorkshopTab, PhotoTab, LooksTab, PlayerTab, TurnTab, SoundsTab, PassivesTab, RunesTab };
        private GUIStyle _win;
        private GUIStyle _tabOn;
        private Texture2D _bg;
        /// <summary>
        /// The EventSystem this window switched off while the pointer is over it, or null.
        /// </summary>
        private EventSystem _uiOff;
        private Vector2 _scroll;
        // Store-like window on the LEFT edge of the screen: the player,
        // the character and the workshop stay visible on the right.
        private Rect _rect = new Rect(20f, 60f, 560f, 760f);
        // The last button's result line: "let's see what it really did".
        private string _note = "";

        private void Update()
        {
            // Without a local player the window closes itself.
            if (Player.m_localPlayer == null)
            {
                Close();
                return;
            }
            // The pause key in this mode: mouse back to the game, no closing.
            if (Input.GetKeyDown(KeyCode.F8))
            {
                MouseHere = !MouseHere;
            }
            // The mouse belongs to the window only while it is over it.
            var m = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            var onView = MouseHere && _rect.Contains(m);
            // Over the window the game's own UI must not react, either:
            // its controls are shining up here in the top-left corner.
            var es = EventSystem.current;
            // The EventSystem is remembered only when this window is the one turning it off. An
            // EventSystem that was already disabled is never re-enabled here.
            if (onView && es != null && es.enabled)
            {
                es.enabled = false;
                _uiOff = es;
            }
            else if (!onView)
            {
                UiBack();
            }
        }

        // The game turns its pointer back on after the menus have updated:
        // keep the mouse free while it is on the window.
        private void LateUpdate()
        {
            if (Wants)
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
        }

        private void OnGUI()
        {
            // Styles are built inside OnGUI because GUI.skin can only be read there. They are
            // rebuilt if the background texture has been destroyed, since a destroyed Unity object
            // compares equal to null.
            if (_win == null || _bg == null)
            {
                _bg = Plugin.Solid(new Color(0.08f, 0.07f, 0.06f, 0.94f));
                _win = new GUIStyle(GUI.skin.window);
                _win.normal.background = _bg;
                _win.onNormal.background = _bg;
                _win.focused.background = _bg;
                _win.onFocused.background = _bg;
                _win.normal.textColor = new Color(0.95f, 0.82f, 0.55f);
                _win.onNormal.textColor = _win.normal.textColor;
                _win.fontSize = 15;
                _win.padding = new RectOffset(12, 12, 28, 12);
                _tabOn = new GUIStyle(GUI.skin.button);
                _tabOn.fontStyle = FontStyle.Bold;
                _tabOn.normal.textColor = new Color(1f, 0.83f, 0.3f);
            }
            GUI.color = Color.white;
            GUI.backgroundColor = Color.white;
            // Each tab gets its own size. Landing, sounds and passives fall through to the narrow
            // 560 by 780 default.
            var size = _tab == FlightTab ? new Vector2(1100f, 820f) :
                _tab == WorkshopTab || _tab == PhotoTab || _tab == LooksTab || _tab == RunesTab ? new Vector2(1280f, 820f) :
                _tab == TakeoffTab ? new Vector2(1280f, 900f) :
                _tab == WingsTab ? new Vector2(920f, 720f) :
                _tab == TemplatesTab || _tab == TurnTab || _tab == SitTab || _tab == PlayerTab || _tab == ErrandsTab ? new Vector2(1100f, 820f) : new Vector2(560f, 780f);
            // On a 1280 by 720 screen, the Takeoff tab's 1280 by 900 becomes 1270 by 680, and x is
            // held between 0 and 10 so the right edge stays on screen. y only keeps the top at
            // least 60 pixels above the bottom.
            _rect.width = Mathf.Min(size.x, Screen.width - 10f);
            _rect.height = Mathf.Min(size.y, Screen.height - 40f);
            _rect.x = Mathf.Clamp(_rect.x, 0f, Mathf.Max(0f, Screen.width - _rect.width));
            _rect.y = Mathf.Clamp(_rect.y, 0f, Mathf.Max(0f, Screen.height - 60f));
            // GUI.Window returns the rect after any drag, and it is kept for the next frame. The
            // fixed id keeps this the same window from frame to frame.
            _rect = GUI.Window(0x52574456, _rect, Draw, "Ворони: тест", _win);
        }

        private void Draw(int id)
        {
            GUILayout.Label(MouseHere ? "Мишка: ВІКНО. F8 — віддати мишку грі (камера, персонаж)." : "Мишка: ГРА. F8 — повернути мишку на вікно.");
            GUILayout.BeginHorizontal();
            foreach (var i in Order)
            {
                // Clicking the tab already shown does nothing, so the tab bar never closes the
                // window. Other tabs go through Toggle so that Leave and Enter run.
                if (GUILayout.Button(Tabs[i], i == _tab ? _tabOn : GUI.skin.button) && i != _tab)
                {
                    Toggle(i);
                }
            }
            GUILayout.EndHorizontal();
            GUILayout.Space(4f);
            // Each panel receives the window height minus its own fixed margin as its height
            // budget.
            var viewH = _rect.height;
            switch (_tab)
            {
                case AnimTab:
                    _land.Body();
                    break;
                case SoundsTab:
                    _sounds.Body(viewH - 40f);
                    break;
                case FlightTab:
                    _flight.Body(viewH - 150f);
                    break;
                case WingsTab:
                    _wings.Body();
                    break;
                case WorkshopTab:
                    _workshop.Body(viewH - 112f);
                    break;
                case TemplatesTab:
                    _templates.Body(viewH - 130f);
                    break;
                case TurnTab:
                    _turn.Body(viewH - 150f);
                    break;
                case TakeoffTab:
                    _takeoff.Body();
                    break;
                case PhotoTab:
                    _photo.Body(viewH - 112f);
                    break;
                case SitTab:
                    _sit.Body(viewH - 150f);
                    break;
                case LooksTab:
                    _looks.Body(viewH - 112f);
                    break;
                case PlayerTab:
                    _player.Body(viewH - 170f);
                    break;
                case ErrandsTab:
                    _errands.Body(viewH - 112f);
                    break;
                case RunesTab:
                    _runes.Body(viewH - 112f);
                    break;
                // PassivesTab has no case of its own and lands here, as would any unlisted tab
                // number.
                default:
                    Passives();
                    break;
            }
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Закрити", GUILayout.Width(100f)))
            {
                Close();
            }
            GUILayout.EndHorizontal();
            // Only the top 26 pixels act as the drag handle. It is called last so the controls
            // drawn above get their clicks first.
            GUI.DragWindow(new Rect(0f, 0f, 10000f, 26f));
        }

        // The passive gifts of both ravens, each fired by its own button.
        private void Passives()
        {
            var p = Player.m_localPlayer;
            ItemDrop.ItemData hugin, munin;
            // Worn fills each out value with that raven's item, or null when it is not worn. The
            // rows and buttons below use these nulls to decide whether they are enabled.
            RavenItem.Worn(p, out hugin, out munin);
            _scroll = GUILayout.BeginScrollView(_scroll);
            GUILayout.Label("Клік запускає пасивний дар так, як він спрацьовує в грі: ефект, світіння, фраза, повідомлення. Без умов (удару, бігу, малого здоров'я, смерті), без витрати сили й без перезарядки — справжня перезарядка дару не змінюється.");
            GUILayout.Space(6f);
            GUILayout.Label("<b><color=#8EC9FF>Хугін</color></b>" + (hugin == null ? "  <color=#FF7A7A>не на плечі</color>" : ""));
            // Each action captures p. For the loyalty rows, the action overwrites the "launched"
            // note that Row sets with Loyal.Test's own result.
            Row(p, "lightstep", hugin != null, () => WeakPassive.TestStep(p));
            Row(p, "lastchance", hugin != null, () => LastChance.Test(p));
            Row(p, "hloyal", hugin != null, () => _note = Loyal.Test(p, true, false));
            GUILayout.Space(8f);
            GUILayout.Label("<b><color=#FF8A7A>Мунін</color></b>" + (munin == null ? "  <color=#FF7A7A>не на плечі</color>" : ""));
            Row(p, "anger", munin != null, () => WeakPassive.TestAnger(p));
            Row(p, "bloodfury", munin != null, () => BloodFury.Test(p));
            Row(p, "mloyal", munin != null, () => _note = Loyal.Test(p, false, true));
            GUILayout.Space(8f);
            // The combined test needs both ravens. GUI.enabled is reset before the next button, so
            // the cooldown reset stays clickable.
            GUI.enabled = hugin != null && munin != null;
            if (GUILayout.Button("Вірність і Впертість разом (обидва прилітають)"))
            {
                _note = Loyal.Test(p, true, true);
            }
            GUI.enabled = true;
            if (GUILayout.Button("Скинути перезарядки всіх дарів"))
            {
                RavenSkills.ResetCooldowns();
                _note = "Перезарядки й образи скинуто.";
            }
            GUILayout.EndScrollView();
            // The note stays until another button replaces it, and it is drawn below the scroll
            // view.
            if (_note.Length > 0)
            {
                GUILayout.Label(_note);
            }
        }

        // One gift: a fire button, its name and how soon it is ready. The button
        // is off while the raven is not worn or the player is dead.
        private void Row(Player p, string id, bool here, Action fire)
        {
            // An ability id that RavenAbilities does not find draws no row at all.
            var r = RavenAbilities.Find(id);
            if (r == null)
            {
                return;
            }
            GUILayout.BeginHorizontal();
            // The button is disabled when the raven is missing, there is no player, or the player
            // is dead. GUI.enabled is restored right after so the labels draw normally.
            GUI.enabled = here && p != null && !p.IsDead();
            if (GUILayout.Button("▶", GUILayout.Width(34f), GUILayout.Height(24f)))
            {
                // The note is set before the action runs, so an action that writes its own note
                // replaces it.
                _note = r.Plain + ": запущено.";
                fire();
            }
            GUI.enabled = true;
            GUILayout.Label(r.Plain, GUILayout.Width(150f));
            // Readiness text is shown only while the raven is worn; otherwise the label is empty.
            GUILayout.Label(here ? RavenAbilities.PassiveReady(r) : "");
            GUILayout.EndHorizontal();
        }
    }
}
