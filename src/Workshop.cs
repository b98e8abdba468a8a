/*
 * Runs the in-game workshop window, where a model is built from the game's catalog parts, edited
 * part by part, previewed on a render stage and saved to a file. The host calls Opened to enable
 * the component and prepare the catalog and stage, then calls Body on each GUI pass to draw the
 * catalog, the picture, the model form, the part list and the editor. Closed saves pending edits
 * and shuts the stage. Every undoable edit first calls Change, which pushes a text snapshot of the
 * model onto the undo list and marks it dirty; Undo reloads the last snapshot. LateUpdate sends
 * the current model to the stage preview and to an optional copy placed in the world.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
namespace WeldaVex
{
    // Моя майстерня: із готових деталей гри збирають нові речі ворону —
    // жердину, столик майструвати, одяг чи річ, що її тримає лапа.
    class Workshop : MonoBehaviour
    {
        /// <summary>
        /// The model being edited. NewModel, Open and Undo replace it as a whole. A part captured
        /// earlier, as in FloorSoon, then belongs to the old instance, and IndexOf no longer finds
        /// it in the new one.
        /// </summary>
        WsModel _m = new WsModel();
        /// <summary>
        /// Index of the selected part in the model's part list, or -1 for none. Sel turns an
        /// out-of-range value into null. Num builds its text-field ids from this index, so each
        /// part keeps its own pending input.
        /// </summary>
        int _sel = -1;
        /// <summary>
        /// Serialized model snapshots, newest last. Change pushes them and caps the list at 200
        /// entries, and Undo pops them.
        /// </summary>
        readonly List<string> _undo = new List<string>();
        /// <summary>
        /// Status text shown beside the title. Most actions overwrite it with their result.
        /// </summary>
        string _note = "";
        string _search = "";
        /// <summary>
        /// _searchWas, _catWas, _modWas, _favWas and _setWas hold the filter inputs that Filter
        /// last used. Catalog reruns Filter whenever any of them differs from the live value.
        /// </summary>
        string _searchWas;
        /// <summary>
        /// Index into WsCatalog.Mods. Filter treats any value outside that list as no mod filter.
        /// </summary>
        int _mod = -1;                 // -1 = усі моди
        /// <summary>
        /// Index into WsCatalog.Cats. 0 lists every entry except categories 5 (folder assets) and 6
        /// (effects only); any other value lists exactly that category.
        /// </summary>
        int _cat = 0;
        string _set = "";                           // набір ассетів: "" — усі
        string _setWas;
        /// <summary>
        /// Texture use counts from WsAssets.Used, refreshed by Filter only while category 5 is
        /// shown. Catalog reads them to mark assets already used in models.
        /// </summary>
        Dictionary<string, int> _used = new Dictionary<string, int>();
        /// <summary>
        /// Entries that pass the current filter, in catalog order. Catalog draws only the slice of
        /// this list that is visible.
        /// </summary>
        readonly List<WsCatalog.Entry> _shown = new List<WsCatalog.Entry>();
        /// <summary>
        /// Names of favourite catalog entries. LoadFav fills this set once, and SaveFav rewrites
        /// the whole file on every star toggle.
        /// </summary>
        readonly HashSet<string> _fav = new HashSet<string>();
        /// <summary>
        /// Starting at -2 means no real category or mod index matches, so the first Catalog pass
        /// always runs Filter. Code elsewhere sets _catWas to -2 to force a rerun.
        /// </summary>
        int _catWas = -2, _modWas = -2;
        /// <summary>
        /// Created lazily in Styles from GUI.skin, which Unity only allows inside GUI code.
        /// </summary>
        GUIStyle _on, _small, _rowL, _head;
        Texture2D _rowSel;
        bool _favLoaded;
        /// <summary>
        /// True while there are unsaved edits. It drives the star in the title and the automatic
        /// saves in Closed, NewModel, Open and PackReady.
        /// </summary>
        bool _dirty;
        /// <summary>
        /// Chooses whether PoseBox edits the standing pose (Stand) or the sitting pose (Pose). It
        /// is internal and static, so it is one flag for all Workshop instances, and other classes
        /// in the assembly can read it.
        /// </summary>
        internal static bool EditStand;
        // Крок руху/повороту/розміру: власний перемикач.
        static readonly float[] MoveSteps = { 0.01f, 0.05f, 0.1f, 0.25f, 0.5f };
        /// <summary>
        /// Rotation steps in degrees. The pose editor uses the same list and the same selected
        /// index.
        /// </summary>
        static readonly float[] TurnSteps = { 1f, 5f, 15f, 45f, 90f };
        static readonly float[] SizeSteps = { 0.01f, 0.05f, 0.1f, 0.25f };
        /// <summary>
        /// Selected step indices. The defaults start at 5 cm, 15° and 5%.
        /// </summary>
        int _moveStep = 1, _turnStep = 2, _sizeStep = 1;
        Vector2 _catScroll, _partScroll, _midScroll, _fileScroll, _editScroll;
        int _fileTab;
        /// <summary>
        /// The order matches the cases of InTab: 0 all, 1 gear, 2 perch or station, 3 item, 4
        /// anything else.
        /// </summary>
        static readonly string[] FileTabs = { "Усі", "Для ворона", "Будується", "Предмети", "Інше" };
        List<string> _files = new List<string>();
        string _deleteAsk = "";
        /// <summary>
        /// Raw text the user is typing, keyed by control id. It lets a half-typed number such as
        /// "1." stay in its field while that field has focus.
        /// </summary>
        readonly Dictionary<string, string> _fields = new Dictionary<string, string>();  // незакінчене введення
        /// <summary>
        /// Parallel to StationNames. Index 0 is stored in the model as an empty Station string, and
        /// an empty string displays as index 0.
        /// </summary>
        static readonly string[] StationIds = {
            "piece_workbench", "forge", "piece_stonecutter", "piece_magetable", "blackforge" };
        static readonly string[] StationNames = { "Верстак", "Кузня", "Каменетес", "Стіл ґалдра", "Чорна кузня" };
        /// <summary>
        /// Parallel to UseNames. These are the Use values that InTab, PerchBox and SetUse compare
        /// against; "" means a plain model with no mod role.
        /// </summary>
        static readonly string[] UseIds = { "", "perch", "station", "gear", "item" };
        static readonly string[] UseNames = { "Ні", "Жердина", "Стіл ворона", "Річ для ворона", "Предмет" };
        /// <summary>
        /// The order fixes the meaning of each pose-array slot: 0–3 left leg, 4–7 right leg, 8 body
        /// tilt, 9 and 10 the left and right hind toes. PoseBox's mirror buttons depend on this
        /// layout.
        /// </summary>
        static readonly string[] PoseNames = { "Ліва: стегно", "Ліва: коліно", "Ліва: гомілка", "Ліва: пальці", "Права: стегно", "Права: коліно", "Права: гомілка", "Права: пальці", "Нахил тіла", "Ліва: задній палець", "Права: задній палець" };
        // Комора відтінків.
        static readonly Color[] Swatches = {
            new Color(1f, 1f, 1f),          new Color(0.85f, 0.72f, 0.55f), new Color(0.62f, 0.45f, 0.3f),
            new Color(0.42f, 0.29f, 0.19f), new Color(0.25f, 0.17f, 0.12f), new Color(0.12f, 0.1f, 0.09f),
            new Color(0.55f, 0.55f, 0.55f), new Color(0.78f, 0.8f, 0.84f),
            new Color(0.95f, 0.78f, 0.35f), new Color(0.72f, 0.45f, 0.25f), new Color(0.65f, 0.12f, 0.1f),
            new Color(0.4f, 0.08f, 0.1f),   new Color(0.25f, 0.4f, 0.2f),   new Color(0.2f, 0.32f, 0.6f),
            new Color(0.35f, 0.2f, 0.5f),   new Color(0.3f, 0.6f, 0.65f)
        };
        /// <summary>
        /// Glow colours, drawn in a single row. The 16 tint Swatches above are laid out by TintBox
        /// as two rows of eight, so that array must stay exactly 16 long.
        /// </summary>
        static readonly Color[] GlowSwatches = {
            new Color(1f, 0.55f, 0.2f), new Color(1f, 0.85f, 0.4f), new Color(1f, 0.25f, 0.15f),
            new Color(0.35f, 0.7f, 1f), new Color(0.3f, 1f, 0.6f),  new Color(0.75f, 0.4f, 1f), new Color(1f, 1f, 1f)
        };

        // === Життя ===

        internal string Opened()
        {
            // Favourites are read from disk only on the first open. Later opens keep the in-memory
            // set, which SaveFav has already written back.
            if (!_favLoaded) { _favLoaded = true; LoadFav(); }
            // Enabling the component lets LateUpdate run and render the stage again.
            enabled = true;
            WsCatalog.Build();
            // If the stage cannot open, the stage's problem text is stored in the note and
            // returned, and the file list is not refreshed.
            if (!WsStage.Open())
            {
                return _note = "Майстерня: " + WsStage.Problem;
            }
            _files = WsFiles.List();
            _catWas = -2;   // перевизначити фільтр
            // The default message appears only when the note is empty, so a message left from the
            // last session survives reopening.
            if (_note.Length == 0) _note = "Моделі: " + WsFiles.Dir;
            return _note;
        }

        internal void Closed(bool all)
        {
            // Auto-saves only when the model is dirty, has parts and has a name. It calls
            // WsFiles.Save directly, so the file list and the note are not refreshed, and _dirty
            // is cleared whatever Save returns.
            if (_dirty && _m.Parts.Count > 0 && !string.IsNullOrEmpty(_m.Name))
            {
                WsFiles.Save(_m);
                _dirty = false;
            }
            // Disabling stops LateUpdate. Passing all also removes the copy placed in the world;
            // otherwise that copy stays in place.
            enabled = false;
            WsStage.Close();
            if (all) WorldOff();
        }

        void LateUpdate()
        {
            // Runs every frame after the Update calls. The current model and the selection index
            // go to the stage only while it is ready.
            if (WsStage.Ready) WsStage.Render(_m, _sel);
            // Keeps the world copy in step with the model on every frame, so edits show in the
            // world at once.
            if (_world != null) _world.Sync(_m);
        }

        void OnDestroy()
        {
            // Removes the world copy and the stage together with the component, so neither
            // outlives it.
            WorldOff();
            WsStage.Close();
        }

        // === Зміни моделі ===

        void Change()
        {
            // The snapshot is taken before the edit, which is why every caller calls Change first
            // and mutates afterwards; Undo then restores the state from just before the edit. On
            // the 201st entry the oldest snapshot is dropped.
            _undo.Add(WsFiles.ToText(_m));
            if (_undo.Count > 200) _undo.RemoveAt(0);
            _dirty = true;
        }

        void Undo()
        {
            if (_undo.Count == 0) { _note = "Нема що повертати."; return; }
            // Takes the newest snapshot off the top of the stack.
            var back = _undo[_undo.Count - 1];
            _undo.RemoveAt(_undo.Count - 1);
            // The file path is carried over from the current model rather than taken from the
            // snapshot, so an undo never changes which file a later Save writes to.
            var file = _m.File;
            _m = WsFiles.FromText(back);
            _m.File = file;
            // Clamps the selection to the restored part list. If the list is empty the selection
            // becomes -1.
            if (_sel >= _m.Parts.Count) _sel = _m.Parts.Count - 1;
            _dirty = true;
            _note = "Повернуто на крок назад.";
        }

        /// <summary>
        /// The selected part, or null when nothing valid is selected. Most edit code starts from
        /// this property.
        /// </summary>
        WsPart Sel { get { return _sel >= 0 && _sel < _m.Parts.Count ? _m.Parts[_sel] : null; } }

        // === Додавання й порядок ===

        void Add(string src)
        {
            // Snapshot first, so one Undo removes the added part again, together with any lift
            // FloorSoon applies afterwards.
            Change();
            // "@seat" is a special Src marking a raven's place rather than a catalog part. Several
            // branches below skip tint, material or floor snapping for it.
            var p = new WsPart { Src = src };
            var cur = Sel;
            // A new part starts where the selected part is, so it appears in the area being worked
            // on.
            if (cur != null) p.Pos = cur.Pos + new Vector3(0f, 0f, 0f);
            _m.Parts.Add(p);
            // The new part becomes the selection.
            _sel = _m.Parts.Count - 1;
            // перша деталь — навести камеру на модель
            if (_m.Parts.Count == 1) StartCoroutine(FrameSoon());
            // деталь із гри, додана клацанням, — одразу на підлогу, інакше вона
            // плаває в повітрі.
            if (src != "@seat" && _m.Use != "gear")
                StartCoroutine(FloorSoon(p));
            _note = "Додано: " + WsCatalog.Label(src);
        }

        // ставить деталь на підлогу: чекає два кадри, поки додана деталь
        // з'явиться, і тоді міряє її
        IEnumerator FloorSoon(WsPart p)
        {
            // Waits two frames before measuring, so the stage has had time to build the new part's
            // object.
            yield return null;
            yield return null;
            // Looks the part up again by reference. If it was deleted, or the model was replaced,
            // in the meantime, IndexOf gives -1 and nothing is measured.
            var i = _m.Parts.IndexOf(p);
            var b = i < 0 || WsStage.View == null ? null
                : WsStage.View.BoundsOf(i);
            if (b != null)
            {
                // The part's lowest bounds point, less the same fixed offset that Floor subtracts.
                var bottom = b.Value.min.y - 9300f;
                // Only parts reaching below zero by more than 0.001 are lifted; parts above it
                // stay where they are. For example, a bottom of -0.2 raises Pos.y by 0.2. No
                // Change call is made here, so the lift belongs to the undo step of Add.
                if (bottom < -0.001f) p.Pos.y -= bottom;
            }
        }

        /// <summary>
        /// Frames the camera two frames later, once the stage shows the new content.
        /// </summary>
        IEnumerator FrameSoon()
        {
            yield return null;
            yield return null;
            WsStage.Frame();
        }

        // === Нова модель / відкрити / зберегти ===

        void NewModel()
        {
            // Same auto-save rule as Closed, so starting a new model keeps a named model's unsaved
            // edits.
            if (_dirty && _m.Parts.Count > 0 && !string.IsNullOrEmpty(_m.Name))
                WsFiles.Save(_m);
            _m = new WsModel();
            _sel = -1;
            // Undo history belongs to one model and is not carried over.
            _undo.Clear();
            _dirty = false;
            // Pending field text is keyed by selection index, so it would otherwise appear in the
            // new model's fields.
            _fields.Clear();
            WsStage.Frame();   // новий холст — колишню позу камери не тягнемо з собою
            _note = "Нова модель. Дай їй назву й опис — так я знатиму, що це.";
        }

        void Open(string file)
        {
            // Auto-saves the current model first, under the same rule as Closed.
            if (_dirty && _m.Parts.Count > 0 && !string.IsNullOrEmpty(_m.Name))
                WsFiles.Save(_m);
            var m = WsFiles.Load(file);
            // On a load failure the current model stays loaded and nothing else changes.
            if (m == null) { _note = "Не вдалося прочитати файл."; return; }
            _m = m;
            // Selects the first part if there is one.
            _sel = m.Parts.Count > 0 ? 0 : -1;
            _undo.Clear();
            _dirty = false;
            _fields.Clear();
            StartCoroutine(FrameSoon());   // чекати, поки камера побачить нову модель
            // Counts parts whose source the catalog does not know, with seats excluded. For
            // example, 3 unknown parts out of 10 produce the note suffix with 3.
            var gone = 0;
            foreach (var p in m.Parts)
                if (p.Src != "@seat" && WsCatalog.Find(p.Src) == null) gone++;
            _note = "Відкрито: " + m.Name
                + (gone > 0 ? " — " + gone + " деталей нема в цій грі (мод не стоїть?)" : "");
        }

        void Save()
        {
            // Saving needs a non-blank name. The name is then stored trimmed.
            if (string.IsNullOrEmpty(_m.Name.Trim()))
            {
                _note = "Спершу дай моделі назву.";
                return;
            }
            _m.Name = _m.Name.Trim();
            // On success the file list is refreshed and the note shows the file name taken from
            // the model's File. On failure the model stays dirty.
            if (WsFiles.Save(_m))
            {
                _dirty = false;
                _files = WsFiles.List();
                _note = "Збережено: " + Path.GetFileName(_m.File);
            }
            else _note = "Не вдалося зберегти (див. лог).";
        }

        // === Світ: копія моделі просто перед тобою ===

        GameObject _worldRoot;
        /// <summary>
        /// _worldRoot is the parent object of the world copy, and _world draws the model under it.
        /// Both are null while no copy exists.
        /// </summary>
        WsView _world;

        void WorldHere()
        {
            // Without a local player there is nowhere to place the copy.
            var local = Player.m_localPlayer;
            if (local == null) return;
            // Created once. Later calls only move the existing copy.
            if (_worldRoot == null)
            {
                _worldRoot = new GameObject("RavenWatch_WorkshopWorld");
                _world = new WsView(_worldRoot.transform, 0, false);
            }
            // The facing direction is flattened to the ground plane. If the player looks almost
            // straight up or down (squared length under 0.01), world forward is used instead. For
            // example, a forward of (0, 0.8, 0.6) flattens to (0, 0, 0.6) and normalizes to (0, 0,
            // 1), giving a spot 2.5 m ahead on z.
            var at = local.transform.forward;
            at.y = 0f;
            if (at.sqrMagnitude < 0.01f) at = Vector3.forward;
            at.Normalize();
            var pos = local.transform.position + at * 2.5f;
            // на землю, якщо промінь її влучив
            if (Physics.Raycast(pos + Vector3.up * 5f, Vector3.down, out var hit, 20f,
                LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "Default_small")))
                pos = hit.point;
            // The ray starts 5 m above the spot and reaches 20 m down, so ground from 5 m above to
            // 15 m below snaps the copy onto it. With no hit, the copy stays at the player's
            // height.
            _worldRoot.transform.position = pos;
            // The copy's front looks back along -at, toward the player.
            _worldRoot.transform.rotation = Quaternion.LookRotation(-at, Vector3.up);
            _note = "Копію поставлено перед тобою (бачиш лише ти, F8 — піти подивитися).";
        }

        void WorldOff()
        {
            // Both references are cleared, so LateUpdate stops syncing and Picture offers "show in
            // world" again.
            if (_world != null) _world.Clear();
            _world = null;
            if (_worldRoot != null) Destroy(_worldRoot);
            _worldRoot = null;
        }

        // === Улюблені: файл поруч із моделями ===

        string FavFile { get { return Path.Combine(WsFiles.Dir, "_улюблені.txt"); } }

        /// <summary>
        /// One name per line. Lines are trimmed and blank lines skipped. Read errors are swallowed,
        /// leaving whatever was added before the error.
        /// </summary>
        void LoadFav()
        {
            try
            {
                if (File.Exists(FavFile))
                    foreach (var s in File.ReadAllLines(FavFile))
                        if (s.Trim().Length > 0) _fav.Add(s.Trim());
            }
            catch { }
        }

        void SaveFav()
        {
            try
            {
                // Creates the folder, then rewrites the whole set. Write errors are swallowed.
                Directory.CreateDirectory(WsFiles.Dir);
                File.WriteAllLines(FavFile, new List<string>(_fav).ToArray());
            }
            catch { }
        }

        void Styles()
        {
            // Runs its body once. Both checked fields are set in the same pass.
            if (_on != null && _rowSel != null) return;
            _rowSel = Plugin.Solid(new Color(0.45f, 0.35f, 0.12f, 0.9f));
            _on = new GUIStyle(GUI.skin.button);
            _on.fontStyle = FontStyle.Bold;
            _on.normal.textColor = new Color(1f, 0.83f, 0.3f);
            _small = new GUIStyle(GUI.skin.label);
            _small.fontSize = 11;
            _small.wordWrap = true;
            _small.richText = true;
            _rowL = new GUIStyle(GUI.skin.button);
            _rowL.alignment = TextAnchor.MiddleLeft;
            _rowL.richText = true;
            _rowL.fontSize = 12;
            _rowL.wordWrap = false;
            _rowL.clipping = TextClipping.Clip;
            _head = new GUIStyle(GUI.skin.label);
            _head.fontStyle = FontStyle.Bold;
            _head.normal.textColor = new Color(0.95f, 0.82f, 0.55f);
        }

        /// <summary>
        /// h is the height available to the panel. It is split into three columns of 330 px, 520 px
        /// and the rest.
        /// </summary>
        internal void Body(float h)
        {
            Styles();
            GUILayout.BeginHorizontal();
            GUILayout.Label("<b>Майстерня воронів</b>" + (_dirty ? " *" : ""), _head, GUILayout.Width(200f));
            GUILayout.Label("<color=#C8C8C8>" + _note + "</color>", _small, GUILayout.Height(28));
            GUILayout.EndHorizontal();

            // Subtracts the header row.
            h -= 34f;
            // The picture side is h - 380, clamped to 220..512. For example, Body(800) leaves h =
            // 766 and a side of 386; h = 966 reaches the 512 cap.
            _pic = Mathf.Clamp(h - 380f, 220f, 512f);
            GUILayout.BeginHorizontal();
            GUILayout.BeginVertical(GUILayout.Width(330f), GUILayout.Height(h));
            Catalog(h);
            GUILayout.EndVertical();
            GUILayout.BeginVertical(GUILayout.Width(520f), GUILayout.Height(h));
            Picture();
            // The model form gets the space under the picture, less 92 px for the view buttons,
            // and at least 120 px. With h = 766 and a side of 386 that is 288 px.
            _midScroll = GUILayout.BeginScrollView(_midScroll, GUILayout.Height(Mathf.Max(120f, h - _pic - 92f)));
            ModelBox();
            GUILayout.EndScrollView();
            GUILayout.EndVertical();
            GUILayout.BeginVertical(GUILayout.Height(h));
            Parts();
            EditBox();
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
        }

        // === Каталог зліва ===

        void Catalog(float h)
        {
            // Category 5 is folder assets and category 6 is effects-only entries. Both change the
            // heading, and 5 adds the set bar.
            var assets = _cat == 5;
            GUILayout.Label(assets ? "Ассети (тест, з теки)"
                : _cat == 6
                    ? "Ефекти з гри (без самої деталі)" : "Деталі з гри", _head);
            GUILayout.BeginHorizontal();
            GUILayout.Label("Пошук", GUILayout.Width(48f));
            _search = GUILayout.TextField(_search ?? "");
            if (GUILayout.Button("×", GUILayout.Width(24f))) _search = "";
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            for (var i = 0; i < WsCatalog.Cats.Length; i++)
            {
                // Clicking only changes _cat. The _catWas comparison below then reruns Filter.
                if (GUILayout.Button(WsCatalog.Cats[i], i == _cat ? _on : GUI.skin.button)) _cat = i;
            }
            GUILayout.EndHorizontal();
            if (assets) AssetBar();
            GUILayout.BeginHorizontal();
            GUILayout.Label("<color=#9A9A9A>" + (assets ? "Не в моді: лише з цієї теки"
                : "Лише деталі самої гри") + "</color>", _small);
            if (GUILayout.Button(_favOnly ? "★ улюблені" : "☆ усі",
                _favOnly ? _on : GUI.skin.button, GUILayout.Width(100f)))
                _favOnly = !_favOnly;
            GUILayout.EndHorizontal();
            // While pick-material mode is on, a row click copies the material instead of adding a
            // part; this banner cancels the mode.
            if (_pickMat)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label("<color=#FFD24A>Клацни деталь, чий матеріал узяти</color>", _small);
                if (GUILayout.Button("Скасувати", GUILayout.Width(90f))) _pickMat = false;
                GUILayout.EndHorizontal();
            }

            // Stops before filtering until the catalog exists. The button rebuilds it on demand.
            if (!WsCatalog.Ready)
            {
                GUILayout.Label("Список ще не зібрано (світ вантажиться?).");
                if (GUILayout.Button("Зібрати")) WsCatalog.Build();
                return;
            }

            // Filters only when an input changed, not on every GUI pass.
            if (_search != _searchWas || _cat != _catWas || _mod != _modWas || _favOnly != _favWas || _set != _setWas) Filter();

            GUILayout.Label("<color=#9A9A9A>" + _shown.Count + " з " + WsCatalog.All.Count
                + ". Клік — додати; ↔ — замінити вибрану деталь; ☆ — в улюблені.</color>", _small);
            _catScroll = GUILayout.BeginScrollView(_catScroll, GUILayout.Height(Mathf.Max(200f, h - 150f)));
            // малюємо лише видимі рядки; решту займає один прямокутник на всю висоту
            var box = GUILayoutUtility.GetRect(300f, 34f * _shown.Count);
            // Only visible rows are drawn, one row per 34 px. first is the row at the scroll
            // offset less one spare, and last adds a screen's worth plus two. For example, a
            // scroll of 680 with h = 766 gives first = 19 and last = 44, capped at the final
            // index.
            var first = Mathf.Max(0, Mathf.FloorToInt(_catScroll.y / 34f) - 1);
            var last = Mathf.Min(_shown.Count - 1, first + Mathf.CeilToInt(h / 34f) + 2);
            for (var i = first; i <= last; i++)
            {
                var e = _shown[i];
                // Each row is 32 px high on a 34 px pitch inside the full-height rectangle
                // reserved above.
                var r = new Rect(box.x, box.y + i * 34f, box.width, 32f);
                var picR = new Rect(r.x + 2f, r.y + 1f, 30f, 30f);
                // The label takes the row width minus the icon and 70 px, leaving room for the 30
                // px replace button and the 28 px star with their gaps.
                var textR = new Rect(picR.xMax + 4f, r.y, r.width - picR.width - 70f, r.height);
                var repR = new Rect(textR.xMax + 2f, r.y, 30f, r.height);
                var favR = new Rect(repR.xMax + 2f, r.y, 28f, r.height);
                DrawIcon(picR, e.Icon);
                string label;
                if (e.Cat == 5)
                {
                    // скільки разів ця текстура вже стоїть у моделях
                    int n;
                    // Asset use counts are keyed by entry name. n stays 0 when the name is absent.
                    _used.TryGetValue(e.Name, out n);
                    label = e.Label + (n > 0 ? "  <color=#7CDB7C>✓ у моделях: " + n + "</color>" : "")
                        + "\n<size=10><color=#9A9A9A>набір " + e.Mod + "</color></size>";
                }
                else
                    label = (e.Label.Length > 0 ? e.Label : e.Name)
                        + "\n<size=10><color=#9A9A9A>" + e.Name
                        + (e.Mod != "Гра" ? " · " + e.Mod : "") + "</color></size>";
                // A row click either copies the material in pick mode or adds the entry as a new
                // part.
                if (GUI.Button(textR, label, _rowL))
                {
                    if (_pickMat)
                    {
                        var sel = Sel;
                        // A seat has no material, so picking onto a seat only ends the mode.
                        if (sel != null && sel.Src != "@seat")
                        {
                            Change();
                            // Mat stores the catalog name of the donor entry.
                            sel.Mat = e.Name;
                            _note = "Матеріал: як у " + WsCatalog.Label(e.Name);
                        }
                        _pickMat = false;
                    }
                    else Add(e.Name);
                }
                // Swaps only the selected part's source, keeping its place, rotation, scale and
                // colour.
                if (GUI.Button(repR, "↔"))
                {
                    var sel = Sel;
                    if (sel == null || sel.Src == "@seat") _note = "Спершу вибери деталь, яку замінити.";
                    else { Change(); sel.Src = e.Name; _note = "Замінено на " + WsCatalog.Label(e.Name); }
                }
                var fav = _fav.Contains(e.Name);
                // Toggling a star saves the file at once. In favourites-only view, forcing a
                // refilter removes or adds the row.
                if (GUI.Button(favR, fav ? "★" : "☆"))
                {
                    if (fav) _fav.Remove(e.Name); else _fav.Add(e.Name);
                    SaveFav();
                    if (_favOnly) _catWas = -2;   // перевизначити
                }
            }
            GUILayout.EndScrollView();
        }

        /// <summary>
        /// Records the inputs it used, so Catalog can tell when they change.
        /// </summary>
        void Filter()
        {
            _searchWas = _search;
            _catWas = _cat;
            _modWas = _mod;
            _favWas = _favOnly;
            _setWas = _set;
            // Asset use counts are refreshed only when the asset category is shown.
            if (_cat == 5) _used = WsAssets.Used();
            _shown.Clear();
            // The search is lowercased and split on spaces. An entry must contain every word in
            // its Search text, matched with ordinal comparison, so "iron gate" needs both words.
            var words = (_search ?? "").ToLowerInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var wantMod = _mod >= 0 && _mod < WsCatalog.Mods.Count ? WsCatalog.Mods[_mod] : null;
            foreach (var e in WsCatalog.All)
            {
                // Category 0 hides asset and effect entries; any other category keeps only its
                // exact matches.
                if (_cat == 0 ? e.Cat == 5 || e.Cat == 6
                    : e.Cat != _cat) continue;
                // набори ассетів
                if (_cat == 5 && _set.Length > 0 && e.Mod != _set)
                    continue;
                // A mod index outside WsCatalog.Mods leaves wantMod null and disables this check.
                if (wantMod != null && e.Mod != wantMod) continue;
                if (_favOnly && !_fav.Contains(e.Name)) continue;
                var ok = true;
                foreach (var w in words)
                    if (e.Search.IndexOf(w, System.StringComparison.Ordinal) < 0) { ok = false; break; }
                if (ok) _shown.Add(e);
            }
            // Jumps back to the top, because the old offset may lie past the end of the new list.
            _catScroll = Vector2.zero;
        }

        void AssetBar()
        {
            // закладки наборів ассетів
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Усі набори", _set.Length == 0 ? _on : GUI.skin.button))
                _set = "";
            foreach (var s in WsAssets.Sets)
                if (GUILayout.Button(s, _set == s ? _on : GUI.skin.button)) _set = s;
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Перечитати теку"))
            {
                // Rescans the asset folder into the catalog. A selected set that disappeared falls
                // back to all sets, and a refilter is forced.
                WsCatalog.Assets();
                if (_set.Length > 0 && !WsAssets.Sets.Contains(_set)) _set = "";
                _catWas = -2;
                _note = "Ассетів: " + WsCatalog.All.FindAll(x => x.Cat == 5).Count
                    + " у " + WsAssets.Sets.Count + " наборах.";
            }
            if (GUILayout.Button("Відкрити теку"))
            {
                try
                {
                    // Makes sure the folder exists, then opens it through a file URL with forward
                    // slashes. Failures only set the note.
                    Directory.CreateDirectory(WsAssets.Dir);
                    Application.OpenURL("file:///" + WsAssets.Dir.Replace('\\', '/'));
                }
                catch (System.Exception e) { _note = "Не вдалося: " + e.Message; }
            }
            GUILayout.EndHorizontal();
            // Lists the names that WsAssets reports under NoTexture.
            if (WsAssets.NoTexture.Count > 0)
                GUILayout.Label("<color=#FF9A6A>Нема текстур: " + string.Join(", ", WsAssets.NoTexture.ToArray()) + " — поклади їх у теку набору.</color>", _small);
        }

        /// <summary>
        /// Draws just the sprite's region of its atlas texture: the texture rect divided by the
        /// texture size gives the UV rect. For example, a 32×32 rect at (64, 0) in a 256×256
        /// texture maps to (0.25, 0, 0.125, 0.125). A missing sprite or texture draws an empty box
        /// instead.
        /// </summary>
        static void DrawIcon(Rect r, Sprite s)
        {
            if (s == null || s.texture == null)
            {
                GUI.Box(r, "");
                return;
            }
            var tr = s.textureRect;
            var tex = s.texture;
            GUI.DrawTextureWithTexCoords(r, tex, new Rect(
                tr.x / tex.width, tr.y / tex.height, tr.width / tex.width, tr.height / tex.height));
        }

        // === Картинка й вигляд ===

        float _pic = 512f;

        void Picture()
        {
            // точний розмір, а не сторони гнучкими: гнучку сторону макет
            // розтягує до рядка — так модель сплющувало
            var r = GUILayoutUtility.GetRect(_pic, _pic, GUILayout.Width(_pic), GUILayout.Height(_pic));
            // Shows the stage image scaled to fit, or the stage's problem text when there is no
            // image.
            if (WsStage.Texture != null)
                GUI.DrawTexture(r, WsStage.Texture, ScaleMode.ScaleToFit, false);
            else
                GUI.Label(r, WsStage.Problem);
            if (_m.Parts.Count == 0)
            {
                GUI.Label(new Rect(r.x + 12f, r.y + 10f, r.width - 24f, 60f),
                    "Порожньо. Додай деталь зі списку ліворуч, а місце ворона — кнопкою праворуч.", _small);
            }

            // розтяг — обертати, права кнопка або Shift — сунути, коліщатко — ближче;
            // клік без розтягу — вибрати деталь під курсором
            var ev = Event.current;
            // A press inside the picture resets drag tracking and records where it started.
            if (ev.type == EventType.MouseDown && r.Contains(ev.mousePosition))
            {
                _dragged = false;
                _downAt = ev.mousePosition;
            }
            if (ev.type == EventType.MouseDrag && r.Contains(ev.mousePosition))
            {
                // Moving more than 4 px (16 squared) from the press marks a drag, so the release
                // will not select a part.
                if ((ev.mousePosition - _downAt).sqrMagnitude > 16f) _dragged = true;
                // The right button or Shift pans in the camera's orientation at Radius / Zoom ×
                // 0.004 per pixel; for example, radius 2 at zoom 1 moves 0.008 m per pixel.
                // Otherwise dragging orbits at 0.6° yaw and 0.4° pitch per pixel, with pitch held
                // within ±85°.
                if (ev.button == 1 || ev.shift)
                {
                    var rot = Quaternion.Euler(WsStage.Pitch, WsStage.Yaw, 0f);
                    var per = WsStage.Radius / WsStage.Zoom * 0.004f;
                    WsStage.Center += rot * new Vector3(-ev.delta.x * per, ev.delta.y * per, 0f);
                }
                else
                {
                    WsStage.Yaw += ev.delta.x * 0.6f;
                    WsStage.Pitch = Mathf.Clamp(WsStage.Pitch + ev.delta.y * 0.4f, -85f, 85f);
                }
                ev.Use();
            }
            // A left-click release without a drag picks the part under the cursor. GUI y grows
            // downward and viewport y grows upward, so y is flipped; the top-left corner maps to
            // (0, 1).
            if (ev.type == EventType.MouseUp && r.Contains(ev.mousePosition) && !_dragged
                && ev.button == 0 && WsStage.View != null)
            {
                var vp = new Vector2((ev.mousePosition.x - r.x) / r.width,
                    1f - (ev.mousePosition.y - r.y) / r.height);
                var i = WsStage.View.Pick(WsStage.RayAt(vp));
                // A miss leaves the selection unchanged.
                if (i >= 0)
                {
                    _sel = i;
                    _note = "Вибрано: " + WsCatalog.Label(_m.Parts[i].Src);
                }
                ev.Use();
            }
            // Each wheel unit changes zoom by 0.05, kept within 0.2..8.
            if (ev.type == EventType.ScrollWheel && r.Contains(ev.mousePosition))
            {
                WsStage.Zoom = Mathf.Clamp(WsStage.Zoom - ev.delta.y * 0.05f, 0.2f, 8f);
                ev.Use();
            }

            GUILayout.BeginHorizontal();
            // Preset views set yaw and a slight pitch. "Згори" changes only the pitch, and "Усю
            // модель" reframes the camera.
            if (GUILayout.Button("Спереду"))
            { WsStage.Yaw = 180f; WsStage.Pitch = 5f; }
            if (GUILayout.Button("Збоку"))
            { WsStage.Yaw = 270f; WsStage.Pitch = 5f; }
            if (GUILayout.Button("Ззаду"))
            { WsStage.Yaw = 0f; WsStage.Pitch = 5f; }
            if (GUILayout.Button("Згори")) WsStage.Pitch = 85f;
            if (GUILayout.Button("Усю модель")) WsStage.Frame();
            if (GUILayout.Button(WsStage.Spin ? "Обертати: так" : "Обертати: ні",
                WsStage.Spin ? _on : GUI.skin.button))
                WsStage.Spin = !WsStage.Spin;
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(WsStage.ShowRaven ? "Ворон: є" : "Ворон: нема",
                WsStage.ShowRaven ? _on : GUI.skin.button))
                WsStage.ShowRaven = !WsStage.ShowRaven;
            if (GUILayout.Button(WsStage.ShowGrid ? "Сітка: є" : "Сітка: нема",
                WsStage.ShowGrid ? _on : GUI.skin.button))
                WsStage.ShowGrid = !WsStage.ShowGrid;
            // Places the world copy, or moves it in front of the player again if it already
            // exists.
            if (GUILayout.Button(_world != null ? "У світі: оновити місце" : "Показати у світі"))
                WorldHere();
            if (_world != null && GUILayout.Button("Прибрати зі світу")) WorldOff();
            GUILayout.EndHorizontal();
            GUILayout.Label("<color=#9A9A9A>Тягни — крутити, правою/Shift — зсунути, коліщатко — ближче. Клік по деталі — вибрати. Сітка: клітинка 25 см; синя стрілка на підлозі — перед моделі.</color>", _small);
        }

        // === Опис і файл ===

        void ModelBox()
        {
            // Name and description edits set the dirty flag without Change, so typing them is not
            // an undo step.
            GUILayout.BeginHorizontal();
            GUILayout.Label("Назва", GUILayout.Width(60f));
            GUI.SetNextControlName("ws_name");
            var n = GUILayout.TextField(_m.Name ?? "");
            if (n != _m.Name) { _m.Name = n; _dirty = true; }
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label("Що це", GUILayout.Width(60f));
            GUI.SetNextControlName("ws_note");
            var note = GUILayout.TextField(_m.Note ?? "");
            if (note != _m.Note) { _m.Note = note; _dirty = true; }
            GUILayout.EndHorizontal();

            PerchBox();

            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Нова")) NewModel();
            if (GUILayout.Button(_dirty ? "Зберегти *" : "Зберегти", _dirty ? _on : GUI.skin.button)) Save();
            // Copying needs a name. The model stays loaded, but its file path is cleared and its
            // name gets a suffix, so the next save writes a new file and the original stays as it
            // was.
            if (GUILayout.Button("Копія"))
            {
                if (string.IsNullOrEmpty((_m.Name ?? "").Trim())) _note = "Копію роблять зі збереженої моделі: спершу дай назву й збережи.";
                else
                {
                    _m.Name = _m.Name.Trim() + " (копія)";
                    _m.File = "";
                    _dirty = true;
                    _note = "Копія: зміни назву і збережи.";
                }
            }
            if (GUILayout.Button("Назад (крок)")) Undo();
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            // Ready holds a stamp when the model is marked ready, and an empty value otherwise.
            var ready = !string.IsNullOrEmpty(_m.Ready);
            if (GUILayout.Button(ready ? "✓ Готово для мода (" + _m.Ready + ")" : "☐ Готово для мода",
                    ready ? _on : GUI.skin.button))
            {
                if (string.IsNullOrEmpty((_m.Name ?? "").Trim()) || _m.Parts.Count == 0)
                    _note = "Спершу дай моделі назву й деталі.";
                else
                {
                    // Toggling is undoable and saves at once. Marking ready stores the author name
                    // and today's date as yyyy-MM-dd; unmarking clears the stamp.
                    Change();
                    _m.Ready = ready ? "" : DevKit.Author + " " + DateTime.Now.ToString("yyyy-MM-dd");
                    Save();
                    _note = ready ? "Знято позначку «Готово»."
                        : "Позначено «Готово для мода». Коли все готове — «Запакувати готове».";
                }
            }
            // Counts ready files by asking WsFiles about each listed file on every GUI pass.
            var readyCount = 0;
            foreach (var f in _files) if (WsFiles.ReadyOf(f)) readyCount++;
            // The pack button is disabled while no file is ready.
            GUI.enabled = readyCount > 0;
            if (GUILayout.Button("Запакувати готове (" + readyCount + ")", GUILayout.Width(190f)))
                PackReady();
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            GUILayout.Label("Збережені моделі", _head);
            GUILayout.BeginHorizontal();
            for (var i = 0; i < FileTabs.Length; i++)
            {
                if (GUILayout.Button(FileTabs[i] + " " + CountIn(i),
                    _fileTab == i ? _on : GUI.skin.button))
                { _fileTab = i; _fileScroll = Vector2.zero; }
            }
            GUILayout.EndHorizontal();
            _fileScroll = GUILayout.BeginScrollView(_fileScroll, GUILayout.Height(170f));
            var shown = 0;
            foreach (var f in _files)
            {
                if (!InTab(_fileTab, WsFiles.UseOf(f))) continue;
                shown++;
                var title = Path.GetFileNameWithoutExtension(f);
                // Highlights the row of the open model, comparing full paths without regard to
                // case.
                var mine = !string.IsNullOrEmpty(_m.File)
                            && string.Equals(Path.GetFullPath(_m.File), Path.GetFullPath(f),
                                StringComparison.OrdinalIgnoreCase);
                GUILayout.BeginHorizontal();
                if (GUILayout.Button((WsFiles.ReadyOf(f) ? "<color=#8FD18F>✓</color> " : "")
                    + title, mine ? _on : _rowL)) Open(f);
                // Deleting takes two clicks: × stores the path in _deleteAsk, and the row then
                // shows the confirm and cancel buttons.
                if (_deleteAsk == f)
                {
                    if (GUILayout.Button("Так, видалити", GUILayout.Width(110f)))
                    {
                        // Delete errors are swallowed. If the open model's file was removed, the
                        // model stays in memory with no path and is marked dirty.
                        try { File.Delete(f); } catch { }
                        if (mine) { _m.File = ""; _dirty = true; }
                        _files = WsFiles.List();
                        _deleteAsk = "";
                        _note = "Видалено: " + title;
                    }
                    if (GUILayout.Button("Ні", GUILayout.Width(36f))) _deleteAsk = "";
                }
                else if (GUILayout.Button("×", GUILayout.Width(30f))) _deleteAsk = f;
                GUILayout.EndHorizontal();
            }
            // Separate messages for no saved files at all and for an empty tab.
            if (_files.Count == 0)
                GUILayout.Label("<color=#9A9A9A>Ще нічого не збережено.</color>", _small);
            else if (shown == 0) GUILayout.Label("<color=#9A9A9A>Тут поки нічого.</color>", _small);
            GUILayout.EndScrollView();
        }

        // запакувати всі відзначені «Готово для мода» в один архів на столі
        void PackReady()
        {
            // Saves unsaved edits first, so the pack includes the current version of the open
            // model.
            if (_dirty && _m.Parts.Count > 0 && !string.IsNullOrEmpty(_m.Name))
                Save();   // не відсилати стару версію поточної моделі
            try
            {
                // Rebuilds the catalog before packing.
                WsCatalog.Build();
                int count;
                List<string> warnings;
                // A null archive path means no model was marked ready. count and warnings come
                // back through the out parameters.
                var zip = DevKit.Pack(out count, out warnings);
                if (zip == null) { _note = "Нічого не позначено «Готово для мода»."; return; }
                _note = "Запаковано " + count + ": " + Path.GetFileName(zip)
                    + " (на робочому столі) — надішли його."
                    + (warnings.Count > 0 ? " <color=#FF9A6A>Увага: " + warnings.Count
                        + " деталей не з гри — див. «список.txt» в архіві.</color>" : "");
                // Writes the packed count and archive path to the log, with any warnings joined.
                WsFiles.Log("packed " + count + " to " + zip
                    + (warnings.Count > 0 ? "; warnings: " + string.Join("; ", warnings.ToArray()) : ""));
                // показати, де лежить
                try { Application.OpenURL("file:///" + Path.GetDirectoryName(zip).Replace('\\', '/')); } catch { }
            }
            catch (System.Exception e)
            {
                _note = "Не вдалося запакувати: " + e.Message;
                WsFiles.Log("pack: " + e);
            }
        }

        // що в цю вкладку пускати: use — режим файлу

        static bool InTab(int tab, string use)
        {
            // Tab 0 and any unknown tab accept everything. Tab 4 takes every use value outside the
            // four known ones, including empty and null.
            switch (tab)
            {
                case 1: return use == "gear";       // для ворона
                case 2: return use == "perch" || use == "station";  // будується
                case 3: return use == "item";       // предмети
                case 4: return use != "gear" && use != "perch" && use != "station" && use != "item";  // інше
                default: return true;               // усі
            }
        }

        /// <summary>
        /// Counts the files that would appear under a tab, for the tab button label.
        /// </summary>
        int CountIn(int tab)
        {
            var n = 0;
            foreach (var f in _files)
                if (InTab(tab, WsFiles.UseOf(f))) n++;
            return n;
        }

        // === Деталі спроєктованої речі ===

        // змінює розмір усієї моделі разом: і місця деталей, і їхній розмір
        void Grow(float k)
        {
            // Scales positions and part sizes by the same factor, so the model grows around point
            // 0. For example, k = 2 moves (0.5, 1, 0) to (1, 2, 0). Seat scale is left unchanged.
            Change();
            foreach (var p in _m.Parts)
            {
                p.Pos *= k;
                if (p.Src != "@seat") p.Scale *= k;
            }
            // Clears pending field text so the edit fields show the new numbers.
            _fields.Clear();
            _note = "Уся модель: ×" + k.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)
                + ". «Назад (крок)» — скасувати.";
        }

        void Parts()
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label("Деталі моделі (" + _m.Parts.Count + ")", _head);
            GUILayout.FlexibleSpace();
            // Offers a seat button only while there are fewer than two seats and the model is not
            // gear or a station.
            var seats = _m.Seats;
            if (seats < 2 && (_m.Use ?? "") != "gear" && (_m.Use ?? "") != "station"
                    && GUILayout.Button(seats == 0 ? "+ Місце ворона" : "+ Друге місце"))
            {
                Add("@seat");
                // Add has just selected the new seat. It is placed at (0, 1, 0), or at (0.3, 1, 0)
                // for the second seat; Add does not floor-snap seats.
                _m.Parts[_sel].Pos = new Vector3(seats == 0 ? 0f : 0.3f, 1f, 0f);
            }
            GUILayout.EndHorizontal();

            _partScroll = GUILayout.BeginScrollView(_partScroll, GUILayout.Height(150f));
            for (var i = 0; i < _m.Parts.Count; i++)
            {
                var p = _m.Parts[i];
                // Marks parts whose source the catalog does not know, showing their raw Src.
                var missing = p.Src != "@seat" && WsCatalog.Find(p.Src) == null;
                var name = (i + 1) + ". " + (p.Src == "@seat" ? "<color=#FFD24A>◆ місце ворона</color>"
                    : WsCatalog.Label(p.Src))
                    + (missing ? " <color=#FF7A7A>(нема в грі: " + p.Src + ")</color>" : "");
                if (GUILayout.Button(name, i == _sel ? _on : _rowL)) _sel = i;
            }
            GUILayout.EndScrollView();

            // уся модель — разом
            GUILayout.BeginHorizontal();
            GUILayout.Label("Уся модель:", GUILayout.Width(80f));
            // The whole-model scale buttons are disabled while the model has no parts.
            GUI.enabled = _m.Parts.Count > 0;
            if (GUILayout.Button("×0.5")) Grow(0.5f);
            if (GUILayout.Button("−10%")) Grow(0.9f);
            if (GUILayout.Button("−1%")) Grow(0.99f);
            if (GUILayout.Button("+1%")) Grow(1.01f);
            if (GUILayout.Button("+10%")) Grow(1.10f);
            if (GUILayout.Button("×2")) Grow(2f);
            GUI.enabled = true;
            GUILayout.EndHorizontal();
        }

        // === Редагування вибраної деталі ===

        void EditBox()
        {
            var p = Sel;
            if (p == null)
            {
                GUILayout.Label("<color=#9A9A9A>Вибери деталь у списку чи клацни по ній на картинці.</color>", _small);
                return;
            }
            _editScroll = GUILayout.BeginScrollView(_editScroll);
            GUILayout.Label("Вибрана: " + (p.Src == "@seat" ? "місце ворона (куди він сяде; жовта риска — куди дивиться дзьоб)"
                : WsCatalog.Label(p.Src)), _small);

            Steps("Крок руху", MoveSteps, ref _moveStep, v => Mathf.RoundToInt(v * 100f) + " см");
            // Vec edits the part's Pos in place through ref, using the selected move step.
            Vec("Місце", ref p.Pos, MoveSteps[_moveStep], "pos", "м", new[] { "X ←→", "Y ↕", "Z ↗" });
            Steps("Крок повороту", TurnSteps, ref _turnStep, v => v.ToString("0") + "°");
            Vec("Поворот", ref p.Rot, TurnSteps[_turnStep], "rot", "°", new[] { "X", "Y", "Z" });
            Steps("Крок розміру", SizeSteps, ref _sizeStep, v => Mathf.RoundToInt(v * 100f) + "%");
            // Scale reads the size step itself.
            Scale(p);

            GUILayout.Space(4);
            GUILayout.BeginHorizontal();
            // The duplicate goes right after the original and becomes the selection.
            if (GUILayout.Button("Дублювати"))
            {
                Change();
                var c = p.Clone();
                _m.Parts.Insert(_sel + 1, c);
                _sel++;
            }
            // The click is only recorded here. The removal happens after the rest of the panel,
            // which still uses p, has been drawn on this pass.
            var del = GUILayout.Button("Видалити");
            // Moves the part one place up by removing it and inserting it at the previous index.
            // The selection follows the part.
            if (GUILayout.Button("Вище в списку") && _sel > 0)
            {
                Change();
                _m.Parts.RemoveAt(_sel);
                _sel--;
                _m.Parts.Insert(_sel, p);
            }
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            // Gear attaches at the bone at point 0, so it gets a "to bone" button instead of floor
            // or wall snapping.
            if (_m.Use == "gear")
            {
                // річ для ворона кріпиться в точці 0 — «кістці»
                if (GUILayout.Button("До кістки (у точку 0)")) { Change(); p.Pos = Vector3.zero; }
            }
            else if (_m.Wall ? GUILayout.Button("До стіни") : GUILayout.Button("На підлогу"))
            {
                // Wall-mounted models snap the back edge to the wall; others snap the bottom to
                // the floor.
                if (_m.Wall) ToWall(p); else Floor(p);
            }
            // These three buttons reset the horizontal position, the rotation and the scale.
            if (GUILayout.Button("По центру")) { Change(); p.Pos.x = 0f; p.Pos.z = 0f; }
            if (GUILayout.Button("Поворот 0")) { Change(); p.Rot = Vector3.zero; }
            if (GUILayout.Button("Розмір 1")) { Change(); p.Scale = Vector3.one; }
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            // Mirroring negates one scale axis.
            if (GUILayout.Button("Дзеркало X")) { Change(); p.Scale.x = -p.Scale.x; }
            if (GUILayout.Button("Дзеркало Z")) { Change(); p.Scale.z = -p.Scale.z; }
            // Adds a copy mirrored across the X = 0 plane: x is negated, and so are the y and z
            // rotations. For example, (0.4, 1, 0) at rotation (0, 30, 10) becomes (-0.4, 1, 0) at
            // (0, -30, -10).
            if (GUILayout.Button("Копія дзеркалом X"))
            {
                Change();
                var m = p.Clone();
                m.Pos.x = -m.Pos.x;
                m.Rot.y = -m.Rot.y;
                m.Rot.z = -m.Rot.z;
                _m.Parts.Insert(_sel + 1, m);
                _sel++;
            }
            GUILayout.EndHorizontal();

            // A seat shows the pose editor; every other part shows the colour and material editor.
            if (p.Src != "@seat") TintBox(p);
            else PoseBox();

            GUILayout.EndScrollView();

            // Removes the part after drawing. The selection moves to the new last part, or to -1
            // when the list is empty.
            if (del)
            {
                Change();
                _m.Parts.RemoveAt(_sel);
                if (_sel >= _m.Parts.Count) _sel = _m.Parts.Count - 1;
            }
        }

        void PerchBox()
        {
            var asPerch = _m.Use == "perch";
            var asItem = _m.Use == "item";
            var station = _m.Use == "station";
            var gear = _m.Use == "gear";
            // fresh means a new item: an item model that does not replace an existing one.
            var fresh = asItem && string.IsNullOrEmpty(_m.Replaces);

            GUILayout.BeginHorizontal();
            GUILayout.Label("Для мода", GUILayout.Width(70f));
            // Clicking the active use does nothing; any other use goes through SetUse.
            for (var i = 0; i < UseIds.Length; i++)
            {
                var on = (_m.Use ?? "") == UseIds[i];
                if (GUILayout.Button(UseNames[i], on ? _on : GUI.skin.button) && !on) SetUse(UseIds[i]);
            }
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            // The cost field appears for perches, stations, gear and new items. Typing in it is
            // not an undo step.
            if (asPerch || station || gear || fresh)
            {
                GUILayout.Label("Ціна", GUILayout.Width(36f));
                GUI.SetNextControlName("ws_cost");
                var cost = GUILayout.TextField(_m.Cost ?? "");
                if (cost != _m.Cost) { _m.Cost = cost; _dirty = true; }
                if (asPerch)
                {
                    GUILayout.Label("Сили/день", GUILayout.Width(70f));
                    // While PerDay is 0 or less, the field shows Perches.DailyCap. A changed value
                    // is rounded and clamped to 1..1000, so typing 12.6 stores 13.
                    var cur = _m.PerDay > 0f ? _m.PerDay : Perches.DailyCap;
                    var per = Num("perday", cur);
                    if (Mathf.Abs(per - cur) > 0.001f)
                    {
                        _m.PerDay = Mathf.Clamp(Mathf.Round(per), 1f, 1000f);
                        _dirty = true;
                    }
                }
            }
            GUILayout.EndHorizontal();
            if (gear)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label("Куди", GUILayout.Width(90f));
                // SlotOf gives the current slot, so the button that matches it is highlighted.
                var slot = RavenGear.SlotOf(_m);
                for (var i = 0; i < RavenGear.SlotIds.Length; i++)
                {
                    var on = slot == RavenGear.SlotIds[i];
                    if (GUILayout.Button(RavenGear.SlotNames[i], on ? _on : GUI.skin.button) && !on)
                    {   // перемикач — теж зміна моделі: інакше її «Назад» не повертає
                        Change();
                        _m.Slot = RavenGear.SlotIds[i];
                        WsStage.RavenAgain();   // слот міняється — ворона зібрати наново
                    }
                }
                // воронів двоє: на картинці — один із них
                if (GUILayout.Button(WsStage.GearMunin ? "На картинці: Мунін" : "На картинці: Хугін",
                    GUILayout.Width(150f))) WsStage.GearMunin = !WsStage.GearMunin;
                GUILayout.EndHorizontal();
                // For the neck slot, Follow "" makes the item move with the neck and "body" ties
                // it to the torso.
                if (slot == "neck")
                {
                    // кулон на грудях: річ тримається тулуба, а не шиї
                    var on = _m.Follow != "body";
                    var now = GUILayout.Toggle(on, " Рухається з шиєю (вимкни для кулона на грудях: тоді річ тримається тулуба й шиї не слухається)");
                    if (now != on) { Change(); _m.Follow = now ? "" : "body"; }
                }
                GUILayout.Label("<color=#9A9A9A>" + (slot == "head"
                    ? "Декоративна шапка: іде в пул шапок книги (відкривається довірою чи дарунком Одіна), не майструється. Точка 0 — голова ворона (череп із дзьобом), шапка повертається з нею"
                    : "Майструється на столі ворона. Точка 0 — "
                        + (slot == "legs" ? "ліва лапа (на праву — дзеркально, сама)"
                            : slot == "neck" ? "основа шиї ворона" : "спина ворона"))
                    + "; ворон — найбільшого розміру (найвища довіра), менші носять пропорційно менше.</color>", _small);
            }
            if (asItem) ItemBox(fresh);
            // An empty Station counts as the first station, and choosing the first station stores
            // "".
            if (asPerch || station)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label("Де будувати", GUILayout.Width(90f));
                for (var i = 0; i < StationIds.Length; i++)
                {
                    var on = (_m.Station ?? "") == StationIds[i]
                        || (string.IsNullOrEmpty(_m.Station) && i == 0);
                    if (GUILayout.Button(StationNames[i], on ? _on : GUI.skin.button) && !on)
                    { Change(); _m.Station = i == 0 ? "" : StationIds[i]; }
                }
                GUILayout.EndHorizontal();
            }
            // Floor or wall mounting applies only to models that are neither gear nor items.
            if (!gear && !asItem)
            {
                GUILayout.BeginHorizontal();
                if (GUILayout.Button("Стоїть на підлозі", !_m.Wall ? _on : GUI.skin.button) && _m.Wall)
                { Change(); _m.Mount = ""; }
                if (GUILayout.Button("Висить на стіні", _m.Wall ? _on : GUI.skin.button) && !_m.Wall)
                {
                    Change();
                    _m.Mount = "wall";
                    _note = "Настінна: точка 0 — місце на стіні, стіна — сітка Z = 0, модель перед нею (синя стрілка — від стіни).";
                }
                GUILayout.EndHorizontal();
            }
            // A perch without a seat gets a warning line.
            if (asPerch && _m.Seats == 0)
                GUILayout.Label("<color=#FF7A7A>Нема місця ворона — у грі цієї жердини не буде. Додай «+ Місце ворона» праворуч.</color>", _small);
            if (asPerch || station)
                GUILayout.Label("<color=#9A9A9A>id " + _m.Id + " · ціна: предмет:кількість через пробіл (Wood:10 Iron:2)"
                    + " · у молотку з'явиться після перезаходу у світ (у конфігу «Perches from workshop files» = true)</color>", _small);
            if (gear)
                GUILayout.Label("<color=#9A9A9A>id " + _m.Id + " · ціна: предмет:кількість через пробіл (Feathers:5 Iron:2)</color>", _small);
        }

        // предмет: або новий, або новий вигляд наявного (як-от Камінь долі)
        void ItemBox(bool fresh)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label("Що це", GUILayout.Width(90f));
            // Choosing a new item clears Replaces. Choosing one of the Replaceable ids, listed in
            // parallel with their names, stores that id instead.
            if (GUILayout.Button("Новий предмет", fresh ? _on : GUI.skin.button) && !fresh)
            { Change(); _m.Replaces = ""; }
            for (var i = 0; i < WsItems.Replaceable.Length; i++)
            {
                var id = WsItems.Replaceable[i];
                var on = _m.Replaces == id;
                if (GUILayout.Button("Вигляд: " + WsItems.ReplaceableNames[i],
                    on ? _on : GUI.skin.button) && !on)
                { Change(); _m.Replaces = id; }
            }
            GUILayout.EndHorizontal();
            if (fresh)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label("Стос", GUILayout.Width(36f));
                // Stack shows 20 while unset, and a changed value is rounded and clamped to
                // 1..999. Weight shows 0.5 while unset and is clamped to 0.01..100. Num has
                // already recorded the undo step.
                var st = Num("stack", _m.Stack > 0 ? _m.Stack : 20);
                if (Mathf.Abs(st - (_m.Stack > 0 ? _m.Stack : 20)) > 0.001f)
                { _m.Stack = Mathf.Clamp(Mathf.RoundToInt(st), 1, 999); _dirty = true; }
                GUILayout.Label("Вага", GUILayout.Width(36f));
                var w = Num("weight", _m.Weight > 0f ? _m.Weight : 0.5f);
                if (Mathf.Abs(w - (_m.Weight > 0f ? _m.Weight : 0.5f)) > 0.0001f)
                { _m.Weight = Mathf.Clamp(w, 0.01f, 100f); _dirty = true; }
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                GUILayout.Label("Де майструвати", GUILayout.Width(100f));
                for (var i = 0; i < StationIds.Length; i++)
                {
                    var on = (_m.Station ?? "") == StationIds[i]
                        || (string.IsNullOrEmpty(_m.Station) && i == 0);
                    if (GUILayout.Button(StationNames[i],
                        on ? _on : GUI.skin.button) && !on)
                    { Change(); _m.Station = i == 0 ? "" : StationIds[i]; }
                }
                GUILayout.EndHorizontal();
                // Further crafting stations from Perches.Tables, stored by their Prefab. The first
                // station row stays highlighted whenever Station is empty.
                var made = Perches.Tables;
                if (made.Count > 0)
                {
                    GUILayout.BeginHorizontal();
                    GUILayout.Label("", GUILayout.Width(100f));
                    foreach (var d in made)
                    {
                        var on = _m.Station == d.Prefab;
                        if (GUILayout.Button(d.Name, on ? _on : GUI.skin.button) && !on)
                        { Change(); _m.Station = d.Prefab; }
                    }
                    GUILayout.EndHorizontal();
                }
                GUILayout.Label("<color=#9A9A9A>id " + _m.Id + " · новий предмет поки лише матеріал (без дії)"
                    + " · ціна: предмет:кількість через пробіл"
                    + " · з'явиться після перезаходу у світ (у конфігу «Perches from workshop files» = true)</color>", _small);
            }
            else
                GUILayout.Label("<color=#9A9A9A>Предмет робить те саме, що й раніше; міняються лише його вигляд та іконка (знімок моделі)."
                    + " Після перезаходу у світ (у конфігу «Perches from workshop files» = true).</color>", _small);
        }

        void SetUse(string use)
        {
            // An id is derived from the name only while none exists, so renaming a model later
            // keeps its id. An empty cost gets "Wood:10".
            Change();
            _m.Use = use;
            if (use.Length > 0 && string.IsNullOrEmpty(_m.Id)) _m.Id = Perches.IdFor(_m.Name);
            if (use.Length > 0 && string.IsNullOrEmpty(_m.Cost)) _m.Cost = "Wood:10";
            // Gear cannot be wall-mounted, and it starts in the back slot when no slot is set.
            if (use == "gear")
            {
                _m.Mount = "";   // річ для ворона на стіну не вішають
                if (string.IsNullOrEmpty(_m.Slot)) _m.Slot = "back";
            }
            // The stage rebuilds its raven, since the use decides how the raven is shown.
            WsStage.RavenAgain();   // ворона зібрати наново
            _note = use == "perch" ? (_m.Seats == 0 ? "Жердині потрібне місце ворона: «+ Місце ворона» праворуч." : "Жердина.")
                : use == "station" ? "Стіл ворона: у грі E відкриває меню, де майструють речі для воронів."
                : use == "gear" ? "Річ для ворона: ворон на картинці, точка 0 — його кістка (спина, шия, ліва лапа чи голова для шапки). Зменш модель («Уся модель»), щоб пасувала."
                : use == "item" ? "Предмет: новий (з рецептом) або новий вигляд наявного (як-от Камінь долі). Модель лягає так, як на картинці; її середина — там, де предмет лежить."
                : "Просто модель.";
        }

        void PoseBox()
        {
            // пози ворона показуються тут, коли вибрано місце ворона:
            // сидить (звична) і стоїть
            GUILayout.Space(4f);
            GUILayout.Label("Пози ворона на жердині (°)", _head);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Сидить (звична)", !EditStand ? _on : GUI.skin.button)) EditStand = false;
            if (GUILayout.Button("Стоїть", EditStand ? _on : GUI.skin.button)) EditStand = true;
            GUILayout.EndHorizontal();
            GUILayout.Label("<color=#9A9A9A>Дві пози: прилетівши, ворон стає на жердину («стоїть»), потім сідає («сидить»);"
                + " зрідка встає і знову сідає. Кути — над звичайною позою ворона з гри;"
                + " лапи лишаються на місці ворона, тіло опускається саме."
                + " Пальці — три передні, задній палець — окремо. Спільні для обох місць.</color>", _small);
            // arr is the model's own array, so the edits below change the model directly.
            var arr = EditStand ? _m.Stand : _m.Pose;
            var key = EditStand ? "stand" : "pose";
            // Shares _turnStep with the rotation step picker, so choosing a step here also changes
            // it there.
            Steps("Крок кута", TurnSteps, ref _turnStep, v => v.ToString("0") + "°");
            var step = TurnSteps[_turnStep];
            for (var i = 0; i < arr.Length; i++)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(PoseNames[i], GUILayout.Width(110f));
                var v = arr[i];
                if (GUILayout.Button("−", GUILayout.Width(36f))) { Change(); v -= step; }
                v = Num(key + i, v);
                if (GUILayout.Button("+", GUILayout.Width(36f))) { Change(); v += step; }
                // Each angle is clamped, not wrapped, to ±180 on every pass.
                arr[i] = Mathf.Clamp(v, -180f, 180f);
                GUILayout.EndHorizontal();
            }
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Права = ліва"))
            {
                Change();
                // Copies left leg slots 0–3 onto right slots 4–7 and the left hind toe (9) onto
                // the right (10). Body tilt (8) is not touched.
                for (var i = 0; i < 4; i++) arr[i + 4] = arr[i];
                arr[10] = arr[9];
            }
            if (GUILayout.Button("Ліва = права"))
            {
                Change();
                for (var i = 0; i < 4; i++) arr[i] = arr[i + 4];
                arr[9] = arr[10];
            }
            if (GUILayout.Button("Скинути"))
            {
                Change();
                for (var i = 0; i < arr.Length; i++) arr[i] = 0f;
            }
            // "Присісти" appears only for the sitting pose and copies PerchPose.Squat over the
            // whole array.
            if (!EditStand && GUILayout.Button("Присісти"))
            {
                Change();
                Array.Copy(PerchPose.Squat, arr, arr.Length);
            }
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Draws one button per step value, labelled by text. Clicking one writes its index back
        /// through at.
        /// </summary>
        void Steps(string title, float[] steps, ref int at, Func<float, string> text)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(title, GUILayout.Width(110f));
            for (var i = 0; i < steps.Length; i++)
            {
                if (GUILayout.Button(text(steps[i]), i == at ? _on : GUI.skin.button)) at = i;
            }
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Each axis has −−, −, a typed field, + and ++, where the double buttons move five steps.
        /// </summary>
        void Vec(string title, ref Vector3 v, float step, string key, string unit, string[] names)
        {
            GUILayout.Label(title + " (" + unit + ")", _head);
            for (var a = 0; a < 3; a++)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(names[a], GUILayout.Width(50f));
                var val = v[a];
                if (GUILayout.Button("−−", GUILayout.Width(36f))) { Change(); val -= step * 5f; }
                if (GUILayout.Button("−", GUILayout.Width(36f))) { Change(); val -= step; }
                val = Num(key + a, val);
                if (GUILayout.Button("+", GUILayout.Width(36f))) { Change(); val += step; }
                if (GUILayout.Button("++", GUILayout.Width(36f))) { Change(); val += step * 5f; }
                // Rotations are wrapped into [-180, 180). For example, 190 becomes Repeat(370,
                // 360) - 180 = -170.
                if (key == "rot") val = Mathf.Repeat(val + 180f, 360f) - 180f;
                v[a] = val;
                GUILayout.EndHorizontal();
            }
        }

        void Scale(WsPart p)
        {
            GUILayout.Label("Розмір (1 = як у грі)", _head);
            var step = SizeSteps[_sizeStep];
            GUILayout.BeginHorizontal();
            GUILayout.Label("Увесь", GUILayout.Width(50f));
            // The double buttons compound five steps, so at 5% −− multiplies by 0.95^5 ≈ 0.774.
            if (GUILayout.Button("−−", GUILayout.Width(36f))) { Change(); p.Scale *= Mathf.Pow(1f - step, 5f); }
            if (GUILayout.Button("−", GUILayout.Width(36f))) { Change(); p.Scale *= 1f - step; }
            // The typed overall size is compared with the mean absolute axis size. A new value
            // rescales all axes by the ratio, keeping their proportions and mirror signs; values
            // of 0.001 or less are ignored.
            var avg = (Mathf.Abs(p.Scale.x) + Mathf.Abs(p.Scale.y) + Mathf.Abs(p.Scale.z)) / 3f;
            var nv = Num("scaleAll", avg);
            if (Mathf.Abs(nv - avg) > 0.0001f && nv > 0.001f) p.Scale *= nv / Mathf.Max(0.0001f, avg);
            if (GUILayout.Button("+", GUILayout.Width(36f))) { Change(); p.Scale *= 1f + step; }
            if (GUILayout.Button("++", GUILayout.Width(36f))) { Change(); p.Scale *= Mathf.Pow(1f + step, 5f); }
            GUILayout.EndHorizontal();
            var names = new[] { "X ←→", "Y ↕", "Z ↗" };
            for (var a = 0; a < 3; a++)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(names[a], GUILayout.Width(50f));
                var s = p.Scale[a];
                // The sign is remembered before editing, so a mirrored axis stays mirrored.
                var neg = s < 0f ? -1f : 1f;     // дзеркало не зникає саме
                if (GUILayout.Button("−−", GUILayout.Width(36f))) { Change(); s *= Mathf.Pow(1f - step, 5f); }
                if (GUILayout.Button("−", GUILayout.Width(36f))) { Change(); s *= 1f - step; }
                s = Num("scale" + a, s);
                if (GUILayout.Button("+", GUILayout.Width(36f))) { Change(); s *= 1f + step; }
                if (GUILayout.Button("++", GUILayout.Width(36f))) { Change(); s *= Mathf.Pow(1f + step, 5f); }
                // An axis magnitude below 0.001 becomes 0.001 with the remembered sign, so typing
                // 0 on a mirrored axis gives -0.001.
                if (Mathf.Abs(s) < 0.001f) s = 0.001f * neg;
                p.Scale[a] = s;
                GUILayout.EndHorizontal();
            }
        }

        // число в полі: незакінчене введення тримаємо, поки поле у фокусі
        float Num(string key, float v)
        {
            // The id combines key and selection, so the same field on different parts keeps
            // separate pending text.
            var id = "ws_" + key + "_" + _sel;
            string t;
            var focused = GUI.GetNameOfFocusedControl() == id;
            // While the field has focus and holds pending text, that text is shown unchanged.
            // Otherwise the value is shown with up to three decimals.
            if (!focused || !_fields.TryGetValue(id, out t))
                t = v.ToString("0.###", CultureInfo.InvariantCulture);
            GUI.SetNextControlName(id);
            var text = GUILayout.TextField(t, GUILayout.Width(70f));
            _fields[id] = text;
            float n;
            // The text is parsed only when it changed on this pass, with commas accepted, so "1,5"
            // reads as 1.5. Unparsable, NaN or infinite text keeps the old value while the typed
            // text stays in the field.
            if (text != t && float.TryParse(text.Replace(',', '.'), NumberStyles.Float,
                CultureInfo.InvariantCulture, out n) && !float.IsNaN(n) && !float.IsInfinity(n))
            {
                // A real change records an undo step and returns the new number.
                if (Mathf.Abs(n - v) > 0.00001f) { Change(); return n; }
            }
            return v;
        }

        // до стіни: задній край деталі — на Z = 0
        void ToWall(WsPart p)
        {
            // Measures the selected part's bounds and moves it along z so its lowest z lands on 0;
            // for example, min.z of 0.3 lowers Pos.z by 0.3. Without a view or bounds, nothing
            // happens.
            var now = WsStage.View == null ? null : WsStage.View.BoundsOf(_sel);
            if (now == null) return;
            Change();
            p.Pos.z -= now.Value.min.z;
        }

        void Floor(WsPart p)
        {
            var now = WsStage.View == null ? null : WsStage.View.BoundsOf(_sel);
            if (now == null) return;
            Change();
            // Uses the same bottom measure as FloorSoon but moves the part in both directions, so
            // parts floating above are lowered as well.
            var bottom = now.Value.min.y - 9300f;
            p.Pos.y -= bottom;
        }

        void SoftChange()
        {
            // Slider moves record a snapshot only after 0.8 s without one, so one continuous drag
            // becomes a single undo step. The timestamp updates on every call.
            if (Time.unscaledTime - _softAt > 0.8f) Change();
            _softAt = Time.unscaledTime;
            _dirty = true;
        }

        bool Swatch(Color c, bool picked)
        {
            // A 24×20 button filled with the colour, inset by 2 px, and marked with a dot when
            // picked. GUI.color is restored afterwards.
            var r = GUILayoutUtility.GetRect(24f, 20f, GUILayout.Width(24f), GUILayout.Height(20f));
            var click = GUI.Button(r, "");
            var was = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(new Rect(r.x + 2f, r.y + 2f, r.width - 4f, r.height - 4f), Texture2D.whiteTexture);
            GUI.color = was;
            if (picked) GUI.Label(new Rect(r.x + 7f, r.y + 1f, r.width, r.height), "<b>•</b>", _small);
            return click;
        }

        float _softAt;
        bool _dragged, _favOnly, _favWas;
        Vector2 _downAt;
        bool _pickMat;
        /// <summary>
        /// Static, so the copied tint is shared across instances and models. Null stands for "no
        /// tint".
        /// </summary>
        static Color? _clipTint;

        void TintBox(WsPart p)
        {
            GUILayout.Space(6f);
            GUILayout.Label("Колір і матеріал", _head);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(p.Tinted ? "Відтінок: є" : "Відтінок: нема",
                p.Tinted ? _on : GUI.skin.button, GUILayout.Width(120f)))
            { Change(); p.Tinted = !p.Tinted; }
            if (GUILayout.Button("Копіювати"))
            {
                // Copies the tint, or null when the part is untinted; pasting restores either
                // state.
                _clipTint = p.Tinted ? (Color?)p.Tint : null;
                _note = p.Tinted ? "Колір скопійовано." : "Скопійовано «без відтінку».";
            }
            if (GUILayout.Button("Вставити"))
            {
                Change();
                p.Tinted = _clipTint != null;
                if (_clipTint != null) p.Tint = _clipTint.Value;
            }
            if (GUILayout.Button("На всі деталі"))
            {
                Change();
                // Copies the tint state and colour to every non-seat part.
                foreach (var q in _m.Parts)
                    if (q.Src != "@seat") { q.Tinted = p.Tinted; q.Tint = p.Tint; }
                _note = "Відтінок цієї деталі — на всіх.";
            }
            GUILayout.EndHorizontal();
            if (p.Tinted)
            {
                // Swatch comparison is exact colour equality, so a colour set with the sliders
                // shows no dot.
                for (var row = 0; row < 2; row++)
                {
                    GUILayout.BeginHorizontal();
                    for (var i = row * 8; i < row * 8 + 8; i++)
                        if (Swatch(Swatches[i], p.Tint == Swatches[i]))
                        {
                            Change();
                            p.Tint = Swatches[i];
                        }
                    GUILayout.EndHorizontal();
                }
                // точний колір — кодом, щоб зійшовся без «майже»
                GUILayout.BeginHorizontal();
                GUILayout.Label("Код #", GUILayout.Width(44f));
                // The hex field keeps pending text like Num. A value is applied only at six
                // characters, when it parses, and when it differs from the current RGB code.
                var hex = ColorUtility.ToHtmlStringRGB(p.Tint);
                var hexId = "ws_hex_" + _sel;
                string hex2;
                if (GUI.GetNameOfFocusedControl() != hexId || !_fields.TryGetValue(hexId, out hex2))
                    hex2 = hex;
                GUI.SetNextControlName(hexId);
                var hex3 = GUILayout.TextField(hex2, GUILayout.Width(80f));
                _fields[hexId] = hex3;
                if (hex3 != hex2 && hex3.Length == 6 && ColorUtility.TryParseHtmlString("#" + hex3, out var ch)
                    && ColorUtility.ToHtmlStringRGB(ch) != hex)
                { Change(); p.Tint = ch; }
                var swRect = GUILayoutUtility.GetRect(40f, 20f, GUILayout.Width(40f), GUILayout.Height(20f));
                var was = GUI.color;
                GUI.color = p.Tint;
                GUI.DrawTexture(swRect, Texture2D.whiteTexture);
                GUI.color = was;
                GUILayout.EndHorizontal();
                // Channels range over 0..1.5, so colours can be brighter than white.
                p.Tint.r = Slider("R", p.Tint.r, 1.5f);
                p.Tint.g = Slider("G", p.Tint.g, 1.5f);
                p.Tint.b = Slider("B", p.Tint.b, 1.5f);
                // яскравість: міняємо, тримаючи відтінок
                var lum = Mathf.Max(0.001f, Mathf.Max(p.Tint.r, Mathf.Max(p.Tint.g, p.Tint.b)));
                var nlum = Slider("Яскр.", lum, 1.5f);
                if (Mathf.Abs(nlum - lum) > 0.0001f)
                {
                    var k = Mathf.Max(0.001f, nlum) / lum;
                    p.Tint = new Color(p.Tint.r * k, p.Tint.g * k, p.Tint.b * k, 1f);
                }
            }
            // Effects-only parts end the panel here, with no material, glow or effect controls.
            if (WsCatalog.FxOnly(p.Src))
            {
                GUILayout.Label("<color=#9A9A9A>Відтінок фарбує вогник, іскри й світло ефекту.</color>", _small);
                return;
            }
            GUILayout.Label("Матеріал: " + (string.IsNullOrEmpty(p.Mat) ? "свій" : WsCatalog.Label(p.Mat)), _small);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(_pickMat ? "Вибери деталь ліворуч…" : "Узяти з іншої деталі…",
                _pickMat ? _on : GUI.skin.button))
            {
                // Toggles pick mode. The next catalog row click then sets this part's material.
                _pickMat = !_pickMat;
                _note = _pickMat ? "Клацни у списку ліворуч деталь, з якої взяти матеріал (дерево, залізо, камінь…)." : "";
            }
            // Resetting the material is possible only when the part has one.
            GUI.enabled = !string.IsNullOrEmpty(p.Mat);
            if (GUILayout.Button("Скинути матеріал", GUILayout.Width(130f)))
            { Change(); p.Mat = ""; _pickMat = false; _note = "Матеріал — знову свій."; }
            GUI.enabled = true;
            if (GUILayout.Button("На всі деталі", GUILayout.Width(110f)))
            {
                Change();
                foreach (var q in _m.Parts) if (q.Src != "@seat") q.Mat = p.Mat;
            }
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(p.Glow ? "Світіння: є" : "Світіння: нема",
                p.Glow ? _on : GUI.skin.button, GUILayout.Width(120f)))
            { Change(); p.Glow = !p.Glow; }
            if (p.Glow)
            {
                foreach (var g in GlowSwatches)
                    if (Swatch(g, p.GlowColor == g))
                    {
                        Change();
                        p.GlowColor = g;
                    }
            }
            GUILayout.EndHorizontal();
            // The glow strength slider runs from 0 to 5.
            if (p.Glow) p.GlowPower = Slider("Сила", p.GlowPower, 5f);
            // The live effect toggle appears only for parts that have an effect or already have it
            // switched on.
            if (p.Fx || WsCatalog.HasFx(p.Src))
            {
                GUILayout.BeginHorizontal();
                if (GUILayout.Button(p.Fx ? "Живий ефект: є" : "Живий ефект: нема",
                    p.Fx ? _on : GUI.skin.button, GUILayout.Width(150f)))
                {
                    Change();
                    p.Fx = !p.Fx;
                    _note = p.Fx ? "Деталь показує свій ефект, як у грі: вогник, іскри, світло."
                                 : "Ефект деталі вимкнено.";
                }
                GUILayout.Label("вогник, іскри, світло — як у грі", _small);
                GUILayout.EndHorizontal();
            }
            // The reset clears the tint, material and glow, but leaves the glow colour and the Fx
            // flag as they are.
            var any = p.Tinted || !string.IsNullOrEmpty(p.Mat) || p.Glow;
            GUI.enabled = any;
            if (GUILayout.Button("Скинути вигляд деталі (як у гри)"))
            {
                Change();
                p.Tinted = false;
                p.Tint = Color.white;
                p.Mat = "";
                p.Glow = false;
                _pickMat = false;
                _note = "Вигляд деталі скинуто: без відтінку, свій матеріал, без світіння.";
            }
            GUI.enabled = true;
        }

        float Slider(string name, float v, float max)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(name, GUILayout.Width(40f));
            var n = GUILayout.HorizontalSlider(v, 0f, max);
            GUILayout.Label(n.ToString("0.00"), GUILayout.Width(36f));
            GUILayout.EndHorizontal();
            // Returns the slider value and records a soft undo step only when it moved by more
            // than 0.0001.
            if (Mathf.Abs(n - v) > 0.0001f) SoftChange();
            return n;
        }
    }
}
