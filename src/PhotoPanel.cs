/*
 * Runs a panel for photographing models. Body draws a file list, a live camera view, and the
 * camera, light and save controls, while LateUpdate renders every frame. Picking a file loads the
 * model, creates one PhotoStudio and WsView on a free layer the first time, and copies the stored
 * PhotoSet into an editable _set, so _saved changes only after a successful save or a removal.
 * Every setting change goes through Changed. LateUpdate rebuilds the preview icon only after the
 * model is measured and edits pause. Opened and Closed toggle the component, and Closed or
 * destruction releases the studio, view and preview texture.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace WeldaVex
{
    // Фото моделей: зліва список файлів Майстерні, по центру живий кадр,
    // праворуч налаштування камери й світла та збереження фото.
    internal class PhotoPanel : MonoBehaviour
    {
        // ---------- вигляд ----------
        static readonly string[] Tabs = { "Усі", "Для ворона", "Будується", "Предмети", "Інше" };
        /// <summary>
        /// BgNames and Bgs are parallel arrays indexed by _bg. The chosen colour goes only to Shoot
        /// for the live view, never to Clean, so saved photos don't carry it.
        /// </summary>
        static readonly string[] BgNames = { "темне", "світле", "зелене" };
        static readonly Color[] Bgs =
        {
            new Color(0.17f, 0.15f, 0.13f), // темне
            new Color(0.78f, 0.76f, 0.72f), // світле
            new Color(0.20f, 0.45f, 0.25f)  // зелене
        };

        List<string> _files = new List<string>();
        /// <summary>
        /// Maps a file path to its photo key, so the list doesn't load every model on each GUI
        /// pass. It is emptied whenever the list is reread.
        /// </summary>
        readonly Dictionary<string, string> _keys = new Dictionary<string, string>();
        GUIStyle _on, _small, _head, _rowL;
        Texture2D _slot, _light, _frame;

        // ---------- стан ----------
        int _tab;
        Vector2 _listScroll, _setScroll;
        string _file;            // файл обраної моделі
        string _key = "";        // ключ фото: photos/<ключ>.png
        WsModel _m;
        PhotoSet _set = new PhotoSet();
        PhotoSet _saved = new PhotoSet();
        string _note = "";

        PhotoStudio _studio;
        WsView _view;
        /// <summary>
        /// Frames left before the studio measures the model after a pick. 0 means measured, and
        /// previews may be built.
        /// </summary>
        int _measureIn;
        Texture2D _result;   // те, що вже зібрано з PhotoStudio.Clean — показ, не RT
        /// <summary>
        /// Out-value of the last Clean used for the preview. Below 131 the panel warns that almost
        /// nothing is visible.
        /// </summary>
        int _solid;
        /// <summary>
        /// _changed and _changedAt debounce edits: the preview is rebuilt only once 0.15 s of
        /// unscaled time pass without another Changed call.
        /// </summary>
        bool _changed;
        float _changedAt;
        int _bg;

        /// <summary>
        /// Where the last press inside the picture landed. It is reset to (-1,-1) on release, so a
        /// drag acts only while its press lies inside the picture.
        /// </summary>
        Vector2 _downAt;

        internal void Opened()
        {
            enabled = true;
            ReadList();
            // Reopening returns to the previous model if its file still exists. Otherwise the note
            // tells where photos go.
            if (_file != null && File.Exists(_file)) Pick(_file);
            else _note = "Вибери модель зліва. Фото лягають у " + IconPhotos.Dir;
        }

        internal void Closed()
        {
            enabled = false;
            Drop();
        }

        void OnDestroy() { Drop(); }

        /// <summary>
        /// Releases the view, the studio and the preview texture, nulling each. A later Pick then
        /// builds a fresh studio, and a repeated call does nothing.
        /// </summary>
        void Drop()
        {
            if (_view != null) _view.Clear();
            _view = null;
            if (_studio != null) _studio.Dispose();
            _studio = null;
            if (_result != null) Object.Destroy(_result);
            _result = null;
        }

        // ---------- список ----------
        void ReadList()
        {
            _files = WsFiles.List();
            // Keys are dropped with the old list, so they are recomputed from freshly loaded
            // files.
            _keys.Clear();
        }

        string KeyOfFile(string f)
        {
            if (_keys.TryGetValue(f, out string k)) return k;
            var m = WsFiles.Load(f);
            // An unreadable file caches an empty key, so it isn't reloaded on every GUI pass until
            // the list is reread.
            k = m != null ? IconPhotos.KeyOf(m) : "";
            _keys[f] = k;
            return k;
        }

        /// <summary>
        /// Tab 0, like any unknown index, accepts everything. Tab 4 takes whatever the three named
        /// tabs reject, including an empty use.
        /// </summary>
        static bool InTab(int tab, string use)
        {
            switch (tab)
            {
                case 1: return use == "gear";
                case 2: return use == "perch" || use == "station";
                case 3: return use == "item";
                case 4: return use != "gear" && use != "perch" && use != "station" && use != "item";
                default: return true;
            }
        }

        // ---------- обрати модель ----------
        void Pick(string file)
        {
            var m = WsFiles.Load(file);
            if (m == null) { _note = "Не вдалося прочитати " + Path.GetFileName(file); return; }
            // The studio and view are built once, on the first readable pick, and then reused. If
            // no layer is free, nothing is created and the pick stops before any selection state
            // changes.
            if (_studio == null)
            {
                int layer = RavenFx.FreeLayer();
                if (layer < 0) { _note = "Немає вільного шару для фото."; return; }
                _studio = new PhotoStudio("RavenWatch_PhotoStudio", new Vector3(0f, 9800f, 0f), layer);
                _view = new WsView(_studio.Subject, layer, false);
            }
            // Clearing before Sync keeps parts of the previous model out of the studio.
            _view.Clear();

            _file = file;
            _m = m;
            _key = IconPhotos.KeyOf(m);
            _keys[file] = _key;
            _view.Sync(m);
            _studio.Prepare();
            _measureIn = 2; // міряти через два кадри
            _saved = IconPhotos.SettingsOf(_key);
            // Edits go to a clone, so "Як було" can restore _saved, and the stored settings stay
            // untouched until a save.
            _set = _saved.Clone();
            Changed();
            _note = m.Name + " → photos/" + _key + ".png"
                + (IconPhotos.HasOwn(_key) ? " (є фото, знято цими налаштуваннями)" : " (фото ще нема)");
        }

        void Changed() { _changed = true; _changedAt = Time.unscaledTime; }

        // ---------- зйомка ----------
        void LateUpdate()
        {
            // Nothing renders until a model is picked. After a pick, _measureIn drops by one per
            // frame. When it reaches zero the model is prepared and measured again, and a preview
            // rebuild is requested.
            if (_studio == null || _m == null) return;
            // після Sync чекаємо кадри, потім готуємо й міряємо модель
            if (_measureIn > 0 && --_measureIn == 0)
            {
                _studio.Prepare();
                if (!_studio.Measure()) _note = _m.Name + ": нічого не видно (деталей нема в грі?)";
                Changed();
            }
            // The rebuild waits for the measurement and for 0.15 s without edits, so dragging
            // doesn't run Clean every frame.
            if (_changed && _measureIn == 0 && Time.unscaledTime - _changedAt > 0.15f)
            {
                _changed = false;
                var px = _studio.Clean(_set, out _solid);
                // The previous preview texture is destroyed before it is replaced, so textures
                // don't pile up.
                if (_result != null) Object.Destroy(_result);
                _result = IconPhotos.Finish(px, _set.Trim);
            }
            // Aim and Shoot run every frame, so the live view follows _set at once, apart from the
            // debounced icon.
            _studio.Aim(_set);
            _studio.Shoot(_set, Bgs[_bg]);
        }

        // ---------- стилі ----------
        void Styles()
        {
            // Styles use GUI.skin, which Unity exposes only during OnGUI, so they are built lazily
            // from Body and only once.
            if (_on != null && _slot != null) return;
            _on = new GUIStyle(GUI.skin.button) { fontStyle = FontStyle.Bold };
            _on.normal.textColor = new Color(1f, 0.83f, 0.3f);
            _small = new GUIStyle(GUI.skin.label) { fontSize = 11, wordWrap = true, richText = true };
            _head = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, richText = true };
            _head.normal.textColor = new Color(0.95f, 0.82f, 0.55f);
            _rowL = new GUIStyle(GUI.skin.button)
                { alignment = TextAnchor.MiddleLeft, richText = true, fontSize = 12, wordWrap = false, clipping = TextClipping.Clip };
            _slot = Plugin.Solid(new Color(0.20f, 0.17f, 0.14f));
            _light = Plugin.Solid(new Color(0.85f, 0.83f, 0.78f));
            _frame = Plugin.Solid(new Color(0.75f, 0.60f, 0.30f));
        }

        internal void Body(float h)
        {
            Styles();
            GUILayout.BeginHorizontal();
            GUILayout.Label("<b>Фото моделей</b>", _head, GUILayout.Width(150));
            GUILayout.Label("<color=#C8C8C8>" + _note + "</color>", _small, GUILayout.Height(28));
            GUILayout.EndHorizontal();
            // 34 px go to the header row. The rest is the height of the three columns.
            h -= 34f;

            GUILayout.BeginHorizontal();
            GUILayout.BeginVertical(GUILayout.Width(280), GUILayout.Height(h));
            List(h);
            GUILayout.EndVertical();
            GUILayout.BeginVertical(GUILayout.Width(500), GUILayout.Height(h));
            // The picture side is h minus 110 for the controls below it, clamped to 240..490. For
            // example, h 500 gives 390, and h 700 gives 490.
            Picture(Mathf.Clamp(h - 110f, 240f, 490f));
            GUILayout.EndVertical();
            GUILayout.BeginVertical(GUILayout.Height(h));
            _setScroll = GUILayout.BeginScrollView(_setScroll);
            Settings();
            GUILayout.EndScrollView();
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
        }

        // ---------- ліворуч: список ----------
        void List(float h)
        {
            GUILayout.Label("Мої моделі (Майстерня)", _head);
            GUILayout.BeginHorizontal();
            for (int i = 0; i < Tabs.Length; i++)
                if (GUILayout.Button(Tabs[i], i == _tab ? _on : GUI.skin.button, GUILayout.ExpandWidth(false))) _tab = i;
            GUILayout.EndHorizontal();
            // The list leaves 90 px for the heading, tabs and footer, and is never shorter than
            // 100.
            _listScroll = GUILayout.BeginScrollView(_listScroll, GUILayout.Height(Mathf.Max(100, h - 90)));
            foreach (string f in _files)
            {
                string use = WsFiles.UseOf(f);
                if (!InTab(_tab, use)) continue;
                bool has = IconPhotos.HasOwn(KeyOfFile(f));
                string row = (has ? "<color=#7CD67C>● </color>" : "<color=#777777>○ </color>")
                             + Path.GetFileNameWithoutExtension(f) + (use.Length > 0 ? "  <color=#9A9A9A>" + use + "</color>" : "");
                // Clicking the already selected row does nothing, so its unsaved edits aren't
                // reset by a reload.
                if (GUILayout.Button(row, f == _file ? _on : _rowL, GUILayout.Height(24)) && f != _file) Pick(f);
            }
            GUILayout.EndScrollView();
            GUILayout.Label("<color=#9A9A9A>● є своє фото, ○ знімок робиться сам.</color>", _small);
            if (GUILayout.Button("Оновити список")) ReadList();
        }

        // ---------- по центру: фото ----------
        void Picture(float size)
        {
            Rect r = GUILayoutUtility.GetRect(size, size, GUILayout.Width(size), GUILayout.Height(size));
            // Shows the studio's live render texture, not the debounced icon.
            if (_studio != null && _m != null) GUI.DrawTexture(r, _studio.Rt, ScaleMode.ScaleToFit, false);
            else GUI.Box(r, "Вибери модель зліва");
            Edge(r, 1f);

            var e = Event.current;
            if (_m != null)
            {
                // A press inside the picture is consumed, so it doesn't also reach other controls.
                if (e.type == EventType.MouseDown && r.Contains(e.mousePosition)) { _downAt = e.mousePosition; e.Use(); }
                if (e.type == EventType.MouseDrag && r.Contains(_downAt))
                {
                    // Right button or Shift pans. k makes a drag across the full picture width
                    // move the pan by 2; for example, 49 px on a 490 px picture adds 0.2. Screen y
                    // grows downward, hence PanY is decreased.
                    if (e.button == 1 || e.shift)
                    {
                        float k = 2f / r.width;
                        _set.PanX += e.delta.x * k;
                        _set.PanY -= e.delta.y * k;
                    }
                    else
                    {
                        // A plain drag turns the camera: 0.6° of yaw per pixel, wrapped to 0..360,
                        // so 50 px right adds 30°. Pitch moves 0.4° per pixel and is clamped to
                        // ±89.
                        _set.Yaw = Mathf.Repeat(_set.Yaw + e.delta.x * 0.6f, 360f);
                        _set.Pitch = Mathf.Clamp(_set.Pitch + e.delta.y * 0.4f, -89f, 89f);
                    }
                    Changed();
                    e.Use();
                }
                if (e.type == EventType.MouseUp) _downAt = new Vector2(-1, -1);
                if (e.type == EventType.ScrollWheel && r.Contains(e.mousePosition))
                {
                    // Zoom is multiplicative. A wheel delta of 3 scales it by 0.88, clamped to
                    // 0.2..6, the same range as the slider.
                    _set.Zoom = Mathf.Clamp(_set.Zoom * (1f - e.delta.y * 0.04f), 0.2f, 6f);
                    Changed();
                    e.Use();
                }
            }

            GUILayout.BeginHorizontal();
            if (GUILayout.Button("3/4 зліва")) View(200, 18);
            if (GUILayout.Button("3/4 справа")) View(160, 18);
            if (GUILayout.Button("Спереду")) View(180, 5);
            if (GUILayout.Button("Збоку")) View(270, 5);
            // The top view keeps the current yaw and changes only the pitch.
            if (GUILayout.Button("Згори")) View(_set.Yaw, 80);
            if (GUILayout.Button("Вписати")) { _set.Zoom = 1f; _set.PanX = _set.PanY = 0f; Changed(); }
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label("Тло (лише тут, не на фото):", GUILayout.ExpandWidth(false));
            for (int i = 0; i < BgNames.Length; i++)
                if (GUILayout.Button(BgNames[i], i == _bg ? _on : GUI.skin.button)) _bg = i;
            GUILayout.EndHorizontal();
            GUILayout.Label("<color=#9A9A9A>Тягни — крутити, правою/Shift — зсунути, коліщатко — ближче.</color>", _small);
        }

        /// <summary>
        /// Presets zero the roll and leave zoom and pan as they are.
        /// </summary>
        void View(float yaw, float pitch) { _set.Yaw = yaw; _set.Pitch = pitch; _set.Roll = 0f; Changed(); }
        /// <summary>
        /// Draws a border w pixels wide as four strips inside r.
        /// </summary>
        void Edge(Rect r, float w)
        {
            GUI.DrawTexture(new Rect(r.x, r.y, r.width, w), _frame);
            GUI.DrawTexture(new Rect(r.x, r.yMax - w, r.width, w), _frame);
            GUI.DrawTexture(new Rect(r.x, r.y, w, r.height), _frame);
            GUI.DrawTexture(new Rect(r.xMax - w, r.y, w, r.height), _frame);
        }

        // ---------- праворуч: налаштування ----------
        void Settings()
        {
            if (_m == null) { GUILayout.Label("Тут будуть налаштування камери і саме фото.", _small); return; }

            GUILayout.Label("Камера", _head);
            // Sliders are applied on every GUI pass. Slider calls Changed only when a value
            // actually moves.
            _set.Yaw = Slider("Поворот", _set.Yaw, 0, 360, "0");
            _set.Pitch = Slider("Нахил", _set.Pitch, -89, 89, "0");
            _set.Roll = Slider("Крен", _set.Roll, -180, 180, "0");
            _set.Zoom = Slider("Ближче", _set.Zoom, 0.2f, 6f, "0.00");
            _set.PanX = Slider("Зсув ↔", _set.PanX, -1.5f, 1.5f, "0.00");
            _set.PanY = Slider("Зсув ↕", _set.PanY, -1.5f, 1.5f, "0.00");
            _set.Fov = Slider("Перспект.", _set.Fov, 0, 60, "0");
            GUILayout.Label("<color=#9A9A9A>Перспектива 0 — рівна, без перспективи (зручно для довгих жердин).</color>", _small);

            GUILayout.Label("Світло", _head);
            _set.Light = Slider("Сила", _set.Light, 0.2f, 2.5f, "0.00");
            _set.LightTurn = Slider("Звідки", _set.LightTurn, -180, 180, "0");
            _set.Ambient = Slider("Тіні м'якші", _set.Ambient, 0, 1, "0.00");
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(_set.Trim ? "Поля: підрізати" : "Поля: як у кадрі", _set.Trim ? _on : GUI.skin.button))
            { _set.Trim = !_set.Trim; Changed(); }
            GUILayout.Label("<color=#9A9A9A>" + (_set.Trim ? "модель заповнює іконку сама" : "іконка = рамка картинки") + "</color>", _small);
            GUILayout.EndHorizontal();

            GUILayout.Space(6);
            GUILayout.Label("Так буде в грі", _head);
            GUILayout.BeginHorizontal();
            // The preview is shown at several slot sizes and on a light backing, to judge how it
            // reads in the game.
            Icon(_result, 128, _slot);
            Icon(_result, 64, _slot);
            Icon(_result, 40, _slot);
            Icon(_result, 64, _light);
            GUILayout.EndHorizontal();
            // 131 is the same threshold Take uses to refuse saving.
            if (_result != null && _solid < 131)
                GUILayout.Label("<color=#FF9A6A>На фото майже нічого не видно.</color>", _small);
            var own = IconPhotos.Get(_key);
            if (own != null) // як зараз виглядає вже збережене — поруч, для порівняння
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label("Зараз у грі:", GUILayout.Width(90));
                Icon(own.texture, 64, _slot);
                GUILayout.EndHorizontal();
            }

            GUILayout.Space(6);
            if (GUILayout.Button("Зняти й зберегти", _on, GUILayout.Height(34))) Take();
            GUILayout.BeginHorizontal();
            // "Як було" restores the last saved settings; "Стандарт" restores the PhotoSet
            // defaults.
            if (GUILayout.Button("Як було")) { _set = _saved.Clone(); Changed(); }
            if (GUILayout.Button("Стандарт")) { _set = new PhotoSet(); Changed(); }
            // Removal is clickable only when an own photo exists. Afterwards _saved resets to
            // defaults, so "Як було" returns to them.
            GUI.enabled = IconPhotos.HasOwn(_key);
            if (GUILayout.Button("Прибрати фото"))
            {
                IconPhotos.Remove(_key);
                _saved = new PhotoSet();
                _note = _m.Name + ": своє фото прибрано, знімок знову робиться сам.";
            }
            GUI.enabled = true;
            GUILayout.EndHorizontal();
        }

        // знімок з поточних налаштувань; майже порожній кадр не зберігається
        void Take()
        {
            if (_studio == null || _m == null) return;
            // Take runs its own Clean instead of reusing _result, so it captures the current _set
            // even while the debounced preview lags.
            var px = _studio.Clean(_set, out int solid);
            if (solid < 131) { _note = _m.Name + ": на фото нічого не видно — не збережено."; return; }
            var tex = IconPhotos.Finish(px, _set.Trim);
            bool ok = IconPhotos.Save(_key, tex, _set, _m.Name);
            // The finished texture is destroyed right after Save. _saved moves to _set only when
            // Save reports success.
            Object.Destroy(tex);
            if (ok) { _saved = _set.Clone(); _note = _m.Name + ": знято → photos/" + _key + ".png (уже в грі)"; }
            else _note = _m.Name + ": не вдалося зберегти (дивись лог).";
        }

        void Icon(Texture t, float size, Texture2D back)
        {
            // Reserves size plus 8, so a 4 px margin of backing frames the icon.
            Rect r = GUILayoutUtility.GetRect(size + 8, size + 8, GUILayout.Width(size + 8), GUILayout.Height(size + 8));
            GUI.DrawTexture(r, back);
            if (t != null) GUI.DrawTexture(new Rect(r.x + 4, r.y + 4, size, size), t, ScaleMode.ScaleToFit, true);
        }

        /// <summary>
        /// Returns the new value. The 0.0001 tolerance keeps passes where the slider isn't moved
        /// from marking the settings changed.
        /// </summary>
        float Slider(string name, float v, float min, float max, string fmt)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(name, GUILayout.Width(86));
            float n = GUILayout.HorizontalSlider(v, min, max);
            GUILayout.Label(n.ToString(fmt), GUILayout.Width(42));
            GUILayout.EndHorizontal();
            if (Mathf.Abs(n - v) > 0.0001f) Changed();
            return n;
        }
    }
}
