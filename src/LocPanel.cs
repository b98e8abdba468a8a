/*
 * An in-game debug window, opened with F10 by a local admin, for authoring story locations. It
 * lets the user pick a location, anchor its frame, preview its states locally, tag aimed pieces
 * with state layers and sub-state marks, save the blueprint, and drive the live state. Tick reads
 * the hotkey from outside the component. Toggle creates one persistent instance and later only
 * enables or disables it. Keyboard edits (Keys) and window buttons (Draw) share the same edit
 * helpers. Each helper reads the piece's stored layer, writes a new one through Change, which
 * keeps a capped undo list, then Look refreshes the cached target text and LocPreview.Again
 * redraws the preview.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace WeldaVex
{
    // ВІДЛАГОДЖУВАЧ, не для гравців: вікно «Локації сюжету», F10.
    // Розділ 2 — ПРЕВ’Ю: ТІЛЬКИ В ТЕБЕ подивитись, як виглядатиме будівля в кожному стані, що ти ще не вибудував молотом.
    // «Як є» (чи закрите вікно) повертає все.
    internal class LocPanel : MonoBehaviour
    {
        /// <summary>
        /// True only while the single instance exists and is enabled. Close disables the component
        /// rather than destroying it, so one instance is reused for the whole session.
        /// </summary>
        internal static bool IsOpen => _inst != null && _inst.enabled;
        /// <summary>
        /// Holds while the window is open and the mouse belongs to it. LateUpdate uses it to keep
        /// the cursor free every frame.
        /// </summary>
        internal static bool Wants => IsOpen && MouseHere;
        // Shift+F10 — мишку віддає грі: ходиш, цілишся й бачиш будівлю. Ще раз Shift+F10 — назад у вікно.
        internal static bool MouseHere = true;

        /// <summary>
        /// Parallel to KeyLayers: the key at index i maps to the layer name at the same index, so
        /// both arrays must stay in the same order and length. Keys also loops over this array to
        /// find the pressed layer key.
        /// </summary>
        static readonly KeyCode[] LayerKeys = { KeyCode.Keypad1, KeyCode.Keypad2, KeyCode.Keypad3, KeyCode.Keypad8, KeyCode.Keypad0 };
        static readonly string[] KeyLayers = { "ruin", "repaired", "lived", "fixed", "-" };

        /// <summary>
        /// Once the undo list passes this many entries, Change drops the oldest one.
        /// </summary>
        private const int UndoMax = 50;
        static LocPanel _inst;
        /// <summary>
        /// Starting position and size. OnGUI re-clamps x, y and height every frame to fit the
        /// screen.
        /// </summary>
        Rect _rect = new Rect(60f, 70f, 620f, 760f);
        GUIStyle _win, _head, _hint, _warn, _on, _step, _rich;
        /// <summary>
        /// Result text of the last action, shown under the scroll view and echoed as a
        /// centre-screen message for key actions.
        /// </summary>
        string _note = "";
        /// <summary>
        /// Save radius in metres. The slider in section 4 keeps it between 10 and 60 and rounds it
        /// to whole metres.
        /// </summary>
        float _radius = 25f;
        /// <summary>
        /// An empty _targetName means no piece has been aimed at yet. A null _targetLayer means the
        /// piece is not part of the current location. An empty _targetLayer means it is part of the
        /// location but has no layer.
        /// </summary>
        string _targetName = "", _targetLayer = "";
        // Що скасовувати кнопкою «↶ Повернути»: кожна зміна запам’ятовується — що це було, тобто який шар мала деталь.
        readonly List<Was> _undo = new List<Was>();
        /// <summary>
        /// Created lazily by Crosshair on its first call.
        /// </summary>
        GUIStyle _aim;
        /// <summary>
        /// Solid background texture. OnGUI rebuilds all styles whenever this or _win is null.
        /// </summary>
        Texture2D _bg;
        // Велике вікно малюється халупою: натиск десь поміж кнопок передається під нього — і твой приціл у світі біжить за мишю.
        EventSystem _uiOff;
        // Панель повзунків і кнопок вище екрана губить усе, що під час виставки треба зачіпити: перелік локацій і «Як є».
        Vector2 _scroll;

        /// <summary>
        /// Returns the status text for the caller to show. When Blueprint is off it only reports
        /// the missing folder and opens nothing. The host GameObject is created once and marked
        /// DontDestroyOnLoad, so the same instance survives scene changes.
        /// </summary>
        internal static string Toggle()
        {
            if (!Blueprint.On) return "Вікно локацій спить: немає теки " + Blueprint.Root;
            if (IsOpen) { Close(); return "Вікно «Локації сюжету» закрито."; }
            if (_inst == null)
            {
                GameObject go = new GameObject("RavenWatch_LocPanel");
                UnityEngine.Object.DontDestroyOnLoad(go);
                _inst = go.AddComponent<LocPanel>();
            }
            _inst.enabled = true;
            MouseHere = true;
            // Opening this window calls StoryPanel.Toggle when that panel reports itself open, so
            // both windows are not up at once.
            if (StoryPanel.IsOpen) StoryPanel.Toggle();
            return "Вікно «Локації сюжету» відкрито (F10). Shift+F10 — мишка між вікном і грою.";
        }
        /// <summary>
        /// Closing also re-enables any event system suspended under the window, and sets the
        /// preview back to 0, so nothing stays hidden in the world.
        /// </summary>
        static void Close()
        {
            if (_inst == null) return;
            _inst.enabled = false;
            _inst.UiBack();
            LocPreview.Set(0); // прев’ю помирає з вікном: гра знову показує, що в світі
        }

        // Тільки списка «Admins» не досить: тим, кого гра пустила як адміна через ZNet.m_openServer, список сервера пустий.
        internal static void Tick()
        {
            // Hotkey gate: requires the blueprint folder, a local player, a closed DevPanel and
            // local admin rights. It runs every frame, so the checks are cheap and are made before
            // any key reads.
            if (!Blueprint.On || Player.m_localPlayer == null || DevPanel.IsOpen || !Plugin.IsLocalAdmin()) return;
            // F10 is ignored while the console is visible or chat has focus, so typing that key
            // does not toggle the window.
            if (!Input.GetKeyDown(KeyCode.F10) || Console.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus())) return;
            // Shift+F10 with the window closed does nothing. Plain F10 opens or closes the window.
            bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            if (shift && IsOpen) MouseHere = !MouseHere; // Shift+F10 — мишку в гру і назад; вікно не закривається
            else if (!shift) Toggle();
        }

        // Вимкнену під вікном систему подій вмикає назад.
        void UiBack()
        {
            // Turns the remembered event system back on only once, then forgets it, so repeated
            // calls are harmless.
            if (_uiOff != null) { _uiOff.enabled = true; _uiOff = null; }
        }

        /// <summary>
        /// Runs only while the component is enabled. If the player disappears or loses admin
        /// rights, the window closes itself.
        /// </summary>
        void Update()
        {
            Player p = Player.m_localPlayer;
            if (p == null || !Plugin.IsLocalAdmin()) { Close(); return; }
            // Input.mousePosition counts y from the bottom while GUI rects count y from the top.
            // For example, with a screen height of 1080, a mouse y of 100 becomes 980.
            Vector2 field = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            bool over = MouseHere && _rect.Contains(field);
            EventSystem es = EventSystem.current;
            // While the cursor is over the window, the current event system is disabled and
            // remembered, so clicks are not also handled by the game UI underneath. As soon as the
            // cursor leaves, or the mouse is handed to the game, UiBack restores it.
            if (over && es != null && es.enabled) { es.enabled = false; _uiOff = es; }
            else if (!over) UiBack();
            // In game-mouse mode the aimed piece is tracked each frame. Look runs only when the
            // aim moves to a different non-null piece, so aiming at empty space keeps the last
            // target shown.
            if (!MouseHere)
            {
                ZNetView aim = LocParts.Aimed(p);
                if (aim != null && aim != _target) { _target = aim; Look(); }
                Keys(p);
            }
            // Unity's null comparison is also true for a destroyed object, so a removed target
            // piece clears its cached name and layer.
            if (_target == null && _targetName.Length > 0) { _targetName = ""; _targetLayer = ""; } // деталь, що я міняв, зникла
        }

        // 0 у режимі станів, номер субстану — у режимі субстану.
        int SubMode(out int state)
        {
            // The state counts only if the current preview belongs to this location; otherwise
            // both outputs are 0. For example, previewing this location at state 2, step 1 gives
            // state 2 and returns 1, while previewing any other location gives 0 and 0, which is
            // state mode.
            state = LocPreview.Of == _loc && _loc != null ? LocPreview.State : 0;
            if (state <= 0) return 0;
            return LocPreview.Sub;
        }

        string KeyLayer(int i)
        {
            // Locations with three or more states use the fixed names in KeyLayers. Smaller ones
            // use per-state names, with null for keys that do nothing. For example, with Last = 2:
            // Num1 gives only1, Num2 gives only2, Num3 gives null, Num8 gives from2 (never below
            // 2, or the previewed state if higher), and Num0 gives "-". A null makes Keys ignore
            // the press.
            if (_loc == null || _loc.Last >= 3) return KeyLayers[i];
            switch (LayerKeys[i])
            {
                case KeyCode.Keypad1: return "only1";
                case KeyCode.Keypad2: return _loc.Last >= 2 ? "only2" : null;
                case KeyCode.Keypad3: return _loc.Last >= 3 ? "only3" : null;
                case KeyCode.Keypad8: return _loc.Last >= 2 ? "from" + Mathf.Max(2, LocPreview.Of == _loc ? LocPreview.State : 2) : null;
                case KeyCode.Keypad0: return "-";
            }
            return null;
        }
        /// <summary>
        /// The text must match the mappings in KeyLayer and in the sub-mode branch of Keys, since
        /// it is the only key help shown in both the window and the crosshair hint.
        /// </summary>
        string KeysText()
        {
            int state;
            int sub = SubMode(out state);
            if (sub > 0) return "Num1 — є ЛИШЕ в «" + _loc.SubWord(state, sub) + "» · Num3 — з'являється з «" + _loc.SubWord(state, sub) + "» і далі · Num2 — прибрати в «" + _loc.SubWord(state, sub) + "» · Num0 — у «" + _loc.SubWord(state, sub) + "» як у початку";
            if (_loc == null || _loc.Last >= 3) return "Num1 — лише закинута · Num2 — з відремонтованої · Num3 — з обжитої · Num8 — лише відремонтована · Num0 — завжди";
            string s = "Num1 — лише стан 1";
            if (_loc.Last >= 2) s += " · Num2 — лише 2";
            if (_loc.Last >= 3) s += " · Num3 — лише 3";
            return s + (_loc.Last >= 2 ? " · Num8 — з того, що дивишся, і далі" : "") + " · Num0 — завжди";
        }
        /// <summary>
        /// Explains which kind of edit the keys and buttons make right now, based on SubMode.
        /// </summary>
        string ModeText()
        {
            int state;
            int sub = SubMode(out state);
            return sub > 0 ? "Правиш субстан «" + _loc.SubWord(state, sub) + "» стану «" + _loc.WordOf(state) + "» — стани й інші субстани не міняються" : "Правиш стани — позначки субстанів не міняються";
        }
        // «закинута×, відремонтована, обжита×» — зелене є, червоне з «×» — нема.
        string Where(string layer)
        {
            List<string> parts = new List<string>();
            for (int s = 1; s <= _loc.Last; s++)
            {
                int subs = _loc.SubsOf(s);
                int there = 0;
                for (int k = 0; k <= subs; k++) if (LocState.Shows(layer, s, k)) there++;
                if (there == 0 || there == subs + 1) { parts.Add(Paint(_loc.WordOf(s), there > 0)); continue; }
                List<string> per = new List<string>();
                for (int k = 0; k <= subs; k++) per.Add(Paint(k == 0 ? "початок" : _loc.SubWord(s, k), LocState.Shows(layer, s, k)));
                parts.Add(_loc.WordOf(s) + ": " + string.Join(" · ", per.ToArray()));
            }
            return string.Join("   |   ", parts.ToArray());
        }
        /// <summary>
        /// Rich-text colour tags. Missing entries also get a "×" so they stay readable in the
        /// shadow copy, where Crosshair strips the tags.
        /// </summary>
        static string Paint(string word, bool there) { return (there ? "<color=#7CFC7C>" : "<color=#ff6b6b>") + word + (there ? "" : "×") + "</color>"; }

        /// <summary>
        /// Requires _loc to be set. The stored layer is read only when the piece's recorded place
        /// lies in the current location. Otherwise the new layer goes straight to LocParts.Layer
        /// and no undo entry is recorded. Pieces that exist only in sub-states are refused, because
        /// their layer is edited in sub mode. In all other cases WithMain merges the new main layer
        /// into the old string, and the result goes through Change.
        /// </summary>
        string SetMain(ZNetView nv, string main)
        {
            if (nv == null || !nv.IsValid()) return LocParts.Layer(nv, main);
            string name = Utils.GetPrefabName(nv.gameObject);
            string loc;
            Vector3 fp;
            string before = LocParts.Place(nv, out loc, out fp) && loc == _loc.Id ? LocParts.LayerAt(loc, name, fp) : null;
            if (before == null) return LocParts.Layer(nv, main);
            if (LocState.SubOnly(before)) return "«" + name + "» — деталь субстану (" + LocState.LayerWhen(before, _loc) + "). Її правиш у режимі субстану.";
            return Change(nv, before, LocState.WithMain(before, main));
        }
        /// <summary>
        /// Writes first, then records the old layer for undo only when the string actually changed,
        /// so repeated identical presses do not fill the list.
        /// </summary>
        string Change(ZNetView nv, string before, string after)
        {
            string done = LocParts.Layer(nv, after);
            if (after == before) return done;
            _undo.Add(new Was { Nv = nv, Layer = before });
            if (_undo.Count > UndoMax) _undo.RemoveAt(0);
            return done;
        }
        /// <summary>
        /// Takes entries from the newest backwards, skipping pieces that have since been destroyed
        /// or become invalid, and restores the first live one. The restoring write is not recorded
        /// itself, so there is no redo. The restored piece becomes the current target.
        /// </summary>
        string Undo()
        {
            while (_undo.Count > 0)
            {
                Was w = _undo[_undo.Count - 1];
                _undo.RemoveAt(_undo.Count - 1);
                if (w.Nv == null || !w.Nv.IsValid()) continue; // її перестроїли — береться зміна, що ще жива
                _target = w.Nv;
                return "Повернуто: " + LocParts.Layer(w.Nv, w.Layer);
            }
            return "Нема чого повертати.";
        }
        /// <summary>
        /// Clears the piece's layer and all its marks by writing an empty string. Pieces outside
        /// this location get "-" written directly with no undo entry. An already empty layer only
        /// produces a message.
        /// </summary>
        string Reset(ZNetView nv)
        {
            if (nv == null || !nv.IsValid()) return LocParts.Layer(nv, "-");
            string name = Utils.GetPrefabName(nv.gameObject);
            string loc;
            Vector3 fp;
            string before = LocParts.Place(nv, out loc, out fp) && loc == _loc.Id ? LocParts.LayerAt(loc, name, fp) : null;
            if (before == null) return LocParts.Layer(nv, "-");
            if (before.Length == 0) return "«" + name + "» і так без шару: є в усіх станах.";
            return Change(nv, before, "");
        }
        /// <summary>
        /// The value of there selects the action: true means present only in this step, false means
        /// removed in this step, and null means as at the start (clear this step's mark). The state
        /// must be the previewed state and sub must be greater than 0, as passed by Keys and Draw.
        /// </summary>
        string SetMark(ZNetView nv, int state, int sub, bool? there)
        {
            if (nv == null || !nv.IsValid()) return LocParts.Layer(nv, "-");
            string name = Utils.GetPrefabName(nv.gameObject);
            string loc;
            Vector3 fp;
            string before = LocParts.Place(nv, out loc, out fp) && loc == _loc.Id ? LocParts.LayerAt(loc, name, fp) : null;
            if (before == null) return LocParts.Layer(nv, "-");
            string main = LocState.MainOf(before);
            string word = "«" + _loc.WordOf(state, sub) + "»";
            bool? mark = LocState.MarkFor(before, state, sub);
            // "Only here" is refused when the piece's main layer also shows the piece in another
            // state, because sub mode never changes how states differ.
            if (there == true && main.Length > 0)
            {
                for (int s = 1; s <= _loc.Last; s++) if (s != state && LocState.Shows(main, s, 0))
                    return "«" + name + "» є й в інших станах (" + LocState.MainWhen(main) + "): у режимі субстану їх не міняю. Num. — скинути деталь, тоді Num1.";
                return Change(nv, before, LocState.OnlyIn(before, state, sub));
            }
            if (there == false && LocState.SubOnly(before)) return "«" + name + "» і так є лише в субстанах (" + LocState.LayerWhen(before, _loc) + ")." + (mark == true ? " Прибрати з " + word + " — Num0." : "");
            // A removal is pointless if the main layer already hides the piece at the start of
            // this state, so only a message is returned.
            if (there == false && !LocState.Shows(LocState.MainOf(before), state, 0)) return "«" + name + "» і так нема в стані «" + _loc.WordOf(state) + "» (" + LocState.MainWhen(main) + ").";
            // A null request on a step with no mark, but where the piece's "appears from" point is
            // this step, clears that point instead.
            if (there == null && mark == null && LocState.FromOf(before, state) == sub)
                return Change(nv, before, LocState.WithFrom(before, state, sub, false));
            if (there == null && mark == null) return "«" + name + "» не має позначки " + word + (LocState.HasAnyMark(before) ? ": її позначки — інших субстанів (" + LocState.LayerWhen(before, _loc) + "). Num. — скинути деталь повністю (без шару й позначок), Num* — повернути останню зміну." : ".");
            string after = LocState.WithMark(before, state, sub, there);
            string done = Change(nv, before, after);
            // Clearing a true mark can leave a piece with no marks and no main layer. It then
            // shows in every state, so the message warns about it.
            if (there == null && mark == true && !LocState.SubOnly(after) && LocState.MainOf(after).Length == 0) done += " Увага: тепер вона без шару — є в усіх станах.";
            return done;
        }
        /// <summary>
        /// Toggles the "appears from this step" point: if FromOf already equals sub it is switched
        /// off, otherwise set. This needs the piece to be visible at the start of the state and to
        /// be more than a sub-state-only piece.
        /// </summary>
        string SetFrom(ZNetView nv, int state, int sub)
        {
            if (nv == null || !nv.IsValid()) return LocParts.Layer(nv, "-");
            string name = Utils.GetPrefabName(nv.gameObject);
            string loc;
            Vector3 fp;
            string before = LocParts.Place(nv, out loc, out fp) && loc == _loc.Id ? LocParts.LayerAt(loc, name, fp) : null;
            if (before == null) return LocParts.Layer(nv, "-");
            if (LocState.SubOnly(before)) return "«" + name + "» і так є лише в субстанах (" + LocState.LayerWhen(before, _loc) + "). Num. — скинути, тоді Num3.";
            if (!LocState.Shows(LocState.MainOf(before), state, 0)) return "«" + name + "» нема в стані «" + _loc.WordOf(state) + "» (" + LocState.MainWhen(LocState.MainOf(before)) + "): спершу дай їй шар стану в режимі станів.";
            bool on = LocState.FromOf(before, state) == sub;
            return Change(nv, before, LocState.WithFrom(before, state, sub, !on));
        }
        /// <summary>
        /// Called only in game-mouse mode. Each branch returns, so at most one action happens per
        /// frame, in this order: step size, move or tilt, undo, reset, layer keys.
        /// </summary>
        void Keys(Player p)
        {
            if (Console.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus())) return;
            if (Input.GetKeyDown(KeyCode.KeypadDivide))
            {
                _fine = !_fine;
                p.Message(MessageHud.MessageType.Center, _fine ? "Крок: дрібний (5°, 1 см)" : "Крок: великий (15°, 5 см)");
                return;
            }
            // Нахил — навколо осей камери, спроєктованих на площину землі.
            float step = _fine ? 5f : 15f, rise = _fine ? 0.01f : 0.05f;
            Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : p.transform;
            // The camera forward is flattened onto the ground. When looking almost straight down
            // the flat vector nearly vanishes, so world forward is used instead. Right is up ×
            // forward.
            Vector3 fwd = cam.forward; fwd.y = 0f; fwd = fwd.sqrMagnitude > 0.001f ? fwd.normalized : Vector3.forward;
            Vector3 right = Vector3.Cross(Vector3.up, fwd);
            Quaternion turn = Quaternion.identity; Vector3 lift = Vector3.zero;
            bool reset = false; bool made = true;
            // Num4 and Num6 roll around the flattened forward axis. Num7 and Num9 pitch around the
            // right axis.
            if (Input.GetKeyDown(KeyCode.Keypad4)) turn = Quaternion.AngleAxis(step, fwd);
            else if (Input.GetKeyDown(KeyCode.Keypad6)) turn = Quaternion.AngleAxis(-step, fwd);
            else if (Input.GetKeyDown(KeyCode.Keypad7)) turn = Quaternion.AngleAxis(step, right);
            else if (Input.GetKeyDown(KeyCode.Keypad9)) turn = Quaternion.AngleAxis(-step, right);
            else if (Input.GetKeyDown(KeyCode.KeypadPlus)) lift = Vector3.up * rise;
            else if (Input.GetKeyDown(KeyCode.KeypadMinus)) lift = Vector3.down * rise;
            else if (Input.GetKeyDown(KeyCode.Keypad5)) reset = true;
            else made = false;
            // Moves act on the piece aimed at this frame, not on _target, and they are not
            // recorded for undo. A null message shows nothing.
            if (made)
            {
                ZNetView nv = LocParts.Aimed(p);
                string msg = LocParts.Nudge(nv, turn, lift, reset);
                if (msg != null) p.Message(MessageHud.MessageType.Center, msg);
                return;
            }
            if (Input.GetKeyDown(KeyCode.KeypadMultiply))
            {
                _note = Undo();
                if (_target != null) Look();
                LocPreview.Again();
                p.Message(MessageHud.MessageType.Center, _note);
                return;
            }
            if (Input.GetKeyDown(KeyCode.KeypadPeriod))
            {
                ZNetView nv = LocParts.Aimed(p);
                if (nv == null) { p.Message(MessageHud.MessageType.Center, "Приціл не на деталі."); return; }
                _target = nv;
                _note = Reset(nv);
                Look();
                LocPreview.Again();
                p.Message(MessageHud.MessageType.Center, _note);
                return;
            }
            int state;
            int sub = SubMode(out state);
            // In sub mode: Num1 sets the mark to true, Num2 sets it to false, Num3 toggles
            // "appears from", and Num0 sends a null mark. Num8 is ignored. In state mode a null
            // result from KeyLayer ignores the key.
            for (int i = 0; i < LayerKeys.Length; i++) if (Input.GetKeyDown(LayerKeys[i]))
            {
                bool? mark = null;
                bool from = false;
                string main = null;
                if (sub > 0)
                {
                    if (LayerKeys[i] == KeyCode.Keypad1) mark = true;   // є лише тут
                    else if (LayerKeys[i] == KeyCode.Keypad2) mark = false; // прибрати тут
                    else if (LayerKeys[i] == KeyCode.Keypad3) from = true; // «з’являється з цього і далі» — той самий Num3, що в режимі станів
                    else if (LayerKeys[i] != KeyCode.Keypad0) return;   // Num0 — як у початку
                }
                else if ((main = KeyLayer(i)) == null) return;
                ZNetView nv = LocParts.Aimed(p);
                if (nv == null) { p.Message(MessageHud.MessageType.Center, "Приціл не на деталі."); return; }
                _target = nv;
                _note = sub > 0 ? (from ? SetFrom(nv, state, sub) : SetMark(nv, state, sub, mark)) : SetMain(nv, main);
                Look();
                LocPreview.Again();
                p.Message(MessageHud.MessageType.Center, _note);
                return;
            }
        }
        /// <summary>
        /// Requires _target to be non-null. The layer is cached as null unless the piece lies in
        /// the current location, which is what greys out the section 3 buttons in Draw.
        /// </summary>
        void Look()
        {
            _targetName = Utils.GetPrefabName(_target.gameObject);
            string loc;
            Vector3 fp;
            _targetLayer = LocParts.Place(_target, out loc, out fp) && _loc != null && loc == _loc.Id ? LocParts.LayerAt(loc, _targetName, fp) : null;
        }

        /// <summary>
        /// Runs after every Update, so the cursor stays free and visible while the window owns the
        /// mouse, even if the game locks it in the same frame.
        /// </summary>
        void LateUpdate()
        {
            if (!Wants) return;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        /// <summary>
        /// Styles are created lazily here because GUI.skin can only be used inside OnGUI.
        /// </summary>
        void OnGUI()
        {
            if (_win == null || _bg == null)
            {
                _bg = Plugin.Solid(new Color(0.07f, 0.07f, 0.09f, 0.95f));
                _win = new GUIStyle(GUI.skin.window);
                _win.normal.background = _bg; _win.onNormal.background = _bg; _win.focused.background = _bg; _win.onFocused.background = _bg;
                _win.normal.textColor = new Color(1f, 0.83f, 0.30f); _win.onNormal.textColor = _win.normal.textColor;
                _win.fontSize = 15; _win.padding = new RectOffset(12, 12, 28, 12);
                _head = new GUIStyle(GUI.skin.label); _head.fontSize = 15; _head.fontStyle = FontStyle.Bold; _head.normal.textColor = new Color(1f, 0.83f, 0.30f);
                _hint = new GUIStyle(GUI.skin.label); _hint.wordWrap = true; _hint.normal.textColor = new Color(0.70f, 0.70f, 0.72f);
                _warn = new GUIStyle(GUI.skin.label); _warn.wordWrap = true; _warn.normal.textColor = new Color(1f, 0.55f, 0.45f);
                _on = new GUIStyle(GUI.skin.button); _on.fontStyle = FontStyle.Bold; _on.normal.textColor = new Color(1f, 0.83f, 0.30f);
                _step = new GUIStyle(GUI.skin.box); _step.wordWrap = true; _step.alignment = TextAnchor.UpperLeft; _step.fontSize = 14;
                _step.padding = new RectOffset(8, 8, 6, 6); _step.normal.textColor = new Color(0.55f, 1f, 0.60f);
            }
            GUI.color = Color.white;
            GUI.backgroundColor = Color.white;
            if (!MouseHere) Crosshair();
            // Height is capped at 760 or the screen height minus 40. The x position keeps the
            // whole window on screen, and y leaves at least 60 px. For example, a screen 1920 wide
            // allows x from 0 to 1300.
            _rect.height = Mathf.Min(760f, Screen.height - 40f);
            _rect.x = Mathf.Clamp(_rect.x, 0, Mathf.Max(0, Screen.width - _rect.width));
            _rect.y = Mathf.Clamp(_rect.y, 0, Mathf.Max(0, Screen.height - 60f));
            // The fixed number is the IMGUI window id. Draw fills the window, and the returned
            // rect keeps any drag.
            _rect = GUI.Window(1381451841, _rect, Draw, "Локації сюжету: " + (_loc != null ? _loc.Title : ""), _win);
        }

        // Підказка під центром екрана, коли мишка в грі: деталь під прицілом і клавіші.
        void Crosshair()
        {
            // A black copy is drawn 1 px offset with colour tags removed, because those tags would
            // override the black. The white label is then drawn over it as a shadowed hint.
            if (_aim == null) { _aim = new GUIStyle(GUI.skin.label); _aim.fontSize = 16; _aim.alignment = TextAnchor.UpperCenter; _aim.richText = true; _aim.normal.textColor = Color.white; }
            string name = _targetName.Length == 0 ? "Наведи приціл на деталь" : _targetLayer == null ? _targetName + " — не частина «" + (_loc != null ? _loc.Title : "") + "»" : "<b>" + _targetName + "</b> є тут:   " + Where(_targetLayer);
            string what = "<color=#ffd34d>" + ModeText() + "</color>\n" + KeysText() + "\nNum. — скинути деталь (є завжди) · Num* — повернути останнє · Shift+F10 — вікно\n<size=13>Num4/6 — нахил ліво/право · Num7/9 — від себе/до себе · Num+/− — вище/нижче · Num5 — рівно · Num/ — крок " + (_fine ? "дрібний" : "великий") + "</size>";
            // A box 1100 px wide and 140 px tall, centred horizontally and starting 30 px below
            // the screen centre, just under the crosshair.
            Rect r = new Rect(Screen.width / 2f - 550f, Screen.height / 2f + 30f, 1100f, 140f);
            GUI.color = new Color(0f, 0f, 0f, 0.8f);
            GUI.Label(new Rect(r.x + 1f, r.y + 1f, r.width, r.height), System.Text.RegularExpressions.Regex.Replace(name + "\n" + what, "</?color[^>]*>", ""), _aim);
            GUI.color = Color.white;
            GUI.Label(r, name + "\n" + what, _aim);
        }

        // Що натиснути наступним — той самий порядок, що в розділах, щоб ярлик на панелі вів просто в перший.
        string _nextText = "";
        /// <summary>
        /// Picks the first unfinished step. With no frame here, the hint is to find it if the frame
        /// exists in another world or a blueprint file exists, else to place a new frame. With no
        /// file, the hint is to build and save. With a file but no shape in the mod, and finally
        /// when already shipped, it gives the matching advice. Draw calls this at most once a
        /// second, because it touches the file system.
        /// </summary>
        string Next(bool framed)
        {
            if (!framed) return BlueprintFrame.WorldOf(_loc.Id).Length > 0 || File.Exists(Blueprint.FileOf(_loc.Id))
                    ? "стань посеред уже збудованої «" + _loc.Title + "» і натисни «Знайти рамку в будівлі» (розділ 1)."
                    : "стань посередині місця, де будуватимеш «" + _loc.Title + "», і натисни «Нова рамка тут» (розділ 1, двічі).";
            if (!File.Exists(Blueprint.FileOf(_loc.Id))) return "будуй «" + _loc.Title + "» молотом. Що має бути лише в одному стані — познач (розділ 3). Тоді «Зберегти» (розділ 4).";
            if (!_loc.Shape()) return "креслення збережене. Скажи Claude вкласти його в мод — тоді «" + _loc.Title + "» з'являтиметься у світах. Змінюєш далі — просто зберігай знову.";
            return "«" + _loc.Title + "» уже в моді. Змінив будівлю — збережи знову (розділ 4) і скажи Claude оновити мод. Перевірити у світі — розділ 5.";
        }

        /// <summary>
        /// Runs for every IMGUI event, so expensive lookups below are throttled or cached by key.
        /// </summary>
        void Draw(int id)
        {
            Player me = Player.m_localPlayer;
            if (me == null) return;
            // Стару будівлю списки не попереджають: _loc указував би мовчки на іншу або на нікого — і кнопки правили б чужу.
            if (_loc == null || !Locs.All.Contains(_loc)) _loc = (_loc != null ? Locs.Get(_loc.Id) : null) ?? (Locs.All.Count > 0 ? Locs.All[0] : null);
            // If the location list changed, _loc is looked up again by Id, or falls back to the
            // first location, so the window never edits a stale Loc object.
            string id2 = _loc.Id;
            string t = _loc.Title;
            GUILayout.Label(MouseHere ? "Мишка: ВІКНО. Shift+F10 — віддати мишку грі (ходити, цілитись у деталь)." : "Мишка: ГРА. Наведи приціл на деталь. Shift+F10 — назад до вікна.", _hint);

            GUILayout.Label("Локація, з якою працюєш (усе нижче — про неї):", _head);
            GUILayout.BeginHorizontal();
            foreach (Loc l in Locs.All)
            {
                string l0 = l.Title;
                GUIStyle st2 = l == _loc ? _on : GUI.skin.button;
                // Switching location resets the preview to "as is" for the new one, disarms the
                // new-frame confirmation, and recomputes the target's layer against the new
                // location.
                if (GUILayout.Button(l0, st2, GUILayout.Height(26f)) && l != _loc) { _loc = l; LocPreview.Set(l, 0, 0); _confirmHere = false; _note = ""; if (_target != null) Look(); }
            }
            if (GUILayout.Button(_adding ? "× Скасувати" : "+ Нова локація", GUILayout.Height(26f), GUILayout.Width(130f))) _adding = !_adding;
            GUILayout.EndHorizontal();
            if (_adding)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label("Креслення (латиницею):", GUILayout.Width(160f));
                _newId = GUILayout.TextField(_newId, 32, GUILayout.Width(140f));
                GUILayout.Label("Назва:", GUILayout.Width(50f));
                _newName = GUILayout.TextField(_newName, 48);
                GUILayout.EndHorizontal();
                GUILayout.Label("Нова локація стане поруч Зали (60–250 м, Луки), з одним станом. Правила — у " + Locs.AuthorFile + ".", _hint);
                if (GUILayout.Button("Додати", GUILayout.Height(26f)))
                {
                    // The id is trimmed both when adding and when looking it up. Success is judged
                    // by whether a location with that id now exists, and only then is it selected
                    // and the preview reset.
                    _note = Locs.Add(_newId.Trim(), _newName);
                    Loc l = Locs.Get(_newId.Trim());
                    if (l != null) { _loc = l; _adding = false; _newId = _newName = ""; LocPreview.Set(l, 0, 0); return; }
                }
            }

            bool framed = BlueprintFrame.Get(id2, out Vector3 spot, out Quaternion rot);
            // The hint is refreshed once per second of unscaled time, or at once when the location
            // changes.
            if (Time.unscaledTime > _nextAt || _nextFor != _loc) { _nextText = Next(framed); _nextAt = Time.unscaledTime + 1f; _nextFor = _loc; }
            GUILayout.Label("Що далі: " + _nextText, _step);
            _scroll = GUILayout.BeginScrollView(_scroll);
            GUILayout.Label("1 · Рамка", _head);
            if (framed) GUILayout.Label("Закріплена в цьому світі: " + Mathf.RoundToInt(Vector3.Distance(me.transform.position, spot)) + " м від тебе. Кожне збереження йде в ній, хоч би де ти стояв — деталі, шари й копії в світах гравців не зсуваються.", _hint);
            else
            {
                // WorldOf is also throttled to once per second per location id, using Time.time.
                if (Time.time >= _worldOfAt || _worldOfFor != id2) { _worldOfAt = Time.time + 1f; _worldOfFor = id2; _worldOf = BlueprintFrame.WorldOf(id2); }
                string other = _worldOf;
                GUILayout.Label(other.Length > 0 ? "Закріплена в іншому світі («" + other + "»). Тут — лише знайти її в будівлі." : "Ще не закріплена. Уже зберігав — стань посеред будівлі й натисни «Знайти»: мод сам знайде, як її було збережено. Нова будівля — стань посередині й «Нова рамка тут».", _warn);
                GUILayout.BeginHorizontal();
                if (GUILayout.Button("Знайти рамку в будівлі", GUILayout.Height(28f))) { _note = Blueprint.Frame(me, id2, "find"); _confirmHere = false; if (_target != null) Look(); }
                // Two-click confirmation: the first press only arms it, the second places the
                // frame. Switching location or pressing "find" disarms it.
                if (GUILayout.Button(_confirmHere ? "Точно нова? Натисни ще раз" : "Нова рамка тут (лише нова будівля!)", GUILayout.Height(28f)))
                {
                    if (!_confirmHere) _confirmHere = true;
                    else { _confirmHere = false; _note = Blueprint.Frame(me, id2, "here"); if (_target != null) Look(); }
                }
                GUILayout.EndHorizontal();
            }

            // ---- 2 · Вигляд: ТІЛЬКИ В ТЕБЕ, сервер нічого не знає — перевірити креслення, не вибудувавши будівлю кінець-кінцем. ----
            GUILayout.Space(10f);
            GUILayout.Label("2 · Подивитись стан (лише в тебе)", _head);
            GUILayout.Label("Твоя будівля малюється так, як виглядатиме в цьому стані. У світі нічого не змінюється; «Як є» (чи закрите вікно) повертає все.", _hint);
            // Without a frame the preview buttons are disabled, since there is nothing to draw the
            // preview against.
            GUI.enabled = framed;
            GUILayout.BeginHorizontal();
            bool ours = LocPreview.Of == _loc;
            // "As is" is highlighted both when the preview belongs to another location and when it
            // shows state 0.
            if (GUILayout.Button("Як є", (!ours || LocPreview.State == 0) ? _on : GUI.skin.button, GUILayout.Height(28f))) _note = LocPreview.Set(_loc, 0, 0);
            for (int i = 1; i <= _loc.Last; i++) if (GUILayout.Button(i + " · " + _loc.WordOf(i), (ours && LocPreview.State == i) ? _on : GUI.skin.button, GUILayout.Height(28f))) _note = LocPreview.Set(_loc, i, 0);
            GUILayout.EndHorizontal();
            // The row of sub-state steps appears only while one of this location's states is being
            // previewed.
            int subMode = SubMode(out int previewed);
            if (previewed > 0)
            {
                GUILayout.Label("Стан «" + _loc.WordOf(previewed) + "» іде кроками: «початок» — поки нічого не сталося, далі субстани по черзі. Вибери крок — і нижче правиш лише його.", _hint);
                GUILayout.BeginHorizontal();
                if (GUILayout.Button(previewed + ".0 · початок", subMode == 0 ? _on : GUI.skin.button, GUILayout.Height(26f))) _note = LocPreview.Set(_loc, previewed, 0);
                for (int k = 1; k <= _loc.SubsOf(previewed); k++) if (GUILayout.Button(previewed + "." + k + " · " + _loc.SubWord(previewed, k), subMode == k ? _on : GUI.skin.button, GUILayout.Height(26f))) _note = LocPreview.Set(_loc, previewed, k);
                if (GUILayout.Button(_addingSub ? "× Скасувати" : "+ Субстан", GUILayout.Height(26f), GUILayout.Width(110f))) _addingSub = !_addingSub;
                GUILayout.EndHorizontal();
                if (_addingSub)
                {
                    GUILayout.BeginHorizontal();
                    GUILayout.Label("Назва " + previewed + "." + (_loc.SubsOf(previewed) + 1) + ":", GUILayout.Width(90f));
                    _newSub = GUILayout.TextField(_newSub, 40);
                    if (GUILayout.Button("Додати", GUILayout.Width(90f)))
                    {
                        // Adding succeeds only if the fresh Loc from Locs.Get has more sub-states
                        // than before. The window then adopts that object and previews the new
                        // last step.
                        int was = _loc.SubsOf(previewed);
                        _note = Locs.AddSub(_loc, previewed, _newSub);
                        Loc l = Locs.Get(id2);
                        if (l != null && l.SubsOf(previewed) > was) { _loc = l; _addingSub = false; _newSub = ""; _note = _note + "\n" + LocPreview.Set(_loc, previewed, _loc.SubsOf(previewed)); }
                    }
                    GUILayout.EndHorizontal();
                }
            }
            GUI.enabled = true;

            GUILayout.Space(10f);
            GUILayout.Label("3 · Деталь", _head);
            GUILayout.Label(ModeText() + ".", _step);
            GUILayout.Label("Shift+F10 (мишка в гру) → приціл на деталь → клавіша: " + KeysText() + ". Num. — скинути деталь (є завжди). Num* — повернути останнє. Або кнопками нижче.", _hint);
            if (_rich == null) { _rich = new GUIStyle(_hint); _rich.richText = true; _rich.normal.textColor = Color.white; }
            if (_targetName.Length == 0) GUILayout.Label("Деталь під прицілом: ще жодної.", _hint);
            else if (_targetLayer == null) GUILayout.Label("«" + _targetName + "» — не частина «" + t + "» (поза її рамкою, чи ближче до рамки іншої локації, чи далі " + Mathf.RoundToInt(60f) + " м).", _warn);
            else GUILayout.Label("«" + _targetName + "» є тут:  " + Where(_targetLayer), _rich);

            // Edit buttons work only on an aimed piece that belongs to this location.
            GUI.enabled = _target != null && _targetLayer != null;
            GUILayout.BeginHorizontal();
            // Cache key built from location, previewed state.step and LocParts.Version. The
            // CountIf scans run only when it changes, for example "id 2.1 version", and _countText
            // is reused otherwise.
            string key = id2 + " " + previewed + "." + subMode + " " + LocParts.Version;
            bool fresh = key != _countKey;
            List<string> parts = new List<string>();
            if (subMode > 0)
            {
                bool? mark = _targetLayer == null ? (bool?)null : LocState.MarkFor(_targetLayer, previewed, subMode);
                if (GUILayout.Button("є лише тут", mark == true ? _on : GUI.skin.button, GUILayout.Height(28f))) { _note = SetMark(_target, previewed, subMode, true); Look(); LocPreview.Again(); }
                bool born = _targetLayer != null && LocState.FromOf(_targetLayer, previewed) == subMode;
                if (GUILayout.Button("з'являється звідси", born ? _on : GUI.skin.button, GUILayout.Height(28f))) { _note = SetFrom(_target, previewed, subMode); Look(); LocPreview.Again(); }
                if (GUILayout.Button("прибрати тут", mark == false ? _on : GUI.skin.button, GUILayout.Height(28f))) { _note = SetMark(_target, previewed, subMode, false); Look(); LocPreview.Again(); }
                if (GUILayout.Button("як у початку", GUILayout.Height(28f))) { _note = SetMark(_target, previewed, subMode, null); Look(); LocPreview.Again(); }
                // Marker tokens for this step. The counts below match pieces whose layer contains
                // each token.
                string plus = LocState.Mark(true, previewed, subMode), minus = LocState.Mark(false, previewed, subMode);
                if (fresh) parts.Add("з'являються тут — " + LocParts.CountIf(id2, n => LocState.HasMark(n, plus)));
                if (fresh) parts.Add("зникають тут — " + LocParts.CountIf(id2, n => LocState.HasMark(n, minus)));
                string from = LocState.From(previewed, subMode);
                if (fresh) parts.Add("з'являються звідси — " + LocParts.CountIf(id2, n => LocState.HasMark(n, from)));
            }
            else
            {
                List<string> pickd = new List<string>();
                List<string> words = new List<string>();
                // Locations with three or more states get the fixed five choices. Smaller ones get
                // "only s" for every state, "from s" for states 2 to Last−1, and "-". For example,
                // Last = 2 gives only1, only2 and "no layer", while Last = 1 gives only1 and "no
                // layer".
                if (_loc.Last >= 3)
                {
                    pickd.AddRange(new[] { "ruin", "repaired", "lived", "fixed", "-" });
                    words.AddRange(new[] { "закинута", "з відремонт.", "з обжитої", "лише відремонт.", "без шару" });
                }
                else
                {
                    for (int s = 1; s <= _loc.Last; s++) { pickd.Add("only" + s); words.Add("лише " + s + " · " + _loc.WordOf(s)); }
                    for (int s = 2; s <= _loc.Last; s++) if (s != _loc.Last) { pickd.Add("from" + s); words.Add("з " + s + " і далі"); }
                    pickd.Add("-"); words.Add("без шару");
                }
                string here = _targetLayer != null ? LocState.MainOf(_targetLayer) : null;
                // "-" highlights when the main layer is empty, because the empty string is how a
                // missing layer is stored.
                for (int i = 0; i < pickd.Count; i++) { string w = words[i]; if (GUILayout.Button(w, here == (pickd[i] == "-" ? "" : pickd[i]) ? _on : GUI.skin.button, GUILayout.Height(28f))) { _note = SetMain(_target, pickd[i]); Look(); LocPreview.Again(); } }
                // The layer is copied to a local first so that each counting lambda keeps its own
                // value.
                for (int i = 0; i < pickd.Count; i++) if (pickd[i] != "-") { string want = pickd[i]; if (fresh) parts.Add(words[i] + " — " + LocParts.CountIf(id2, n => LocState.MainOf(n) == want)); }
                if (fresh) parts.Add("лише в субстанах — " + LocParts.CountIf(id2, LocState.SubOnly));
            }
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            // Reset is offered only when the piece actually has a layer or marks, that is, a
            // non-empty string.
            GUI.enabled = _target != null && !string.IsNullOrEmpty(_targetLayer);
            if (GUILayout.Button("Скинути деталь повністю (Num.)", GUILayout.Height(26f))) { _note = Reset(_target); Look(); LocPreview.Again(); }
            GUI.enabled = _undo.Count > 0;
            if (GUILayout.Button("↶ Повернути (Num*) · кроків: " + _undo.Count, GUILayout.Height(26f))) { _note = Undo(); if (_target != null) Look(); LocPreview.Again(); }
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            // The key is stored only after the parts list has been filled in this pass.
            if (fresh) { _countKey = key; _countText = "У шарах: " + string.Join(", ", parts.ToArray()) + "."; }
            GUILayout.Label(_countText, _hint);

            GUILayout.Space(10f);
            GUILayout.Label("4 · Зберегти «" + t + "»", _head);
            GUILayout.BeginHorizontal();
            GUILayout.Label("Радіус: " + Mathf.RoundToInt(_radius) + " м", GUILayout.Width(110f));
            // Rounded to whole metres within 10–60.
            _radius = Mathf.Round(GUILayout.HorizontalSlider(_radius, 10f, 60f, GUILayout.Width(280f)));
            GUILayout.EndHorizontal();
            GUILayout.Label(framed ? "Коло — від середини рамки. Стара версія лишиться в " + id2 + ".txt.bak." : "Рамки ще нема: збереження спершу знайде її в будівлі (або закріпить, якщо креслення нове).", _hint);
            if (GUILayout.Button("Зберегти «" + id2 + "»", GUILayout.Height(30f))) _note = Blueprint.Save(me, id2, _radius, false);

            GUILayout.Space(10f);
            GUILayout.Label("5 · «" + t + "», яку мод сам поставив у цьому світі", _head);
            if (!_loc.Built) GUILayout.Label(_loc.Shape() ? "У цьому світі її ще нема (з'явиться, коли хтось підійде; raven blueprint hall — де)." : "У цій збірці ще нема її креслення: збережи, і я вкладу його в мод.", _hint);
            else
            {
                // Reports a change waiting to happen behind closed doors: its target state and
                // step, and whether it applies from outside.
                bool pending = LocState.Pending(_loc, out int at, out int atSub, out bool atOut);
                int now = LocState.StateOf(_loc), sub = LocState.SubOf(_loc);
                GUILayout.Label("Зараз: " + _loc.WordOf(now, sub) + (pending ? " · чекає за кадром: " + _loc.WordOf(at, atSub) + (atOut ? " (ззовні)" : " (всередині)") + ", двері зачинені" : ""), _hint);
                GUILayout.BeginHorizontal();
                GUILayout.Label("Міняти:", GUILayout.Width(60f));
                if (GUILayout.Button("одразу", !_behind ? _on : GUI.skin.button, GUILayout.Width(90f))) _behind = false;
                if (GUILayout.Button("за кадром", _behind ? _on : GUI.skin.button, GUILayout.Width(110f))) _behind = true;
                GUILayout.EndHorizontal();
                for (int s = 1; s <= _loc.Last; s++)
                {
                    GUILayout.BeginHorizontal();
                    for (int k = 0; k <= _loc.SubsOf(s); k++)
                    {
                        string w = k == 0 ? s + " · " + _loc.WordOf(s) : s + "." + k + " · " + _loc.SubWord(s, k);
                        if (GUILayout.Button(w, now == s && sub == k ? _on : GUI.skin.button, GUILayout.Height(24f)))
                        {
                            string which = k > 0 ? s + "." + k : s.ToString();
                            // "Behind the scenes" sends "out" only for locations with three or
                            // more states when moving from below state 2 to state 2 or higher, and
                            // "in" otherwise. which is "s.k" for a sub-state or just "s".
                            _note = _behind
                                ? LocState.Cmd(_loc, "blueprint", "state", which, _loc.Last >= 3 && s >= 2 && now < 2 ? "out" : "in")
                                : LocState.Cmd(_loc, "blueprint", "state", which);
                        }
                    }
                    GUILayout.EndHorizontal();
                }
                GUI.enabled = pending;
                // Cancelling is enabled only while a change is pending.
                if (GUILayout.Button("Скасувати зміну, що чекає")) _note = LocState.Cmd(_loc, "blueprint", "state", "cancel");
                GUI.enabled = true;
                GUILayout.BeginHorizontal();
                if (GUILayout.Button("Вогнище: " + LocHearth.WordOf(LocHearth.LevelOf(_loc)) + " (далі)")) _note = LocState.Cmd(_loc, "blueprint", "state", "fire");
                if (GUILayout.Button(LocState.GateOpenOf(_loc) ? "Великі двері: відімкнені (замкнути)" : "Великі двері: замкнені (відімкнути)")) _note = LocState.Cmd(_loc, "blueprint", "state", "gate");
                GUILayout.EndHorizontal();
                string rebuildLabel = _confirmRebuild ? "Точно? Її деталі зникнуть і постануть з нового креслення — натисни ще раз" : "Перебудувати з креслення цієї збірки";
                if (GUILayout.Button(rebuildLabel, GUILayout.Height(26f)))
                {
                    // Same two-click arming as the new-frame button. The second click asks for a
                    // rebuild from the packaged blueprint.
                    if (!_confirmRebuild) _confirmRebuild = true;
                    else { _confirmRebuild = false; _loc.AskRebuild(); _note = _loc.Title + ": прошу сервер перебудувати…"; }
                }
            }
            GUILayout.EndScrollView();
            if (_note.Length > 0) GUILayout.Label(_note, _hint);

            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            string close = "Закрити";
            // Closing goes through Close, which also restores the event system and the preview.
            if (GUILayout.Button(close, GUILayout.Width(120f))) Close();
            GUILayout.EndHorizontal();
            // Only the top 26 px strip across the window drags it, so the buttons and sliders keep
            // their clicks.
            GUI.DragWindow(new Rect(0f, 0f, 10000f, 26f));
        }
        /// <summary>
        /// Confirmation flags for the two-step buttons, the sub-state name field toggle, and the
        /// immediate versus behind-the-scenes choice in section 5.
        /// </summary>
        bool _confirmHere, _confirmRebuild, _addingSub, _behind;
        /// <summary>
        /// Time and location for which _nextText was last computed.
        /// </summary>
        float _nextAt;
        Loc _nextFor;
        /// <summary>
        /// Fine or coarse step for the numpad moves, toggled by Num/.
        /// </summary>
        bool _fine;
        /// <summary>
        /// _countKey starts null, so the first Draw always computes counts.
        /// </summary>
        string _countKey, _worldOfFor;
        float _worldOfAt;
        string _newId = "", _newName = "", _newSub = "", _countText = "", _worldOf = "";
        ZNetView _target;
        Loc _loc;
        bool _adding;

        /// <summary>
        /// One undo record: the piece and the layer string it had before the change.
        /// </summary>
        struct Was { internal ZNetView Nv; internal string Layer; }
    }
}
