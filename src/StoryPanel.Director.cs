/*
 * Draws the blueprint builder panel and the director tab, and overlays ground markers on the game
 * view. Build lays out a fixed-width blueprint list beside a scrolling column of three steps:
 * save, handle the picked blueprint, and story marks. It passes user actions to Blueprint,
 * StoryPlaces, LocPanel and ErrandMap, and shows each returned message through Note. WorldMarks
 * draws only on Repaint events and reuses the ring points cached by RingPoints until the player
 * moves or the radius changes. DirOpen and DirectorTabDraw select and show a scene, and DirLoad
 * parses one scene step's words back into the editor fields through DirNum, DirOwn and DirWord.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace WeldaVex
{
    internal partial class StoryPanel : MonoBehaviour
    {
        /// <summary>
        /// Overwrite, place and delete all need two clicks. The first click stores the blueprint
        /// name in _confirmSave, _confirmPlace or _confirmDelete, and a second click on the same
        /// name performs the action. Every Begin call below is paired with an End call, because
        /// IMGUI layout breaks if they are unbalanced.
        /// </summary>
        private void Build()
        {
            Player p = Player.m_localPlayer;

            GUILayout.BeginHorizontal();
            GUILayout.BeginVertical(GUILayout.Width(250f));
            GUILayout.Label("Мої креслення", _head);
            List<string> names = _names;
            _listScroll = GUILayout.BeginScrollView(_listScroll, GUILayout.Height(300f));
            if (names.Count == 0) GUILayout.Label("Ще жодного. Збережи будівлю праворуч (крок 1).", _hint);
            foreach (string n in names)
            {
                // The ghost's blueprint gets a prefix so it can be picked out in the list. The
                // selected entry is drawn with the _sel style.
                if (GUILayout.Button((n == Blueprint.GhostName ? "[привид] " : "") + n, n == _picked ? _sel : GUI.skin.button))
                {
                    _picked = n;
                    // Picking an entry reloads _info, and Step 2 is drawn only while _info is
                    // non-null.
                    _info = Blueprint.Describe(n);
                    _confirmDelete = "";   // підтвердження видалення не переживає переходу до іншого креслення
                    _confirmPlace = "";
                }
            }
            GUILayout.EndScrollView();
            if (GUILayout.Button("+ Нове креслення", new GUILayoutOption[0]))
            {
                // Starting a new blueprint only clears the name and any pending overwrite
                // confirmation and shows instructions. Nothing is saved until the Step 1 button is
                // used.
                _saveName = "";
                _confirmSave = "";
                Note = "Нове креслення: впиши назву в кроці 1 (латиницею), стань у центр будівлі, подивись на вхід і натисни «Зберегти».";
            }
            if (GUILayout.Button("Оновити список", new GUILayoutOption[0])) Refresh();
            if (GUILayout.Button("Локації сюжету: стани, шари, нова локація… (F10)", new GUILayoutOption[0]))
                Note = LocPanel.Toggle();
            GUILayout.Space(10f);
            GUILayout.Label("Як це працює", _head);
            GUILayout.Label(
                "1. Будуєш у грі (devcommands, nocost).\n" +
                "2. Зберігаєш: усе в колі стає кресленням — лише форма, без вмісту скринь.\n" +
                "3. Обираєш креслення зліва → привид → зсуваєш → ставиш.\n" +
                "4. Місця (мітки) в колі зберігаються разом із будівлею й переїжджають з нею.", _hint);
            GUILayout.EndVertical();

            GUILayout.Space(12f);
            _rightScroll = GUILayout.BeginScrollView(_rightScroll);
            GUILayout.BeginVertical();

            GUILayout.Label("Крок 1 · Зберегти будівлю в креслення", _head);
            GUILayout.Label("Стань у центр будівлі на підлогу й подивись на вхід — це буде центр і «перед» креслення (на землі видно кільце й золоту стрілку).", _hint);
            GUILayout.BeginHorizontal();
            GUILayout.Label("Назва:", GUILayout.Width(70f));
            _saveName = GUILayout.TextField(_saveName, 40, GUILayout.Width(200f));
            // An invalid name shows a warning in the _warn style. A valid name that is already in
            // the list shows the backup hint, and any other valid name shows nothing.
            GUILayout.Label(Blueprint.GoodName(_saveName) ? (names.Contains(_saveName) ? "є таке — старе піде в .bak" : "") : "лише латиниця, цифри, _ -", Blueprint.GoodName(_saveName) ? _hint : _warn);
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label("Радіус: " + Mathf.RoundToInt(_radius) + " м", GUILayout.Width(110f));
            // The slider value is rounded to whole metres in the range 5 to 80. A changed radius
            // no longer equals _ringRadius, so WorldMarks rebuilds the ring.
            _radius = Mathf.Round(GUILayout.HorizontalSlider(_radius, 5f, 80f, GUILayout.Width(300f)));
            _ring = GUILayout.Toggle(_ring, " кільце на землі");
            GUILayout.EndHorizontal();
            // Above 1500 pieces the count label adds a performance caution.
            GUILayout.Label("У колі зараз: " + _countPieces + " елементів, " + _countKinds + " видів" + (_countPieces > 1500 ? " — багато, перевіримо, чи не просідає гра" : ""));
            if (_countOdd.Count > 0) GUILayout.Label("Схоже не на ванільні (з інших модів?): " + string.Join(", ", _countOdd.ToArray()), _warn);
            // Saving stays disabled until the name is valid and at least one piece lies inside the
            // circle.
            GUI.enabled = Blueprint.GoodName(_saveName) && _countPieces > 0;
            {
                bool exists = names.Contains(_saveName);
                // Editing the name after the first overwrite click drops the confirmation. For
                // example, a click armed for "a" is cleared once the field reads "b", so "b" needs
                // its own two clicks.
                if (_confirmSave.Length > 0 && _confirmSave != _saveName) _confirmSave = "";
                string lab = !exists ? "Зберегти нове «" + _saveName + "»" :
                             _confirmSave == _saveName ? "Точно перезаписати «" + _saveName + "»? (старе піде в .bak)" : "Перезаписати «" + _saveName + "»";
                if (GUILayout.Button(lab, GUILayout.Height(30f)))
                {
                    // An existing name takes two clicks, and a new name saves on the first click.
                    if (exists && _confirmSave != _saveName) _confirmSave = _saveName;
                    else
                    {
                        // After saving, the new blueprint becomes the selection and the list is
                        // reloaded.
                        Note = Blueprint.Save(p, _saveName, _radius, false);
                        _picked = _saveName;
                        _confirmSave = "";
                        Refresh();
                    }
                }
            }
            GUI.enabled = true;

            GUILayout.Space(14f);
            GUILayout.Label("Крок 2 · Обране креслення" + (_picked.Length > 0 ? ": " + _picked : ""), _head);
            if (_info == null) GUILayout.Label("Обери креслення зліва.", _hint);
            else
            {
                GUILayout.Label(_info.Pieces + " елементів, " + _info.Kinds + " видів · розмір ≈ " +
                    Mathf.RoundToInt(_info.Size.x) + " × " + Mathf.RoundToInt(_info.Size.z) + " м, висота " + Mathf.RoundToInt(_info.Size.y) + " м · міток: " + _info.Marks.Count);
                GUILayout.BeginHorizontal();
                // The ghost is placed at the player's position and facing. When the ghost already
                // shows this blueprint, the label reads as bringing it back to the player.
                if (GUILayout.Button(Blueprint.GhostName == _picked ? "Привид — до мене" : "Показати привида тут", GUILayout.Height(28f)))
                    Note = Blueprint.Preview(_picked, p.transform.position, Blueprint.Facing(p));
                // Hiding is enabled only while a ghost exists.
                GUI.enabled = Blueprint.Ghost != null;
                if (GUILayout.Button("Сховати привида", GUILayout.Height(28f))) Note = Blueprint.GhostOff();
                GUI.enabled = true;
                GUILayout.EndHorizontal();
                // Nudge controls appear only when the ghost shows the picked blueprint, so moves
                // always act on what will be placed.
                if (Blueprint.Ghost != null && Blueprint.GhostName == _picked)
                {
                    Transform g = Blueprint.Ghost.transform;
                    GUILayout.Label("Зсунути привида (крок " + (_step >= 1f ? "1 м" : "0.1 м") + ", поворот " + (_step >= 1f ? "15°" : "1°") + "):", _hint);
                    GUILayout.BeginHorizontal();
                    // One button switches the step between 1 m and 0.1 m. The step also selects
                    // the rotation increment, 15° for 1 m and 1° for 0.1 m.
                    if (GUILayout.Button(_step >= 1f ? "Крок: 1 м" : "Крок: 0.1 м", GUILayout.Width(110f))) _step = (_step >= 1f) ? 0.1f : 1f;
                    // Directions come from the ghost's own transform, so left, right, forward and
                    // back follow its current rotation rather than the world axes. After a 90°
                    // turn, "forward" moves along what used to be its right.
                    Vector3 fwd = g.forward; Vector3 right = g.right;
                    if (GUILayout.Button("◀ ліворуч", new GUILayoutOption[0])) g.position -= right * _step;
                    if (GUILayout.Button("праворуч ▶", new GUILayoutOption[0])) g.position += right * _step;
                    if (GUILayout.Button("▲ вперед", new GUILayoutOption[0])) g.position += fwd * _step;
                    if (GUILayout.Button("▼ назад", new GUILayoutOption[0])) g.position -= fwd * _step;
                    GUILayout.EndHorizontal();
                    GUILayout.BeginHorizontal();
                    if (GUILayout.Button("⤒ вище", new GUILayoutOption[0])) g.position += Vector3.up * _step;
                    if (GUILayout.Button("⤓ нижче", new GUILayoutOption[0])) g.position -= Vector3.up * _step;
                    // Transform.Rotate turns about the ghost's local vertical axis, with a
                    // negative angle for the left button.
                    if (GUILayout.Button("⟲ повернути", new GUILayoutOption[0])) g.Rotate(0f, -(_step >= 1f ? 15f : 1f), 0f);
                    if (GUILayout.Button("повернути ⟳", new GUILayoutOption[0])) g.Rotate(0f, (_step >= 1f ? 15f : 1f), 0f);
                    GUILayout.EndHorizontal();
                }
                GUILayout.Space(4f);
                // When the ghost is active for this blueprint, placement uses the ghost's pose.
                // Otherwise it uses the player's position and facing.
                bool fromGhost = Blueprint.Ghost != null && Blueprint.GhostName == _picked;
                // The place button is disabled while Blueprint.Placing is true.
                GUI.enabled = !Blueprint.Placing;
                string pl = _confirmPlace == _picked ? "Точно поставити? Натисни ще раз" : fromGhost ? "Поставити по-справжньому там, де привид" : "Поставити по-справжньому тут (де стоїш, дивлячись уперед)";
                if (GUILayout.Button(pl, GUILayout.Height(30f)))
                {
                    if (_confirmPlace != _picked) _confirmPlace = _picked;
                    else
                    {
                        _confirmPlace = "";
                        Note = fromGhost ? Blueprint.Place(_picked, Blueprint.Ghost.transform.position, Blueprint.Ghost.transform.rotation, false)
                                         : Blueprint.Place(_picked, p.transform.position, Blueprint.Facing(p), false);
                    }
                }
                // Undo is enabled only when the last placement recorded pieces and no placement is
                // running.
                GUI.enabled = Blueprint.LastCount > 0 && !Blueprint.Placing;
                if (GUILayout.Button("Прибрати останнє поставлене" + (Blueprint.LastCount > 0 ? " («" + Blueprint.LastName + "», " + Blueprint.LastCount + ")" : " (до виходу з гри)"), new GUILayoutOption[0]))
                    Note = Blueprint.Undo();
                GUI.enabled = true;
                // Deleting uses the same two-click pattern and reloads the list afterwards.
                if (GUILayout.Button(_confirmDelete == _picked ? "Точно видалити файл «" + _picked + "»? Натисни ще раз" : "Видалити креслення", new GUILayoutOption[0]))
                {
                    if (_confirmDelete != _picked) _confirmDelete = _picked;
                    else { _confirmDelete = ""; Note = Blueprint.Delete(_picked); Refresh(); }
                }
                GUILayout.Label("Поставлена так будівля не зношується й не падає без опори. Землю під нею мод поки не рівняє — бери рівне місце або глибокий фундамент.", _hint);
            }

            GUILayout.Space(14f);
            GUILayout.Label("Крок 3 · Місця (мітки сюжету)", _head);
            GUILayout.Label("Мітка — іменована точка у світі: де вогнище, де сяде актор, звідки дивиться камера. Ставиться там, де стоїш, і дивиться туди, куди дивишся. Мітки в колі креслення зберігаються з ним.", _hint);
            GUILayout.BeginHorizontal();
            GUILayout.Label("Назва:", GUILayout.Width(70f));
            _placeName = GUILayout.TextField(_placeName, 48, GUILayout.Width(200f));
            // The button is disabled for invalid names. Its label changes when a mark with this
            // name already exists, but the same Set call runs either way.
            GUI.enabled = StoryPlaces.GoodName(_placeName);
            if (GUILayout.Button(StoryPlaces.Find(_placeName) != null ? "Перенести сюди" : "Поставити мітку тут", GUILayout.Width(180f)))
                Note = StoryPlaces.Set(_placeName, p.transform.position, Blueprint.Facing(p).eulerAngles.y);
            GUI.enabled = true;
            _showPlaces = GUILayout.Toggle(_showPlaces, " видно у світі");
            GUILayout.EndHorizontal();
            if (_placeName.Length > 0 && !StoryPlaces.GoodName(_placeName)) GUILayout.Label("лише латиниця, цифри, _ - .", _warn);
            var all = StoryPlaces.All;
            if (all.Count == 0) GUILayout.Label("Міток ще нема.", _hint);
            // The list height is 30 plus 28 per mark, capped at 200. For example, 3 marks give 114
            // and 7 marks give 226, which is capped to 200.
            _placeScroll = GUILayout.BeginScrollView(_placeScroll, GUILayout.Height(Mathf.Min(200f, 30f + all.Count * 28f)));
            // The mark chosen for removal is recorded here and removed only after the loop and
            // EndScrollView. This keeps the collection being enumerated unchanged during
            // iteration.
            StoryPlaces.Place remove = null;
            foreach (StoryPlaces.Place q in all)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(q.Name, GUILayout.Width(220f));
                GUILayout.Label(Mathf.RoundToInt(Vector3.Distance(p.transform.position, q.Pos)) + " м", GUILayout.Width(70f));
                // Teleports the local player to the mark's position.
                if (GUILayout.Button("Туди", GUILayout.Width(70f))) ErrandMap.Teleport(p, q.Pos);
                if (GUILayout.Button("Назва → поле", GUILayout.Width(110f))) _placeName = q.Name;
                if (GUILayout.Button("Видалити", GUILayout.Width(90f))) remove = q;
                GUILayout.EndHorizontal();
            }
            GUILayout.EndScrollView();
            if (remove != null) Note = StoryPlaces.Remove(remove.Name);

            GUILayout.EndVertical();
            GUILayout.EndScrollView();
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Позначки у світі: на вкладці креслень — кільце радіусу зі стрілкою
        /// «перед»; якщо ввімкнено показ місць — назва й точка зі стрілкою
        /// для кожної мітки в 150 м від камери.
        /// </summary>
        private void WorldMarks()
        {
            Player p = Player.m_localPlayer;
            // Uses the game camera when one exists and otherwise falls back to Camera.main.
            Camera cam = GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : Camera.main;
            // Drawing only on Repaint emits each dot once per frame instead of again during the
            // layout and input passes.
            if (p == null || cam == null || Event.current.type != EventType.Repaint) return;

            if (_tab == 1 && _ring)
            {
                Vector3 c = p.transform.position;
                // The ring is rebuilt when the cache is unset (NaN x), when the player has moved
                // more than 0.5 m (0.25 is 0.5 squared), or when the radius has changed.
                if (float.IsNaN(_ringFor.x) || (c - _ringFor).sqrMagnitude > 0.25f || _ringRadius != _radius) RingPoints(c);
                foreach (Vector3 w in _ringPts) Dot(cam, w, _dot, 5f);
                Vector3 fwd = Blueprint.Facing(p) * Vector3.forward;
                // The facing arrow is 8 dots spaced 0.5 m apart from 0.5 to 4 m. The last two
                // dots, at 3.5 and 4 m, are drawn larger to form the head.
                for (float d = 0.5f; d <= 4f; d += 0.5f) Dot(cam, c + fwd * d + Vector3.up * 0.1f, _dotGold, d >= 3.5f ? 10f : 6f);
            }
            if (_showPlaces)
                foreach (StoryPlaces.Place q in StoryPlaces.All)
                {
                    // Marks farther than 150 m from the camera are skipped.
                    if (Vector3.Distance(cam.transform.position, q.Pos) > 150f) continue;
                    Vector3 s = cam.WorldToScreenPoint(q.Pos + Vector3.up * 1.6f);
                    // A non-positive screen z means the point is behind the camera.
                    if (s.z <= 0f) continue;
                    // WorldToScreenPoint measures y from the bottom while GUI measures from the
                    // top, so y is flipped. The 180 by 24 label is centred horizontally on the
                    // point.
                    Rect rr = new Rect(s.x - 90f, Screen.height - s.y - 12f, 180f, 24f);
                    GUI.color = new Color(1f, 0.83f, 0.3f);
                    GUI.Label(rr, "◆ " + q.Name, _head);
                    // The colour is reset so later GUI drawing is not tinted gold.
                    GUI.color = Color.white;
                    Dot(cam, q.Pos + Vector3.up * 0.1f, _dotGold, 9f);
                    // A second dot 1 m along the mark's yaw shows which way it faces.
                    Vector3 fwd2 = Quaternion.Euler(0f, q.Yaw, 0f) * Vector3.forward;
                    Dot(cam, q.Pos + fwd2 * 1f + Vector3.up * 0.1f, _dotGold, 5f);
                }
        }

        /// <summary>
        /// Caches points around c on the ground, together with the position and radius they were
        /// built for. The point count is round(radius × 3), clamped to 48–240, so 5 m gives 48, 30
        /// m gives 90 and 80 m gives 240.
        /// </summary>
        private void RingPoints(Vector3 c)
        {
            _ringFor = c;
            _ringRadius = _radius;
            _ringPts.Clear();
            int n = Mathf.Clamp(Mathf.RoundToInt(_radius * 3f), 48, 240);
            for (int i = 0; i < n; i++)
            {
                float a = i * Mathf.PI * 2f / n;
                Vector3 p = new Vector3(c.x + Mathf.Cos(a) * _radius, c.y, c.z + Mathf.Sin(a) * _radius);
                float g;
                // Ground height is probed from 60 m above the centre and the point is lifted 0.15
                // m. Without ZoneSystem, or when no ground is found, the point keeps the centre's
                // height.
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(new Vector3(p.x, c.y + 60f, p.z), out g)) p.y = g + 0.15f;
                _ringPts.Add(p);
            }
        }

        /// <summary>
        /// Draws a size-by-size texture centred on a world point and does nothing when the point is
        /// behind the camera.
        /// </summary>
        private static void Dot(Camera cam, Vector3 w, Texture2D t, float size)
        {
            Vector3 s = cam.WorldToScreenPoint(w);
            if (s.z <= 0f) return;
            GUI.DrawTexture(new Rect(s.x - size * 0.5f, Screen.height - s.y - size * 0.5f, size, size), t);
        }

        /// <summary>
        /// Selects the scene, resets _dirStep to -1 and switches to tab 7. A named place is
        /// resolved through Locs.Get, falling back to the raw name. If the scene has no place,
        /// _dirLoc keeps its previous value.
        /// </summary>
        private void DirOpen(StoryScenes.SceneDef d)
        {
            _dirScene = d.Id;
            _dirStep = -1;
            if (d.Place.Length > 0)
            {
                Loc li = Locs.Get(d.Place);
                _dirLoc = li != null ? li.Id : d.Place;
            }
            _tab = 7;
        }

        /// <summary>Перенести вже готовий текст простого кадру в поля вікна.</summary>
        private void DirLoad(StoryScenes.Step st)
        {
            string[] w = st.W;
            // Word 1 is the step kind, so a step with fewer than two words is ignored.
            if (w.Length < 2) return;
            int k = Array.IndexOf(DirKinds, w[1]);
            // Only kinds listed in DirKinds can be loaded into fields. Any other kind leaves the
            // fields unchanged.
            if (k < 0) { Note = "Цей крок — кадр із місця: міняється лише текстом."; return; }
            _dirKind = k;
            // Flags and keyword values are searched anywhere after word 0. Missing keywords give
            // blend 1.5, fov 0 and live 0.
            _dirCut = Array.IndexOf(w, "cut") > 0;
            _dirWait = Array.IndexOf(w, "wait") > 0;
            _dirBlend = DirWord(w, "blend", 1.5f);
            _dirFov = DirWord(w, "fov", 0f);
            _dirLive = DirWord(w, "live", 0f);
            int ei = Array.IndexOf(w, "ease");
            // The word after "ease" is looked up in Eases. An unknown or missing name gives index
            // 0.
            _dirEase = ei > 0 && ei + 1 < w.Length ? Mathf.Max(0, Array.IndexOf(Eases, w[ei + 1])) : 0;
            int li2 = Array.IndexOf(w, "look");
            _dirLook = li2 > 0 && li2 + 1 < w.Length ? w[li2 + 1] : "";
            StoryScenes.Framing fr;
            // Positional arguments are read only when the step has enough words, otherwise the
            // fields keep their previous values. For example, "move" needs words 2 to 4.
            switch (w[1])
            {
                case "shot":
                    if (w.Length > 2) _shotA = w[2];
                    break;
                case "move":
                    if (w.Length > 4) { _shotA = w[2]; _shotB = w[3]; _dirSecs = DirNum(w, 4, _dirSecs); }
                    break;
                case "orbit":
                    // For orbit, word 2 is the look target and replaces any "look" keyword value
                    // read above.
                    if (w.Length > 6) { _dirLook = w[2]; _dirRadius = DirNum(w, 3, _dirRadius); _dirHeight = DirNum(w, 4, _dirHeight); _dirDeg = DirNum(w, 5, _dirDeg); _dirSecs = DirNum(w, 6, _dirSecs); }
                    break;
                case "face":
                    // Face and follow use DirOwn, so defaults apply when their leading arguments
                    // are not numbers.
                    _dirFaceDeg = DirOwn(w, 2, 28f);
                    _dirFaceFar = DirOwn(w, 3, 1.15f);
                    break;
                case "follow":
                    _dirSide = DirOwn(w, 2, 0.32f);
                    _dirUp = DirOwn(w, 3, 0.08f);
                    _dirBack = DirOwn(w, 4, 0.95f);
                    break;
                case "on":
                case "shoulder":
                case "two":
                    fr = StoryScenes.ReadFraming(w);
                    int ai = Array.IndexOf(StoryScenes.OnAngleDeg, fr.Angle);
                    _dirWho = fr.A; _dirWith = fr.B; _dirSize = fr.Size; _dirTilt = fr.Tilt; _dirTrack = fr.Track; _dirLineSide = fr.Side;
                    _dirPushM = fr.PushM; _dirPushS = fr.PushS;
                    // An empty _dirAngle means no angle was given. A value found in OnAngleDeg
                    // takes the matching name from OnAngles, and any other angle becomes "deg"
                    // with the number kept in _dirOnDeg.
                    _dirAngle = float.IsNaN(fr.Angle) ? "" : (ai < 0 ? "deg" : StoryScenes.OnAngles[ai]);
                    if (_dirAngle == "deg") _dirOnDeg = fr.Angle;
                    break;
            }
            _dirShown = "";
            // The line from DirLine is previewed with " cut" appended and recorded in _dirShown.
            // The preview is skipped when there is no local player or the kind is "off".
            if (Player.m_localPlayer != null && w[1] != "off") { StoryScenes.PreviewCamera(DirLine() + " cut"); _dirShown = DirLine(); }
        }

        /// <summary>
        /// Parses with the invariant culture, so "1.5" reads the same on any system locale. A
        /// missing index or a non-number returns def.
        /// </summary>
        private static float DirNum(string[] w, int i, float def)
        {
            float v;
            return i < w.Length && float.TryParse(w[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : def;
        }
        /// <summary>Число на позиції i, лише якщо всі слова від другого до i-го —
        /// числа; інакше def.</summary>
        private static float DirOwn(string[] w, int i, float def)
        {
            // For "face 30 x", index 2 gives 30, while index 3 stops at "x" and gives the default
            // 1.15.
            for (int j = 2; j <= i; j++) if (j >= w.Length || !float.TryParse(w[j], NumberStyles.Float, CultureInfo.InvariantCulture, out _)) return def;
            return DirNum(w, i, def);
        }
        /// <summary>
        /// A keyword at index 0 is ignored. The value is the following word, so "blend 2" gives 2,
        /// and "blend" as the last word gives def.
        /// </summary>
        private static float DirWord(string[] w, string word, float def)
        {
            int i = Array.IndexOf(w, word);
            return i > 0 ? DirNum(w, i + 1, def) : def;
        }

        private void DirectorTabDraw()
        {
            Player p = Player.m_localPlayer;
            // StoryScenes.Load is called on every draw of this tab.
            StoryScenes.Load();
            GUILayout.BeginHorizontal();
            GUILayout.Label("Сцена:", _head, GUILayout.Width(60f));
            if (StoryScenes.Find(_dirScene) != null)
            {
                if (GUILayout.Button("← Усі сцени", GUILayout.Width(110f))) _dirScene = "";
                GUILayout.Label(_dirScene + (StoryScenes.Playing == _dirScene ? " ▶" : ""), _head);
            }
            else
            {
                int n = 0;
                foreach (StoryScenes.SceneDef d in StoryScenes.Scenes)
                {
                    // Scene buttons wrap after every 7, with each new row indented 64 to sit under
                    // the buttons rather than the label. The 8th button starts the second row.
                    if (n > 0 && n % 7 == 0) { GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); GUILayout.Space(64f); }
                    n++;
                    if (GUILayout.Button(d.Id + (StoryScenes.Playing == d.Id ? " ▶" : "")))
                        DirOpen(d);
                }
            }
            GUILayout.EndHorizontal();

            StoryScenes.SceneDef sc = StoryScenes.Find(_dirScene);
            if (sc == null) { GUILayout.Label("Обери сцену.", _hint); return; }
            // The simple view is drawn unless _dirMore is set, and only the advanced view
            // continues past here.
            if (!_dirMore) { DirSimple(p, sc); return; }
            if (GUILayout.Button("← Простий вигляд", GUILayout.Width(150f))) _dirMore = false;
            GUILayout.BeginHorizontal();
            GUILayout.Label(sc.Id + " · місце: " + (sc.Place.Length > 0 ? sc.Place : "— (додай у сцену рядок place: <місце>, щоб кадри були її)") + " · " + Path.GetFileName(sc.From), _hint);
            if (GUILayout.Button("Грати", GUILayout.Width(70f))) EdPlay(p, sc, 0);
            // Stop is enabled only while a scene plays, and "Далі >" only while StoryScenes.Held
            // is true.
            GUI.enabled = StoryScenes.Playing.Length > 0;
            if (GUILayout.Button("Стоп", GUILayout.Width(60f))) StoryScenes.Stop("автор");
            GUI.enabled = StoryScenes.Held;
            if (GUILayout.Button("Далі >", GUILayout.Width(70f))) StoryScenes.Go();
            GUI.enabled = true;
            StoryScenes.StepMode = GUILayout.Toggle(StoryScenes.StepMode, " покроково", GUILayout.Width(100f));
            GUILayout.EndHorizontal();

            // While no location is chosen, the nearest one within 400 m of the player is adopted.
            // Once set, it stays until changed elsewhere.
            if (_dirLoc.Length == 0 && p != null)
            {
                Loc arrived = StoryShots.Near(p.transform.position, 400f);
                if (arrived != null) _dirLoc = arrived.Id;
            }

            GUILayout.BeginHorizontal();
            DirSteps(p, sc);
            GUILayout.Space(10f);
            DirShots(p);
            GUILayout.Space(10f);
            DirMove(p);
            GUILayout.EndHorizontal();
        }
    }
}
