/*
 * Draws an immediate-mode editor panel for flight templates, rebuilt on every GUI pass by calling
 * Body with the available height, while Closed drops the preview override when the panel goes
 * away. Body lays out a preview column on the left (Picture) and a scrolling column on the right:
 * the template list, then the dive test and the settings editor for the selected template, then
 * the director settings. Nearly all state lives in static members of FlightTemplates and
 * FlightStage, which the panel reads and writes directly. The panel keeps only the selection, the
 * text and keyframe cursors, the Huginn/Muninn and preview-mode switches, an unsaved-changes flag
 * and a status note. Edits change the template in place and set the unsaved flag, and nothing is
 * written to files until the save or rename button is pressed.
 */
using System.Text;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>Editor for flight templates: a live preview of either bird, the list of templates,
    /// their settings and pose keyframes, a dive test, and the director that picks templates in flight.</summary>
    internal sealed class TemplatePanel
    {
        /// <summary>
        /// Index into FlightTemplates.All, or -1 for no selection; it can go stale when the list
        /// changes, which is why Sel checks the range.
        /// </summary>
        private int _sel = -1;
        private Vector2 _list, _scroll;
        private string _name = "";
        /// <summary>
        /// Selected pose keyframe, 0–9, used as the first index of t.Pose.
        /// </summary>
        private int _key;
        /// <summary>
        /// Selected tab in BoneNames (display order), not a game bone index; BoneOf converts it.
        /// </summary>
        private int _bone;
        private string _note = "";
        /// <summary>
        /// _munin picks which bird is previewed and given orders; _director makes the preview
        /// follow the director; _dirty shows a " *" after the list title until a save or reload
        /// clears it.
        /// </summary>
        private bool _munin, _director = false, _dirty;

        /// <summary>Poses are drawn in this order; BoneOf maps each onto the game's list.</summary>
        private static readonly string[] BoneNames =
            { "Плече", "Лікоть", "Кисть", "Тулуб", "Шия", "Голова", "Хвіст" };

        /// <summary>
        /// Indexed by display tab, giving the game slot: tab 4 (neck) edits slot 6, and tabs 5 and
        /// 6 edit slots 4 and 5. Slots below 3 are wing bones and get wing axis labels in Edit.
        /// </summary>
        private static readonly int[] BoneOf = { 0, 1, 2, 3, 6, 4, 5 };

        /// <summary>
        /// Returns null both for -1 and for an index left past the end after deletion or reload, so
        /// callers only need a null check.
        /// </summary>
        private FlightTemplate Sel => _sel < 0 || _sel >= FlightTemplates.All.Count
            ? null : FlightTemplates.All[_sel];

        /// <summary>
        /// Clears the preview override so the flight preview stops forcing this panel's template
        /// once the panel is closed.
        /// </summary>
        internal void Closed() { FlightTemplates.PreviewForce = null; }

        internal void Body(float h)
        {
            FlightTemplate t = Sel;
            // Refreshed on every pass: in director mode the override is cleared so the preview
            // shows what the director chooses, otherwise it forces the selected template (or
            // none).
            FlightTemplates.PreviewForce = _director ? null : t;

            GUILayout.BeginHorizontal();
            GUILayout.BeginVertical(GUILayout.Width(380));
            Picture(t);
            GUILayout.EndVertical();
            GUILayout.BeginVertical();
            // Only the right column scrolls, at the height given by the caller; the preview column
            // keeps its fixed size.
            _scroll = GUILayout.BeginScrollView(_scroll, GUILayout.Height(h));
            List();
            // The dive test and the editor both need a template, but the list and the director
            // settings are drawn even with nothing selected.
            if (t != null)
            {
                DiveTest(t);
                Edit(t);
            }
            Director();
            GUILayout.EndScrollView();
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();

            // The status note is drawn under both columns and stays until some action replaces it.
            if (_note.Length > 0) GUILayout.Label(_note);
        }

        /// <summary>A real dive, not a moving target: gives the ordinary «Пікірування» command with a
        /// template chosen by hand, forced onto that command only.</summary>
        private void DiveTest(FlightTemplate t)
        {
            GUILayout.Space(8);
            GUILayout.Label("<b>Тест ниряння</b> — редагуй нижче «Позу», обираючи 1–10 кадрів змаху.");
            GUILayout.Label("Кнопка запускає звичайний наказ «Пікірування» з вибраним шаблоном. " +
                            "Шаблон примусово діє лише на цей наказ, не на інші польоти.");
            // Read before the button is handled, so after a press the isolation row first appears
            // on the next pass.
            bool active = FlightTemplates.DiveTestName == t.Name;
            if (GUILayout.Button("▶ Пікірувати з «" + t.Name + "»"))
            {
                // The test template is stored by name, so a rename or delete of this template
                // leaves the name pointing at nothing.
                FlightTemplates.DiveTestName = t.Name;
                FlightTemplates.PreviewForce = t;
                FlightTemplates.PreviewSit = FlightSit.Dive;
                _director = false;        // keeps the preview on the tested template
                if (!t.UsePose)
                {
                    t.UsePose = true;     // the toggle remains visible, so the mode is not hidden
                    _dirty = true;        // saved only when the player explicitly presses «Зберегти»
                }
                Player me = Player.m_localPlayer;
                // Why returns a reason string when the order cannot be given right now, or null;
                // Give is tried only when there is no reason. The test template stays set either
                // way, as the first note says.
                string block = Orders.Why(me, _munin, 6);
                if (block != null)
                    _note = "Шаблон тесту увімкнено. Наказ не запущено: " + block + ".";
                else if (Orders.Give(me, _munin, 6))
                    _note = "Тест ниряння: «" + t.Name + "». Зміни пози застосовуються наживо.";
                else
                    _note = "Не вдалося запустити наказ «Пікірування».";
            }
            if (active)
            {
                // Written back only when the toggle really changed, so a plain redraw never
                // touches the shared flag.
                bool iso = GUILayout.Toggle(FlightTemplates.DiveTestPoseOnly,
                    " Ізолювати позу: вимкнути автоматичну складку крил мотора (траєкторія лишається)", "Button");
                if (iso != FlightTemplates.DiveTestPoseOnly)
                {
                    FlightTemplates.DiveTestPoseOnly = iso;
                }
                GUILayout.BeginHorizontal();
                GUILayout.Label("Тестовий шаблон: " + t.Name + " · тільки ниряння");
                // Clearing the name to empty turns the test off; the Length check below relies on
                // it being empty rather than null.
                if (GUILayout.Button("Вимкнути", GUILayout.Width(90))) FlightTemplates.DiveTestName = "";
                GUILayout.EndHorizontal();
            }
            else if (FlightTemplates.DiveTestName.Length > 0)
            {
                GUILayout.Label("Активний тестовий шаблон: " + FlightTemplates.DiveTestName + " (лише ниряння).");
            }
            GUILayout.Label("Для тесту потрібен ворон на плечі, достатньо сили й готовий наказ. " +
                             "Наказ витрачає силу та має звичайну перезарядку.");
        }

        private void Picture(FlightTemplate t)
        {
            GUILayout.BeginHorizontal();
            // Each pair of toggles acts as a radio group: the selected one returns true and keeps
            // its value, and clicking the other one sets the opposite value.
            if (GUILayout.Toggle(!_munin, " Хугін", "Button")) _munin = false;
            if (GUILayout.Toggle(_munin, " Мунін", "Button")) _munin = true;
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            if (GUILayout.Toggle(!_director, "Цей шаблон", "Button")) _director = false;
            if (GUILayout.Toggle(_director, "Як вирішить режисер", "Button")) _director = true;
            GUILayout.EndHorizontal();

            if (_director)
            {
                GUILayout.Label("Ситуація для перегляду:");
                // The selection grid index is cast straight to FlightSit, so the order of SitNames
                // must match the enum values.
                FlightTemplates.PreviewSit = (FlightSit)GUILayout.SelectionGrid(
                    (int)FlightTemplates.PreviewSit, FlightTemplates.SitNames, 3);
            }

            GUILayout.BeginHorizontal();
            for (int r = 0; r < FlightStage.RouteNames.Length; r++)
                if (GUILayout.Toggle((int)FlightStage.Path == r, FlightStage.RouteNames[r], "Button"))
                    FlightStage.Path = (FlightStage.Route)r;
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            for (int v = 0; v < FlightStage.ViewNames.Length; v++)
                if (GUILayout.Toggle((int)FlightStage.Camera_ == v, FlightStage.ViewNames[v], "Button"))
                    FlightStage.Camera_ = (FlightStage.View)v;
            GUILayout.EndHorizontal();

            // Reset before every Show so the stage renders live and not a recorded replay.
            FlightStage.Replay = null;
            Rect box = GUILayoutUtility.GetRect(360, 360, GUILayout.Width(360), GUILayout.Height(360));
            // When rendering fails or has no texture yet, the box shows FlightStage.Problem, or an
            // ellipsis while it is empty.
            if (FlightStage.Show(_munin) && FlightStage.Texture != null)
                GUI.DrawTexture(box, FlightStage.Texture, ScaleMode.ScaleToFit);
            else
                GUI.Label(box, FlightStage.Problem.Length > 0 ? FlightStage.Problem : "…");

            Event ev = Event.current;
            if (ev.type == EventType.MouseDrag && box.Contains(ev.mousePosition))
            {
                // Dragging turns 0.6 degrees of yaw and 0.4 of pitch per pixel; pitch is clamped
                // to −80..85 so the camera cannot flip over the top.
                FlightStage.Yaw += ev.delta.x * 0.6f;
                FlightStage.Pitch = Mathf.Clamp(FlightStage.Pitch + ev.delta.y * 0.4f, -80f, 85f);
                // Consuming the event stops other controls from also reacting to a drag that
                // started in the preview box.
                ev.Use();
            }
            if (ev.type == EventType.ScrollWheel && box.Contains(ev.mousePosition))
            {
                // Scrolling down gives a positive delta and lowers the zoom; the range is kept to
                // 0.3..5.
                FlightStage.Zoom = Mathf.Clamp(FlightStage.Zoom - ev.delta.y * 0.05f, 0.3f, 5f);
                ev.Use();
            }
            FlightStage.SpeedRow();
            GUILayout.Label(FlightStage.Status());
            ShoulderLife lk = FlightStage.Life;
            // Life is null until the stage has a running bird, and then the line shows which
            // template mix is playing.
            if (lk != null) GUILayout.Label("Шаблон зараз: " + lk.Mix.Describe());
            GUILayout.Label("Тягни — повернути вид, колесо — ближче/далі.");
        }

        private void List()
        {
            GUILayout.Label("<b>Шаблони польоту</b>" + (_dirty ? " *" : ""));
            _list = GUILayout.BeginScrollView(_list, GUILayout.Height(120));
            for (int i = 0; i < FlightTemplates.All.Count; i++)
            {
                FlightTemplate t = FlightTemplates.All[i];
                // Each row combines a star for built-in templates, the name, the allowed
                // situations in grey, and a marker when the template is forced in game or used by
                // the dive test.
                string how = (t.Builtin ? "★ " : "") + t.Name
                    + "  <color=#9A9A9A>" + Where(t) + "</color>"
                    + (FlightTemplates.ForceName == t.Name ? "  <color=#FFD24A>▶ у грі</color>"
                       : FlightTemplates.DiveTestName == t.Name ? "  <color=#FFD24A>▶ тест ниряння</color>" : "");
                // The extra _sel check makes a click on the row already selected do nothing, so
                // the unsaved name text and keyframe cursor are not reset on every pass.
                if (GUILayout.Toggle(_sel == i, how, "Button") && _sel != i)
                {
                    _sel = i;
                    _name = t.Name;
                    _key = 0;
                }
            }
            if (FlightTemplates.All.Count == 0)
            {
                GUILayout.Label("Ще жодного. Як почати:\n1) «Новий» — з'явиться шаблон;\n" +
                                "2) «Де дозволено» — познач, у яких польотах його можна вмикати;\n" +
                                "3) крути «Рух» і «Позу» — ворон зліва показує одразу;\n4) «Зберегти шаблон».");
            }
            GUILayout.EndScrollView();
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Новий")) Add(new FlightTemplate { Name = Free("Новий шаблон") });
            // Copy and Delete are disabled with no selection, so the Sel dereferences below only
            // run when Sel is not null.
            GUI.enabled = Sel != null;
            if (GUILayout.Button("Копія")) Add(Sel.Copy(Free(Sel.Name + " копія")));
            if (GUILayout.Button("Видалити"))
            {
                FlightTemplate t = Sel;
                // The forced in-game template is matched by name, so it is cleared before the
                // template goes away.
                if (FlightTemplates.ForceName == t.Name) FlightTemplates.ForceName = "";
                FlightTemplates.Delete(t);
                _sel = -1;
                _note = "Видалено: " + t.Name + (t.Builtin ? " (вбудований повернувся як був)" : "") + ".";
            }
            GUI.enabled = true;
            if (GUILayout.Button("Перечитати файли"))
            {
                // Reloading may reorder or replace the list, so the selection is dropped and the
                // unsaved flag cleared along with it.
                FlightTemplates.Load();
                _sel = -1;
                _dirty = false;
                _note = "Шаблони перечитано з файлів.";
            }
            GUILayout.EndHorizontal();
        }

        private static string Where(FlightTemplate t)
        {
            StringBuilder b = new StringBuilder();
            // Walks the 11 situation flags; for example flags 0 and 2 set with Only == 2 gives
            // "name0, name2 · Мунін" in lower case, and no flags gives "ніде".
            for (int i = 0; i < 11; i++)
                if (t.Allowed[i])
                    b.Append(b.Length > 0 ? ", " : "").Append(FlightTemplates.SitNames[i].ToLowerInvariant());
            return (b.Length > 0 ? b.ToString() : "ніде")
                + (t.Only == 1 ? " · Хугін" : t.Only == 2 ? " · Мунін" : "");
        }

        private static string Free(string name)
        {
            string n = name; int i = 2;
            while (FlightTemplates.Find(n) != null) n = name + " " + (i++);
            return n;
        }

        private void Add(FlightTemplate t)
        {
            FlightTemplates.All.Add(t);
            // New templates go to the end of the list, so the last index selects them.
            _sel = FlightTemplates.All.Count - 1;
            _name = t.Name;
            _key = 0;
            _dirty = true;
            _note = "Створено: " + t.Name + ". Збережи, коли сподобається.";
        }

        private static readonly string[] OnlyNames = { "Обом", "Лише Хугіну", "Лише Муніну" };

        private void Edit(FlightTemplate t)
        {
            GUILayout.Space(6);
            GUILayout.BeginHorizontal();
            GUILayout.Label("Назва", GUILayout.Width(50));
            _name = GUILayout.TextField(_name ?? "");
            if (GUILayout.Button("Перейменувати", GUILayout.Width(120)))
            {
                // The name is trimmed before checking, and keeping the template's own name passes
                // the duplicate check.
                string n = (_name ?? "").Trim();
                if (n.Length == 0) _note = "Назва порожня.";
                else if (n != t.Name && FlightTemplates.Find(n) != null) _note = "Таке ім'я вже є.";
                else
                {
                    bool inUse = FlightTemplates.ForceName == t.Name;
                    FlightTemplates.Rename(t, n);
                    // Captured before Rename because the in-game forcing is keyed by the old name.
                    if (inUse) FlightTemplates.ForceName = n;
                    // A rename saves at once, unlike other edits, which wait for the save button.
                    FlightTemplates.Save(t);
                    _note = "Перейменовано й збережено.";
                }
            }
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Зберегти шаблон"))
            {
                _note = FlightTemplates.Save(t) ? "Збережено: " + t.Name + "." : "Не вдалося зберегти (див. лог).";
                _dirty = false;
            }

            bool inGame = FlightTemplates.ForceName == t.Name;
            if (GUILayout.Toggle(inGame, inGame
                ? " ⏹ Грає на твоїх воронах (натисни — вимкнути)" : " ▶ Грати на твоїх воронах у грі", "Button") != inGame)
                FlightTemplates.ForceName = inGame ? "" : t.Name;
            GUILayout.EndHorizontal();

            GUILayout.Label("<b>Де дозволено</b> (режисер вмикає його лише тут):");
            for (int row = 0; row < 4; row++)
            {
                GUILayout.BeginHorizontal();
                for (int col = 0; col < 3; col++)
                {
                    int s = row * 3 + col;
                    // The 4×3 grid has 12 cells but only 11 situations, so the last cell is padded
                    // to keep the columns aligned.
                    if (s >= 11) { GUILayout.Space(170); continue; }
                    bool on = GUILayout.Toggle(t.Allowed[s],
                        " " + FlightTemplates.SitNames[s], GUILayout.Width(170));
                    if (on != t.Allowed[s]) { t.Allowed[s] = on; _dirty = true; }
                }
                GUILayout.EndHorizontal();
            }
            GUILayout.BeginHorizontal();
            GUILayout.Label("Кому:", GUILayout.Width(50));
            int only = GUILayout.Toolbar(t.Only, OnlyNames);
            if (only != t.Only) { t.Only = only; _dirty = true; }
            GUILayout.EndHorizontal();

            // Both weights go through Slide, which also sets the unsaved flag when the value
            // changes.
            t.WeightH = Slide("Як часто: Хугін (вага)", t.WeightFor(false), 0f, 5f, 0.1f);
            t.WeightM = Slide("Як часто: Мунін (вага)", t.WeightFor(true), 0f, 5f, 0.1f);

            GUILayout.Space(6);
            bool useMotion = GUILayout.Toggle(t.UseMotion,
                t.UseMotion ? " <b>Рух</b>: увімкнено" : " <b>Рух</b>: вимкнено (як летить сам)", "Button");
            if (useMotion != t.UseMotion) { t.UseMotion = useMotion; _dirty = true; }
            if (t.UseMotion)
            {
                t.Speed = Slide("Швидкість ×", t.Speed, 0.5f, 1.6f, 0.05f);
                t.Turn = Slide("Різкість поворотів ×", t.Turn, 0.4f, 2f, 0.05f);
                t.Bank = Slide("Крен ×", t.Bank, 0f, 2f, 0.05f);
                t.Glide = Slide("Планерування ×", t.Glide, 0f, 2.5f, 0.05f);
                t.Beat = Slide("Темп змахів ×", t.Beat, 0.4f, 2f, 0.05f);
                t.Wave = Slide("Хвилі вгору-вниз, м", t.Wave, 0f, 3f, 0.1f);
                t.WaveHz = Slide("Хвилі: за секунду", t.WaveHz, 0.1f, 1.5f, 0.05f);
            }

            GUILayout.Space(6);
            bool usePose = GUILayout.Toggle(t.UsePose,
                t.UsePose ? " <b>Поза</b>: увімкнено" : " <b>Поза</b>: вимкнено", "Button");
            if (usePose != t.UsePose) { t.UsePose = usePose; _dirty = true; }
            if (t.UsePose)
            {
                GUILayout.Label("Кадр змаху (1–5 опускання з верху донизу, 6–10 підйом):");
                GUILayout.BeginHorizontal();
                for (int k = 0; k < 10; k++)
                {
                    bool onNow = _key == k;
                    string how = (k + 1).ToString();
                    if (k == 0) how = "1 верх";
                    if (k == 5) how = "6 низ";
                    if (GUILayout.Toggle(onNow, how, "Button")) _key = k;
                }
                GUILayout.EndHorizontal();
                _bone = GUILayout.Toolbar(Mathf.Clamp(_bone, 0, BoneNames.Length - 1), BoneNames);
                int b = BoneOf[_bone];
                // Edits a copy of the offset for this keyframe and game slot; the three sliders
                // change x, y and z in degrees.
                Vector3 o = t.Pose[_key, b];
                bool wing = b < 3;
                o.x = Deg(wing ? "вперед-назад" : "нахил (+ вниз)", o.x);
                o.y = Deg(wing ? "вгору-вниз" : "поворот (+ вправо)", o.y);
                o.z = Deg(wing ? "поворот уздовж" : "крен (+ вправо)", o.z);
                // Written back only when different, so merely redrawing the sliders never marks
                // the template as changed.
                if (o != t.Pose[_key, b]) { t.Pose[_key, b] = o; _dirty = true; }

                GUILayout.BeginHorizontal();
                if (GUILayout.Button("Копія з попереднього кадру"))
                {
                    // Wraps around: frame 0 copies from frame 9, any other frame from the one
                    // before it.
                    int p = (_key + 10 - 1) % 10;
                    for (int q = 0; q < 7; q++) t.Pose[_key, q] = t.Pose[p, q];
                    _dirty = true;
                }
                if (GUILayout.Button("Цю кістку на всі кадри"))
                {
                    // Copies the current frame's value of this one bone into all ten frames,
                    // including itself.
                    for (int k = 0; k < 10; k++) t.Pose[k, BoneOf[_bone]] = t.Pose[_key, BoneOf[_bone]];
                    _dirty = true;
                }
                if (GUILayout.Button("Скинути кадр"))
                {
                    for (int q = 0; q < 7; q++) t.Pose[_key, q] = Vector3.zero;
                    _dirty = true;
                }
                GUILayout.EndHorizontal();
                GUILayout.Label("Поза — поправка поверх твого змаху крил (0 = без змін). " +
                                 "Крила дзеркальні. Тулуб, голова й хвіст — повороти відносно птаха.");
            }
        }

        private void Director()
        {
            GUILayout.Space(8);
            GUILayout.Label("<b>Режисер польоту</b> (для всіх шаблонів; зберігається кнопкою «Зберегти» у вкладці «Політ»):");
            FlightTemplates.On = GUILayout.Toggle(FlightTemplates.On,
                FlightTemplates.On ? " Шаблони в польоті: увімкнено" : " Шаблони в польоті: вимкнено", "Button");
            FlightTemplates.SwitchMin = Slide("Думає раз на, с: від", FlightTemplates.SwitchMin, 1f, 20f, 0.5f);
            // The maximum is kept at or above the minimum: with a minimum of 8 and the second
            // slider at 5, the stored maximum is 8.
            FlightTemplates.SwitchMax = Mathf.Max(FlightTemplates.SwitchMin,
                Slide("…до", FlightTemplates.SwitchMax, 1f, 30f, 0.5f));
            // Stored as a 0–1 fraction but edited as a percentage in steps of 5; 35 on the slider
            // stores 0.35.
            FlightTemplates.KeepChance = Slide("Лишає той самий, %",
                FlightTemplates.KeepChance * 100f, 0f, 100f, 5f) / 100f;
            FlightTemplates.NoneWeight = Slide("Вага «без шаблону»", FlightTemplates.NoneWeight, 0f, 5f, 0.1f);
            FlightTemplates.BlendSeconds = Slide("Перехід між шаблонами, с", FlightTemplates.BlendSeconds, 0.2f, 3f, 0.05f);
        }

        /// <summary>
        /// Each change is kept within min..max, and any change of the value sets the unsaved flag,
        /// including director settings that are shared by all templates.
        /// </summary>
        private float Slide(string name, float v, float min, float max, float step)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(name, GUILayout.Width(180));
            float here = v;
            if (GUILayout.Button("−", GUILayout.Width(26))) v = Mathf.Clamp(v - step, min, max);
            float slid = GUILayout.HorizontalSlider(v, min, max, GUILayout.Width(150));
            // Slider moves snap to the step: with step 0.1, a slider value of 1.23 becomes
            // round(12.3)·0.1 = 1.2. The small tolerance ignores float noise when the slider did
            // not move.
            if (Mathf.Abs(slid - v) > 1e-6f) v = Mathf.Clamp(Mathf.Round(slid / step) * step, min, max);
            if (GUILayout.Button("+", GUILayout.Width(26))) v = Mathf.Clamp(v + step, min, max);
            // Steps below 1 show two decimals, and whole steps show integers.
            GUILayout.Label(step < 1 ? v.ToString("0.00") : v.ToString("0"), GUILayout.Width(44));
            GUILayout.EndHorizontal();
            if (Mathf.Abs(here - v) > 1e-6f) _dirty = true;
            return v;
        }

        private float Deg(string name, float v)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(name, GUILayout.Width(130));
            if (GUILayout.Button("−5", GUILayout.Width(30))) v -= 5f;
            if (GUILayout.Button("−", GUILayout.Width(24))) v -= 1f;
            float slid = GUILayout.HorizontalSlider(v, -90f, 90f, GUILayout.Width(150));
            // Slider moves snap to whole degrees, while the buttons move by 1 or 5.
            if (Mathf.Abs(slid - v) > 0.0001f) v = Mathf.Round(slid);
            if (GUILayout.Button("+", GUILayout.Width(24))) v += 1f;
            if (GUILayout.Button("+5", GUILayout.Width(30))) v += 5f;
            // Clamped after all buttons, so +5 at 88 gives 90 and not 93.
            v = Mathf.Clamp(v, -90f, 90f);
            GUILayout.Label(v.ToString("0") + "°", GUILayout.Width(40));
            GUILayout.EndHorizontal();
            return v;
        }
    }
}
