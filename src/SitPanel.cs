/*
 * Draws an IMGUI tab, rebuilt on every GUI pass, for watching and tuning how the ravens sit on the
 * shoulder. Body lays out two scroll columns. The left one (Live, then Tuning) reads the live
 * ShoulderLife of the raven picked by _munin and writes straight into its SitDirector and into the
 * shared SitBody and SitDirector settings. The right one (List, then Edit) selects an entry of
 * SitTemplates.All by index and edits it in place. _dirty tracks unsaved template edits, and _note
 * carries the last action's message to the label under both columns.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using WeldaVex;

namespace WeldaVex;

/**
 * Вкладка «Сидіння».
 * Ліворуч — живий стан обох воронів, шаблон на вороні й «як ніби» для тестів. Праворуч — список
 * шаблонів і їхній вигляд.
 */
internal sealed class SitPanel
{
    /// <summary>
    /// Index into SitTemplates.All, or -1 for none; Sel checks bounds every read because Delete and
    /// Load can shrink the list under it.
    /// </summary>
    private int _sel = -1;
    /// <summary>
    /// Scroll positions of the template list, the right column and the left column.
    /// </summary>
    private Vector2 _list, _scroll, _left;
    /// <summary>
    /// Buffer for the rename field; it is seeded from the template's name on selection or Add and
    /// only reaches the template through the rename button.
    /// </summary>
    private string _name = "";
    private string _note = "";
    /// <summary>
    /// The suits text as typed, the joined Suits it was last synced from, and which template it
    /// belongs to; Edit uses all three to decide when to reload the field.
    /// </summary>
    private string _suitsText = "";
    private string _suitsSeen;
    private SitTemplate _suitsOf;
    /// <summary>
    /// Which of the five pose moments (0 to 4) is edited; reset to 0 whenever a different template
    /// is selected or added.
    /// </summary>
    private int _key;
    private int _bone;
    /// <summary>
    /// false shows the first raven and true the second; it is passed to LocalLife, OnPlayer,
    /// RavenSeat.On and StyleOf.
    /// </summary>
    private bool _munin;

    private bool _hold;
    private bool _dirty;
    /// <summary>
    /// Fraction 0 to 1 of the template run, pushed to the director's HoldU on every pass while
    /// _hold is set.
    /// </summary>
    private float _holdU;

    /** Обраний шаблон (<0 — жодного). */
    private SitTemplate Sel
    {
        get
        {
            // Out-of-range indices, including -1, read as no selection.
            if (_sel < 0 || _sel >= SitTemplates.All.Count)
                return null;
            return SitTemplates.All[_sel];
        }
    }

    /// <summary>
    /// Null when that raven is not on the local shoulder.
    /// </summary>
    private ShoulderLife Life => Shoulder.LocalLife(_munin);

    /** Панель закрили — відпустити тримання, щоб ворони не застигли. */
    internal void Closed()
    {
        _hold = false;
        // Both ravens are reset, not just the shown one, so a raven left frozen before a switch is
        // released too; -1 is the value the Live panel also uses for no hold and for the mood
        // toolbar's first entry.
        foreach (bool m in new[] { false, true })
        {
            ShoulderLife l = Shoulder.LocalLife(m);
            if (l != null)
            {
                l.SitDirectorNow.HoldU = -1f;
                l.SitDirectorNow.ForceMood = -1;
            }
        }
    }

    internal void Body(float h)
    {
        // The left column is fixed at 470 px; both scroll views share the height h, and the note
        // label sits below them.
        GUILayout.BeginHorizontal();

        GUILayout.BeginVertical(GUILayout.Width(470f));
        _left = GUILayout.BeginScrollView(_left, GUILayout.Height(h));
        Live();
        GUILayout.EndScrollView();
        GUILayout.EndVertical();

        GUILayout.BeginVertical();
        _scroll = GUILayout.BeginScrollView(_scroll, GUILayout.Height(h));
        // Sel is read again after List, so a selection changed or deleted in this pass is already
        // reflected in Edit.
        List();
        if (Sel != null)
            Edit(Sel);
        GUILayout.EndScrollView();
        GUILayout.EndVertical();

        GUILayout.EndHorizontal();
        if (_note.Length > 0)
            GUILayout.Label(_note);
    }

    /** ⸺⸺ Що ворон робить зараз ⸺⸺ */
    private void Live()
    {
        GUILayout.BeginHorizontal();
        // The toggles act as a two-button switch: the extra check fires only on a real change, so
        // clicking the active raven does nothing, and Closed releases the raven being left.
        if (GUILayout.Toggle(!_munin, " Хугін", GUI.skin.button) && _munin)
        {
            Closed();
            _munin = false;
        }
        if (GUILayout.Toggle(_munin, " Мунін", GUI.skin.button) && !_munin)
        {
            Closed();
            _munin = true;
        }
        GUILayout.EndHorizontal();

        ShoulderLife life = Life;
        GUILayout.Label(life == null ? "<color=#FF7A7A>Цього ворона немає на плечі.</color>" : life.SitInfo);

        if (life != null)
        {
            // The revealed share is Norov.Shows(level) shown as a rounded percentage, e.g. 0.456
            // becomes 46%.
            Norov.Character ch = Norov.OnPlayer(life.Player, _munin);
            Norov.Quirk q = Norov.QuirkOf(RavenSeat.On(life.Player, _munin));
            GUILayout.Label("Характер: " + (ch == null
                ? "—"
                : ch.Name + " (розкрито " + Mathf.RoundToInt(Norov.Shows(life.Level) * 100f) + "%)")
              + ", примха: " + (q == null ? "—" : q.Name));
        }

        // Without a sitting raven there is no director to drive, so only the tuning sliders are
        // drawn.
        if (life == null || !life.SitNew)
        {
            GUILayout.Label("Ворон має сидіти на плечі (не в польоті).");
            Tuning();
            return;
        }

        SitDirector dir = life.SitDirectorNow;

        GUILayout.Space(6f);
        GUILayout.Label("<b>Шаблон на вороні</b>");
        SitTemplate pick = Sel;
        // Greys out Play and the hold toggle until a template is selected; re-enabled right after
        // the toggle.
        GUI.enabled = pick != null;
        if (GUILayout.Button(pick != null ? "▶ Зіграти «" + pick.Name + "»" : "▶ Зіграти (вибери шаблон праворуч)"))
        {
            // Clears any hold first so the chosen template plays through instead of staying
            // frozen.
            dir.HoldU = -1f;
            _hold = false;
            dir.PlayNow(life, pick);
            _note = "Грає: " + pick.Name + ".";
        }

        // Тримання кадру — правити позу на сидячому.
        bool hold = GUILayout.Toggle(_hold, _hold
            ? " ⏸ Тримає кадр (натисни — відпустити)"
            : " Тримати кадр (щоб правити позу)", GUI.skin.button);
        GUI.enabled = true;
        if (hold != _hold)
        {
            _hold = hold;
            if (_hold && pick != null)
            {
                dir.HoldU = -1f;
                dir.PlayNow(life, pick);
                // The hold starts at the moment being edited: _key 2 gives 2 / 4 = 0.5.
                _holdU = _key / 4f;         // момент видно уже в кадрі
            }
            if (!_hold)
                dir.HoldU = -1f;
        }

        if (_hold)
        {
            // If the director is running nothing or a different template (identity comparison),
            // the selected one is restarted so the held frame always belongs to it.
            if (pick != null && (dir.Run == null || !ReferenceEquals(dir.Run.T, pick)))
            {
                dir.HoldU = -1f;
                dir.PlayNow(life, pick);
            }
            // Edited as a percent with step 1, so the held position moves in steps of 0.01.
            _holdU = Slide("Момент шаблону, %", _holdU * 100f, 0f, 100f, 1f) / 100f;
            dir.HoldU = _holdU;
            GUILayout.Label("Кадр праворуч ставить момент на свій ключ."
                + " Ворон тримає позу повністю (без входу й виходу).");
        }

        GUILayout.Space(6f);
        GUILayout.Label("<b>Як ніби</b> (обидва ворони реагують, без шансу й паузи):");
        // Two rows of four: n = line * 4 + i runs 0 to 7, indexes EventNames and is cast to SitEv,
        // so EventNames must stay in SitEv order; Closed runs first so a hold or forced mood does
        // not mask the reaction.
        for (int line = 0; line < 2; line++)
        {
            GUILayout.BeginHorizontal();
            for (int i = 0; i < 4; i++)
            {
                int n = line * 4 + i;
                if (GUILayout.Button(EventNames[n]))
                {
                    Closed();
                    SitEvents.Raise((SitEv)n, true);
                    _note = "Подія: " + EventNames[n] + ".";
                }
            }
            GUILayout.EndHorizontal();
        }

        GUILayout.Space(6f);
        GUILayout.Label("<b>Настрій</b>:");
        // The toolbar index is ForceMood + 1, so the first entry means ForceMood -1 and the four
        // moods map to 0 to 3.
        int mood = GUILayout.Toolbar(dir.ForceMood + 1, MoodPick);
        if (mood != dir.ForceMood + 1)
            dir.ForceMood = mood - 1;

        Tuning();
    }

    /** Тіло на плечі й частота — живе. */
    private void Tuning()
    {
        GUILayout.Space(8f);
        GUILayout.Label("<b>Тіло на плечі</b> — " + (_munin ? "Мунін" : "Хугін")
            + " (довіра 7; молодий тримається слабше):");

        // Sliders write into the returned style on every pass; nothing is stored on disk until the
        // save button runs SitSystem.Save.
        SitBodyStyle bs = SitBody.StyleOf(_munin);
        bs.Hz = Slide("Пружність нахилу, Гц", bs.Hz, 0.8f, 8.0f, 0.1f);
        bs.Damp = Slide("Гасіння (1 — без розгойдування)", bs.Damp, 0.2f, 1.5f, 0.05f);
        bs.Gain = Slide("Нахил від ривка, °/(м/с²)", bs.Gain, 0.0f, 4.0f, 0.1f);
        bs.MaxTilt = Slide("Найбільший нахил, °", bs.MaxTilt, 5f, 45f, 1f);
        // Shown in display units and converted back: DipGain in metres shown as millimetres (0.002
        // shows as 2.0), DipMax in metres shown as centimetres.
        bs.DipGain = Slide("Просідання, мм/(м/с²)", bs.DipGain * 1000f, 0f, 5f, 0.1f) / 1000f;
        bs.DipMax = Slide("Найбільше просідання, см", bs.DipMax * 100f, 0f, 10f, 0.5f) / 100f;
        bs.YawHz = Slide("Поворот за тобою, Гц", bs.YawHz, 0.5f, 8f, 0.1f);
        bs.YawDamp = Slide("Поворот: гасіння", bs.YawDamp, 0.3f, 1.5f, 0.05f);
        bs.Grip = Slide("Хватка лапами, °", bs.Grip, 1f, 25f, 0.5f);
        bs.JoltShare = Slide("Змах, коли кинуло на, %", bs.JoltShare * 100f, 30f, 100f, 1f) / 100f;
        bs.WindLean = Slide("Нахил проти вітру на бігу, °", bs.WindLean, 0f, 25f, 1f);
        // These three are static on SitBody and apply to both ravens, unlike the per-raven style
        // above.
        SitBody.HabitIn = Slide("Звикає до бігу за, с", SitBody.HabitIn, 0.5f, 10f, 0.5f);
        SitBody.HabitGrip = Slide("Звикнувши: хватка +, ×", SitBody.HabitGrip, 0f, 2f, 0.05f);
        SitBody.WindWings = Slide("Крила від вітру на бігу", SitBody.WindWings, 0f, 1f, 0.05f);

        GUILayout.Space(6f);
        GUILayout.Label("<b>Як часто</b> — " + (_munin ? "Мунін" : "Хугін") + ":");
        if (_munin)
            SitDirector.DoingEveryMunin = Slide("Власна справа раз на, с", SitDirector.DoingEveryMunin, 2f, 120f, 1f);
        else
            SitDirector.DoingEveryHugin = Slide("Власна справа раз на, с", SitDirector.DoingEveryHugin, 2f, 120f, 1f);

        // The per-raven chance array is written in place; slots 1 to 8 are edited with the same
        // indices as SitNames, and slot 0 is left alone.
        float[] chance = _munin ? SitDirector.MuninChance : SitDirector.HuginChance;
        for (int i = 1; i < 9; i++)
            chance[i] = Slide("Реагує: " + SitTemplates.SitNames[i].ToLowerInvariant() + ", %",
                chance[i] * 100f, 0f, 100f, 5f) / 100f;

        GUILayout.Label("Пауза між реакціями на те саме (обом):");
        // Cooldown is one array for both ravens, as the label above says.
        for (int i = 1; i < 9; i++)
            SitDirector.Cooldown[i] = Slide(SitTemplates.SitNames[i] + ", с",
                SitDirector.Cooldown[i], 0f, 60f, 0.5f);

        GUILayout.BeginHorizontal();
        if (GUILayout.Button("Зберегти (sit.txt)"))
        {
            SitSystem.Save();
            _note = "Тіло й шанси збережено в sit.txt.";
        }
        if (GUILayout.Button("Як вбудовано"))
        {
            // Restores built-in values in memory only; sit.txt keeps the old ones until Save.
            SitSystem.ToBuilt();
            _note = "Повернуто вбудовані значення (ще не збережено).";
        }
        GUILayout.EndHorizontal();
    }

    /** ⸺⸺ Список шаблонів ⸺⸺ */
    private void List()
    {
        // The asterisk marks unsaved template edits.
        GUILayout.Label("<b>Шаблони сидіння</b>" + (_dirty ? " *" : ""));

        _list = GUILayout.BeginScrollView(_list, GUILayout.Height(150f));
        for (int i = 0; i < SitTemplates.All.Count; i++)
        {
            SitTemplate t = SitTemplates.All[i];
            // Choosing a different template reloads the rename buffer and goes back to the first
            // pose moment.
            if (GUILayout.Toggle(_sel == i, (t.Builtin ? "★ " : "") + t.Name
                + "  <color=#9A9A9A>" + Where(t) + "</color>", GUI.skin.button) && _sel != i)
            {
                _sel = i;
                _name = t.Name;
                _key = 0;
            }
        }
        GUILayout.EndScrollView();

        GUILayout.BeginHorizontal();
        if (GUILayout.Button("Новий"))
            Add(new SitTemplate { Name = Free("Новий шаблон") });
        // Copy and Delete need a selection; Delete keeps a reference to print its name and clears
        // _sel since later indices shift.
        GUI.enabled = Sel != null;
        if (GUILayout.Button("Копія"))
            Add(Sel.Copy(Free(Sel.Name + " копія")));
        if (GUILayout.Button("Видалити"))
        {
            SitTemplate t = Sel;
            SitTemplates.Delete(t);
            _sel = -1;
            _note = "Видалено: " + t.Name + (t.Builtin ? " (вбудований повернувся як був)" : "") + ".";
        }
        GUI.enabled = true;
        if (GUILayout.Button("Перечитати файли"))
        {
            // Reloading drops in-memory edits, so the selection and the unsaved mark are cleared
            // with them.
            SitTemplates.Load();
            _sel = -1;
            _dirty = false;
            _note = "Шаблони сидіння перечитано.";
        }
        GUILayout.EndHorizontal();
    }

    /// <summary>
    /// Index equals SitTemplate.Only: 0 both, 1 first raven, 2 second, matching the suffix in
    /// Where.
    /// </summary>
    private static readonly string[] OnlyNames = { "Обом", "Лише Хугіну", "Лише Муніну" };
    private static readonly string[] MoodPick = { "Сам", "Спокійний", "Насторожений", "Цікавий", "Дрімотний" };
    private static readonly string[] EventNames = { "Удар", "Бос", "Вбивство", "Робота", "Їжа", "Знахідка", "Погладити", "Падіння" };

    /// <summary>
    /// Lists the names of the set situation flags among the ten slots, or "ніде" when none is set,
    /// and adds a raven suffix when Only is 1 or 2, e.g. slots 0 and 3 with Only 2 give "a, d ·
    /// Мунін".
    /// </summary>
    private static string Where(SitTemplate t)
    {
        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < 10; i++)
            if (t.Sits[i])
                sb.Append(sb.Length > 0 ? ", " : "").Append(SitTemplates.SitNames[i].ToLowerInvariant());
        return (sb.Length > 0 ? sb.ToString() : "ніде") + (t.Only == 1 ? " · Хугін" : t.Only == 2 ? " · Мунін" : "");
    }

    /// <summary>
    /// Appends a counter starting at 2 until the name is free: "X", then "X 2", "X 3".
    /// </summary>
    private static string Free(string name)
    {
        string n = name;
        int k = 2;
        while (SitTemplates.Find(n) != null)
            n = name + " " + k++;
        return n;
    }

    private void Add(SitTemplate t)
    {
        SitTemplates.All.Add(t);
        // The new template is appended, so it is selected by the last index and counts as unsaved.
        _sel = SitTemplates.All.Count - 1;
        _name = t.Name;
        _key = 0;
        _dirty = true;
        _note = "Створено: " + t.Name + ". Збережи, коли сподобається.";
    }

    /** ⸺⸺ Один шаблон ⸺⸺ */
    private void Edit(SitTemplate t)
    {
        GUILayout.Space(6f);

        GUILayout.BeginHorizontal();
        GUILayout.Label("Назва", GUILayout.Width(50f));
        _name = GUILayout.TextField(_name ?? "");
        if (GUILayout.Button("Перейменувати", GUILayout.Width(120f)))
        {
            string nm = (_name ?? "").Trim();
            // Rejects a trimmed empty name or one held by another template; keeping the current
            // name is allowed. A rename is saved at once, regardless of other unsaved edits.
            if (nm.Length == 0 || (nm != t.Name && SitTemplates.Find(nm) != null))
                _note = "Назва порожня або вже є.";
            else
            {
                SitTemplates.Rename(t, nm);
                SitTemplates.Save(t);
                _note = "Перейменовано й збережено (інші гравці впізнають його за назвою).";
            }
        }
        GUILayout.EndHorizontal();

        if (GUILayout.Button("Зберегти шаблон"))
        {
            _note = SitTemplates.Save(t) ? "Збережено: " + t.Name + "." : "Не вдалося зберегти (див. лог).";
            // The mark is cleared whatever Save returned.
            _dirty = false;
        }

        GUILayout.Label("<b>Коли</b> (ситуації):");
        // Ten situations in rows of three: r runs 0 to 3 and the last row holds only index 9.
        for (int r = 0; r * 3 < 10; r++)
        {
            GUILayout.BeginHorizontal();
            for (int c = 0; c < 3; c++)
            {
                int i = r * 3 + c;
                if (i >= 10)
                    break;
                bool v = GUILayout.Toggle(t.Sits[i], " " + SitTemplates.SitNames[i], GUILayout.Width(170f));
                if (v != t.Sits[i])
                {
                    t.Sits[i] = v;
                    _dirty = true;
                }
            }
            GUILayout.EndHorizontal();
        }
        GUILayout.Label("«Пара» — щось разом з іншим вороном (режисер іноді обирає замість "
                        + "власної справи). Шаблон без жодної ситуації грає лише як відповідь.");

        GUILayout.BeginHorizontal();
        GUILayout.Label("Настрій:", GUILayout.Width(60f));
        for (int i = 0; i < 4; i++)
        {
            bool v = GUILayout.Toggle(t.Moods[i], " " + SitTemplates.MoodNames[i]);
            if (v != t.Moods[i])
            {
                t.Moods[i] = v;
                _dirty = true;
            }
        }
        GUILayout.EndHorizontal();

        GUILayout.BeginHorizontal();
        GUILayout.Label("Кому:", GUILayout.Width(50f));
        int only = GUILayout.Toolbar(t.Only, OnlyNames);
        if (only != t.Only)
        {
            t.Only = only;
            _dirty = true;
        }
        GUILayout.EndHorizontal();

        // dirty = true makes Slide set _dirty whenever the value changes.
        t.WeightH = Slide("Як часто: Хугін (вага)", t.WeightH, 0f, 5f, 0.05f, true);
        t.WeightM = Slide("Як часто: Мунін (вага)", t.WeightM, 0f, 5f, 0.05f, true);
        // Prio is an int; the float slider value is rounded, range 1 to 9.
        t.Prio = Mathf.RoundToInt(Slide("Пріоритет (вищий перебиває)", t.Prio, 1f, 9f, 1f, true));

        GUILayout.BeginHorizontal();
        GUILayout.Label("Пасує:", GUILayout.Width(60f));
        // The typed text is kept as it is and the list is rebuilt whenever it changes. The rebuild
        // trims, lowercases and drops empty entries, so "A, ,b" becomes ["a","b"].
        string joined = string.Join(",", t.Suits);
        // Reload the field only for a new template or when Suits changed elsewhere, e.g. after
        // Load; otherwise typed text such as "a, " stays as entered.
        if (!ReferenceEquals(_suitsOf, t) || joined != _suitsSeen)
        {
            _suitsOf = t;
            _suitsText = joined;
            _suitsSeen = joined;
        }
        string suits = GUILayout.TextField(_suitsText);
        if (suits != _suitsText)
        {
            _suitsText = suits;
            List<string> sl = new List<string>();
            foreach (string s in suits.Split(','))
                if (s.Trim().Length > 0)
                    sl.Add(s.Trim().ToLowerInvariant());
            t.Suits = sl.ToArray();
            // Stores the normalized join so the next pass's comparison matches and does not
            // overwrite what is being typed.
            _suitsSeen = string.Join(",", t.Suits);
            _dirty = true;
        }
        Flag(" лише їм", ref t.Need);
        GUILayout.EndHorizontal();
        // Lists the valid ids with names so they can be typed into the suits field.
        GUILayout.Label("<color=#9A9A9A>Характери (вага ×2): " + Ids(true)
                        + "\nПримхи (вага ×3): " + Ids(false) + "</color>");

        GUILayout.BeginHorizontal();
        GUILayout.Label("Відповідь іншого ворона:", GUILayout.Width(170f));
        string ans = GUILayout.TextField(t.Answer ?? "");
        if (ans != t.Answer)
        {
            t.Answer = ans;
            _dirty = true;
        }
        GUILayout.EndHorizontal();
        // Answer is non-null here since the field above stores its text even when empty; with no
        // answer the answer settings are hidden.
        if (t.Answer.Length > 0)
        {
            if (SitTemplates.Find(t.Answer) == null)
                GUILayout.Label("<color=#FF7A7A>Немає шаблону з такою назвою.</color>");
            t.AnswerChance = Slide("Відповідає, шанс", t.AnswerChance, 0f, 1f, 0.05f, true);
            t.AnswerMin = Slide("Відповідає за, с: від", t.AnswerMin, 0f, 3f, 0.05f, true);
            // The upper bound is raised to the lower one before showing: min 1.2 and max 0.8 store
            // 1.2.
            t.AnswerMax = Slide("…до", Mathf.Max(t.AnswerMin, t.AnswerMax), 0f, 3f, 0.05f, true);
        }

        GUILayout.Space(4f);
        GUILayout.Label("<b>Скільки</b>:");
        t.SecMin = Slide("Триває від, с (0 — як кліп)", t.SecMin, 0f, 10f, 0.05f, true);
        // Same floor as for answers: SecMax never ends below SecMin.
        t.SecMax = Slide("…до, с", Mathf.Max(t.SecMin, t.SecMax), 0f, 10f, 0.05f, true);
        t.In = Slide("Вхід, с", t.In, 0.02f, 2f, 0.01f, true);
        t.Out = Slide("Вихід, с", t.Out, 0.02f, 2f, 0.01f, true);
        t.Rest = Slide("Не повторює раніше, ніж за, с", t.Rest, 0f, 120f, 1f, true);
        t.Vary = Slide("Щоразу інакше, ± частка", t.Vary, 0f, 0.5f, 0.01f, true);

        GUILayout.Space(4f);
        GUILayout.Label("<b>Що ще</b>:");
        GUILayout.Label("Кліп гри під ним:");
        // Grid index is Clip + 1, so the first entry means Clip -1; laid out in three columns.
        int clip = GUILayout.SelectionGrid(t.Clip + 1, SitTemplates.ClipNames, 3) - 1;
        if (clip != t.Clip)
        {
            t.Clip = clip;
            _dirty = true;
        }
        GUILayout.BeginHorizontal();
        GUILayout.Label("Дивиться:", GUILayout.Width(70f));
        int look = GUILayout.Toolbar(t.Look, SitTemplates.LookNames);
        if (look != t.Look)
        {
            t.Look = look;
            _dirty = true;
        }
        GUILayout.EndHorizontal();
        GUILayout.BeginHorizontal();
        Flag(" Струшується", ref t.Shake);
        Flag(" Крок убік", ref t.Step);
        Flag(" Нахил у будь-який бік", ref t.Mirror);
        GUILayout.EndHorizontal();
        t.Tremble = Slide("Тремтіння крил, °", t.Tremble, 0f, 10f, 0.1f, true);
        t.TrembleHz = Slide("Тремтіння, Гц", t.TrembleHz, 1f, 15f, 0.5f, true);
        t.Flap = Slide("Змахи на початку, с", t.Flap, 0f, 2f, 0.05f, true);
        t.KickPitch = Slide("Поштовх: назад(−)/вперед, °/с", t.KickPitch, -150f, 150f, 5f, true);
        t.KickRoll = Slide("Поштовх: вбік, °/с", t.KickRoll, -150f, 150f, 5f, true);
        t.KickDip = Slide("Поштовх: вниз(−), м/с", t.KickDip, -1f, 1f, 0.05f, true);
        t.BeakHz = Slide("Дзьоб клацає, Гц (0 — тримає)", t.BeakHz, 0f, 10f, 0.5f, true);
        t.CawH = Slide("Каркає: Хугін, шанс", t.CawH, 0f, 1f, 0.05f, true);
        t.CawM = Slide("Каркає: Мунін, шанс", t.CawM, 0f, 1f, 0.05f, true);
        t.CawPitchH = Slide("Голос Хугіна, висота", t.CawPitchH, 0.5f, 1.6f, 0.01f, true);
        t.CawPitchM = Slide("Голос Муніна, висота", t.CawPitchM, 0.5f, 1.6f, 0.01f, true);
        t.CawVolume = Slide("Гучність", t.CawVolume, 0f, 1f, 0.05f, true);

        GUILayout.Space(6f);
        GUILayout.Label("<b>Поза</b> — у п'ять моментів (поверх усього; крила дзеркальні, "
                        + "«Внутрішнє» — додаток крилу біля голови):");
        GUILayout.BeginHorizontal();
        // Five moments at 0, ¼, ½, ¾ and the end; while holding, picking a moment moves the held
        // frame to i / 4.
        string[] which = { "Початок", "¼", "½", "¾", "Кінець" };
        for (int i = 0; i < 5; i++)
            if (GUILayout.Toggle(_key == i, which[i], GUI.skin.button) && _key != i)
            {
                _key = i;
                if (_hold)
                    _holdU = i / 4f;        // видно той момент, який правиш
            }
        GUILayout.EndHorizontal();

        // Twelve bones: indices below 6 are wings, 10 and 11 take one value, 6 to 9 take three
        // angles.
        _bone = GUILayout.SelectionGrid(Mathf.Clamp(_bone, 0, 11), SitTemplate.BoneNames, 4);
        Vector3 p = t.Pose[_key, _bone];
        bool wing = _bone < 6;
        if (_bone == 10)
            p.x = Deg("відкритий, °", p.x, 0f, 40f);
        else if (_bone == 11)
            p.x = Deg("присід, % ×100", p.x * 100f, -50f, 100f) / 100f;
        else
        {
            p.x = Deg(wing ? "вперед-назад" : "нахил (+ вниз)", p.x, -90f, 90f);
            p.y = Deg(wing ? "вгору-вниз" : "поворот (+ вправо)", p.y, -90f, 90f);
            p.z = Deg(wing ? "поворот уздовж" : "крен (+ вправо)", p.z, -90f, 90f);
        }
        // p is a copy, so the pose is written back, and marked dirty, only when a value actually
        // changed.
        if (p != t.Pose[_key, _bone])
        {
            t.Pose[_key, _bone] = p;
            _dirty = true;
        }

        GUILayout.BeginHorizontal();
        // On the first moment there is no previous one, so the button does nothing.
        if (GUILayout.Button("Як попередній момент") && _key > 0)
        {
            for (int b = 0; b < 12; b++)
                t.Pose[_key, b] = t.Pose[_key - 1, b];
            _dirty = true;
        }
        if (GUILayout.Button("Цю кістку на всі моменти"))
        {
            // Copies the current bone's value from this moment into all five moments.
            for (int k = 0; k < 5; k++)
                t.Pose[k, _bone] = t.Pose[_key, _bone];
            _dirty = true;
        }
        if (GUILayout.Button("Скинути момент"))
        {
            for (int b = 0; b < 12; b++)
                t.Pose[_key, b] = Vector3.zero;
            _dirty = true;
        }
        GUILayout.EndHorizontal();
    }

    /// <summary>
    /// Joins "id — name" pairs from either the character list or the quirk list.
    /// </summary>
    private static string Ids(bool characters)
    {
        StringBuilder sb = new StringBuilder();
        if (characters)
            foreach (Norov.Character c in Norov.Characters)
                sb.Append(sb.Length > 0 ? ", " : "").Append(c.Id).Append(" — ").Append(c.Name);
        else
            foreach (Norov.Quirk k in Norov.QuirkList)
                sb.Append(sb.Length > 0 ? ", " : "").Append(k.Id).Append(" — ").Append(k.Name);
        return sb.ToString();
    }

    /// <summary>
    /// ref lets one helper update any bool field of the template and raise _dirty on change.
    /// </summary>
    private void Flag(string name, ref bool v)
    {
        bool x = GUILayout.Toggle(v, name);
        if (x != v)
        {
            v = x;
            _dirty = true;
        }
    }

    /** Повзунок із кроком — наживо. */
    private float Slide(string name, float v, float min, float max, float step, bool dirty = false)
    {
        GUILayout.BeginHorizontal();
        GUILayout.Label(name, GUILayout.Width(210f));
        float o = v;
        // The buttons move by one step and clamp to the range.
        if (GUILayout.Button("−", GUILayout.Width(24f)))
            v = Mathf.Clamp(v - step, min, max);
        float drag = GUILayout.HorizontalSlider(v, min, max, GUILayout.Width(130f));
        // A dragged value snaps to the step grid: step 0.05 and drag 0.437 give round(8.74) = 9,
        // so 0.45; an unmoved slider keeps an off-grid value.
        if (Mathf.Abs(drag - v) > 0.000001f)
            v = Mathf.Clamp(Mathf.Round(drag / step) * step, min, max);
        if (GUILayout.Button("+", GUILayout.Width(24f)))
            v = Mathf.Clamp(v + step, min, max);
        // Shows two, one or zero decimals depending on how fine the step is.
        GUILayout.Label(step < 0.1f ? v.ToString("0.00") : step < 1f ? v.ToString("0.0") : v.ToString("0"),
            GUILayout.Width(44f));
        GUILayout.EndHorizontal();
        // Only template sliders pass dirty, so live tuning sliders never mark templates unsaved.
        if (dirty && Mathf.Abs(o - v) > 0.000001f)
            _dirty = true;
        return v;
    }

    /** Кут з кроком у градус і ± по 5 для довгих шляхів. */
    private float Deg(string name, float v, float min, float max)
    {
        GUILayout.BeginHorizontal();
        GUILayout.Label(name, GUILayout.Width(130f));
        // Button steps are applied unclamped and clamped once below, so −5 near the limit lands
        // exactly on it.
        if (GUILayout.Button("−5", GUILayout.Width(30f))) v -= 5f;
        if (GUILayout.Button("−", GUILayout.Width(24f))) v -= 1f;
        float drag = GUILayout.HorizontalSlider(v, min, max, GUILayout.Width(150f));
        if (Mathf.Abs(drag - v) > 0.0001f)
            v = Mathf.Round(drag);
        if (GUILayout.Button("+", GUILayout.Width(24f))) v += 1f;
        if (GUILayout.Button("+5", GUILayout.Width(30f))) v += 5f;
        v = Mathf.Clamp(v, min, max);
        GUILayout.Label(v.ToString("0"), GUILayout.Width(40f));
        GUILayout.EndHorizontal();
        return v;
    }
}
