/*
 * Draws the raven perch-turn editor in two columns: controls in a scroll view on the left, and on
 * the right a live picture rendered by PerchTurnStage. The panel keeps little state of its own:
 * the selected key, the shoulder side and a status note. Almost everything it edits lives in
 * static fields of PerchTurn and PerchTurnStage, which the stage reads when it renders. Playback
 * and the pause position are tied together: while playing, PerchTurn.Hold is -1, and pausing,
 * clicking a key or editing a key stops playback and sets Hold to a time fraction in 0..1.
 */
using System;
using UnityEngine;


namespace WeldaVex
{
    // Настройка розвороту
    internal class PerchTurnPanel
    {
        /// <summary>
        /// Shoulder side for the turn. It is copied into PerchTurnStage.Left on every Picture pass,
        /// so the stage always renders the side shown here.
        /// </summary>
        bool _left;
        /// <summary>
        /// Index into PerchTurn.Keys of the key being edited, in 0..4. It starts on the second key.
        /// </summary>
        int _key = 1;
        /// <summary>
        /// Status text shown under the scroll view after a save, load, reset or preview. An empty
        /// string hides the label.
        /// </summary>
        string _note = "";
        Vector2 _scroll;
        Vector2 _down;

        /// <summary>
        /// height sets only the scroll view of the 500-wide controls column. The picture column
        /// takes its fixed 480-pixel square whatever the height is.
        /// </summary>
        internal void Body(float height)
        {

            GUILayout.BeginHorizontal();

            GUILayout.BeginVertical(GUILayout.Width(500f));
            Controls(height);
            GUILayout.EndVertical();

            GUILayout.Space(8f);

            GUILayout.BeginVertical();
            Picture();
            GUILayout.EndVertical();

            GUILayout.EndHorizontal();
        }


        // Картинка збоку
        void Picture()
        {

            // Pushes the panel's shoulder choice into the stage before anything is rendered.
            PerchTurnStage.Left = _left;
            // IMGUI runs this method for several event types each frame. Rendering only on Repaint
            // keeps the camera from drawing again for every layout and input event.
            if (Event.current.type == EventType.Repaint)
            {
                PerchTurnStage.Render();
            }

            const float S = 480f;
            // Reserves the square that the stage texture is drawn into. The same rect bounds the
            // mouse handling below, so drags and scrolls elsewhere in the panel leave the view
            // alone.
            Rect r = GUILayoutUtility.GetRect(S, S, GUILayout.Width(S), GUILayout.Height(S));
            // Texture stays null when the stage could not be opened, and the stage's Problem text
            // is shown instead.
            if (PerchTurnStage.Texture != null)
            {
                GUI.DrawTexture(r, PerchTurnStage.Texture, ScaleMode.ScaleToFit, false);
            }
            else
            {
                GUI.Label(r, PerchTurnStage.Problem);
            }

            Event ev = Event.current;
            if (ev.type == EventType.MouseDown && r.Contains(ev.mousePosition))
            {
                _down = ev.mousePosition;
            }
            // A drag orbits the camera: 0.6° of yaw per pixel sideways and 0.4° of pitch per pixel
            // vertically, with pitch kept within -60..85. For example, a 50-pixel drag to the
            // right adds 30° of yaw. Use() marks the event as consumed.
            if (ev.type == EventType.MouseDrag && r.Contains(ev.mousePosition))
            {
                PerchTurnStage.Yaw += ev.delta.x * 0.6f;
                PerchTurnStage.Pitch = Mathf.Clamp(PerchTurnStage.Pitch + ev.delta.y * 0.4f, -60f, 85f);
                ev.Use();
            }
            if (ev.type == EventType.ScrollWheel && r.Contains(ev.mousePosition))
            {
                // Scrolling down (positive delta) lowers Zoom. The stage places the camera 1.5 /
                // Zoom from the bird, so the 0.4..4 range spans 3.75 down to 0.375 units.
                PerchTurnStage.Zoom = Mathf.Clamp(PerchTurnStage.Zoom - ev.delta.y * 0.05f, 0.4f, 4f);
                ev.Use();
            }

            GUILayout.Label("<color=#9A9A9A>Тягни — крутити, коліщатко — ближче. Ворон розвертається по колу з паузою; темп, плече й «Тримати» — ліворуч.</color>");

            GUILayout.BeginHorizontal();
            // Preset views set both angles. The top view changes only pitch and keeps the current
            // yaw.
            if (GUILayout.Button("Спереду"))
            {
                PerchTurnStage.Yaw = 180f;
                PerchTurnStage.Pitch = 8f;
            }
            if (GUILayout.Button("Збоку"))
            {
                PerchTurnStage.Yaw = 90f;
                PerchTurnStage.Pitch = 8f;
            }
            if (GUILayout.Button("Згори"))
            {
                PerchTurnStage.Pitch = 80f;
            }
            if (GUILayout.Button(PerchTurnStage.MuninShown ? "Мунін" : "Хугін"))
            {
                // Swapping the raven destroys the current bird through Again, so the next Render
                // builds the other one.
                PerchTurnStage.MuninShown = !PerchTurnStage.MuninShown;
                PerchTurnStage.Again();
            }
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            // Only an index inside Perches.Defs names a pose. -1, or any out-of-range value, reads
            // as no pose.
            string pf = PerchTurnStage.PoseFrom >= 0 && PerchTurnStage.PoseFrom < Perches.Defs.Count
                ? Perches.Defs[PerchTurnStage.PoseFrom].Name : "без пози (як у грі)";
            if (GUILayout.Button("Поза лап: " + pf))
            {
                // Cycles -1, 0, 1 … Count-1 and back to -1. With three defs that is -1→0→1→2→-1;
                // with none it stays at -1. The bird is rebuilt because the stage passes the pose
                // arrays only when it creates the bird.
                PerchTurnStage.PoseFrom++;
                if (PerchTurnStage.PoseFrom >= Perches.Defs.Count)
                {
                    PerchTurnStage.PoseFrom = -1;
                }
                PerchTurnStage.Again();
            }
            GUILayout.EndHorizontal();
        }


        // Кнопки й кути
        void Controls(float height)
        {

            // Everything up to the save buttons scrolls. The note is drawn after EndScrollView so
            // it stays visible.
            _scroll = GUILayout.BeginScrollView(_scroll, GUILayout.Height(height));

            GUILayout.Label("Розворот ворона на жердині: 5 ключових поз. 1 — як сидить зараз (спиною до тебе, 180°), 5 — лицем до тебе (0°). 2–4 між ними: підбери сам. Між ключами — плавна крива.");
            GUILayout.Label("Праворуч — картинка. ▶ — розворот по колу; клік по ключу або зміна числа — пауза на цій позі (як на «Змаху крил»). На паузі повзунок проводить між позами.");
            GUILayout.Space(4f);
            // Hold is -1 while playing. Once paused, a negative Hold is replaced by the selected
            // key's time, so the position slider starts on a real value.
            if (!PerchTurnStage.Playing && PerchTurn.Hold < 0f)
            {
                PerchTurn.Hold = PerchTurn.Keys[_key].T;
            }
            GUILayout.BeginHorizontal();
            // Captured before the play toggle, so the slider row below follows the state at the
            // start of this pass.
            bool paused = !PerchTurnStage.Playing;
            bool play = GUILayout.Toggle(PerchTurnStage.Playing,
                PerchTurnStage.Playing ? " ⏸ Пауза" : " ▶ Програти", "Button", GUILayout.Width(120f));
            if (play != PerchTurnStage.Playing)
            {
                PerchTurnStage.Playing = play;
                // Starting playback clears Hold and restarts the turn from the beginning. Pausing
                // parks Hold on the selected key's time.
                PerchTurn.Hold = play ? -1f : PerchTurn.Keys[_key].T;
                if (play)
                {
                    PerchTurnStage.Restart();
                }
            }
            // Changing the shoulder restarts the turn so the new side is seen from its start.
            if (GUILayout.Button(_left ? "Через ліве плече" : "Через праве плече", GUILayout.Width(150f)))
            {
                _left = !_left;
                PerchTurnStage.Left = _left;
                PerchTurnStage.Restart();
            }
            GUILayout.Label("Темп", GUILayout.Width(40f));
            PerchTurn.Speed = GUILayout.HorizontalSlider(PerchTurn.Speed, 0.1f, 1.5f, GUILayout.Width(110f));
            GUILayout.Label("×" + PerchTurn.Speed.ToString("0.0"), GUILayout.Width(40f));
            GUILayout.EndHorizontal();

            if (paused)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label("Позиція", GUILayout.Width(60f));
                float vv = GUILayout.HorizontalSlider(PerchTurn.Hold, 0f, 1f, GUILayout.Width(330f));
                // Writes Hold only on a real slider change while still paused. If playback started
                // earlier in this same pass, the slider must not overwrite the -1 that playing
                // needs.
                if (!PerchTurnStage.Playing && Mathf.Abs(vv - PerchTurn.Hold) > 0.0001f)
                {
                    PerchTurn.Hold = vv;
                }
                GUILayout.Label(Mathf.RoundToInt(PerchTurn.Hold * 100f) + "%");
                GUILayout.EndHorizontal();
            }

            if (GUILayout.Button("Програти ще й на справжній жердині поруч"))
            {
                _note = PerchLife.Preview(_left);
            }

            GUILayout.BeginHorizontal();
            GUILayout.Label("Тривалість (с)", GUILayout.Width(150f));
            if (GUILayout.Button("−", GUILayout.Width(30f)))
            {
                // Duration moves in 0.05 s steps and stays within 0.1..5 s.
                PerchTurn.Seconds = Mathf.Max(0.1f, PerchTurn.Seconds - 0.05f);
            }
            GUILayout.Label(PerchTurn.Seconds.ToString("0.00"), GUILayout.Width(50f));
            if (GUILayout.Button("+", GUILayout.Width(30f)))
            {
                PerchTurn.Seconds = Mathf.Min(5f, PerchTurn.Seconds + 0.05f);
            }
            GUILayout.EndHorizontal();

            GUILayout.Space(6f);

            GUILayout.BeginHorizontal();
            GUILayout.Label("Ключ", GUILayout.Width(50f));
            for (int i = 0; i < 5; i++)
            {
                // Each toggle shows as pressed only for the selected key while paused. Clicking a
                // different key, or any key during playback, selects it, pauses and jumps Hold to
                // that key's time. Clicking the already pressed key makes the toggle return false,
                // so nothing changes.
                if (GUILayout.Toggle(i == _key && !PerchTurnStage.Playing, (i + 1).ToString(), "Button", GUILayout.Width(44f)))
                {
                    if (i != _key || PerchTurnStage.Playing)
                    {
                        _key = i;
                        PerchTurnStage.Playing = false;
                        PerchTurn.Hold = PerchTurn.Keys[i].T;
                    }
                }
            }
            GUILayout.EndHorizontal();

            PerchTurn.Key k = PerchTurn.Keys[_key];
            // The first and last keys show their time and yaw read-only; their other fields can
            // still be edited.
            bool edge = _key == 0 || _key == 4;
            // Names, Steps, Get and Set share the field index 0..6, so a new field has to be added
            // to all four together.
            for (int i = 0; i < Names.Length; i++)
            {
                if (edge && i <= 1)
                {
                    GUILayout.Label(Names[i] + ": " + (i == 0 ? k.T.ToString("0.##") : k.Yaw.ToString("0")) + "  <color=#9A9A9A>(для першого й останнього ключа не змінюється)</color>");
                    continue;
                }
                GUILayout.BeginHorizontal();
                GUILayout.Label(Names[i], GUILayout.Width(150f));
                float v = Get(k, i);
                // The double buttons move by four steps, for example yaw by 20° against 5° for a
                // single press.
                if (GUILayout.Button("−−", GUILayout.Width(34f)))
                {
                    v -= Steps[i] * 4f;
                }
                if (GUILayout.Button("−", GUILayout.Width(30f)))
                {
                    v -= Steps[i];
                }
                GUILayout.Label(v.ToString(i == 0 ? "0.00" : "0.#"), GUILayout.Width(50f));
                if (GUILayout.Button("+", GUILayout.Width(30f)))
                {
                    v += Steps[i];
                }
                if (GUILayout.Button("++", GUILayout.Width(34f)))
                {
                    v += Steps[i] * 4f;
                }
                // Measured before Set clamps. A press at a limit (yaw 270 plus 5) therefore still
                // counts as an edit and pauses, although the stored value stays 270.
                bool moved = Mathf.Abs(v - Get(k, i)) > 0.0001f;
                // Called on every pass, so unchanged values are also written back clamped.
                Set(k, i, v);
                if (moved)
                {
                    // Any edit pauses on the edited key, so the picture shows that key's pose.
                    PerchTurnStage.Playing = false;
                    PerchTurn.Hold = k.T;
                }
                GUILayout.EndHorizontal();
            }
            // Runs once per pass, after the key fields have been written back.
            PerchTurn.Fix();

            GUILayout.Space(6f);
            GUILayout.Label("<b>Кроки лапами</b> (лапа вгору, поворот на другій, вниз; по черзі)");
            // The step count goes through a float so it can use Row, then is rounded and kept
            // within 0..12.
            float sc = PerchTurn.StepCount;
            Row("Кроків", ref sc, 1f, "0");
            PerchTurn.StepCount = Mathf.Clamp(Mathf.RoundToInt(sc), 0, 12);
            Row("Лапу підняти (×)", ref PerchTurn.StepLift, 0.1f, "0.0");
            Row("Вага на лапу (°)", ref PerchTurn.StepRoll, 1f, "0");
            Row("Присід на крок", ref PerchTurn.StepDip, 0.02f, "0.00");
            Row("Крила на крок (°)", ref PerchTurn.StepWings, 1f, "0");
            Row("Поворот чекає лапу", ref PerchTurn.StepYaw, 0.05f, "0.00");
            PerchTurn.StepYaw = Mathf.Clamp01(PerchTurn.StepYaw);
            Row("Кроки від (частка)", ref PerchTurn.StepFrom, 0.02f, "0.00");
            // StepFrom is clamped before StepTo, so StepTo's lower bound uses the final StepFrom.
            PerchTurn.StepFrom = Mathf.Clamp(PerchTurn.StepFrom, 0f, 0.9f);
            Row("Кроки до (частка)", ref PerchTurn.StepTo, 0.02f, "0.00");
            // The step window is always at least 0.05 wide. For example, StepFrom 0.9 forces
            // StepTo into 0.95..1.
            PerchTurn.StepTo = Mathf.Clamp(PerchTurn.StepTo, PerchTurn.StepFrom + 0.05f, 1f);

            GUILayout.Space(6f);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Зберегти", GUILayout.Width(110f)))
            {
                // Save reports success as a bool, and the file path is shown only on success.
                _note = PerchTurn.Save() ? "Збережено: " + PerchTurn.FilePath : "Не вдалося зберегти.";
            }
            if (GUILayout.Button("Відкрити збережене", GUILayout.Width(160f)))
            {
                PerchTurn.Load();
                _note = "Прочитано з файлу.";
            }
            if (GUILayout.Button("Скинути до вбудованого", GUILayout.Width(180f)))
            {
                // Reset replaces the settings in memory only; the note says they are not yet
                // saved.
                PerchTurn.Reset();
                _note = "Вбудований розворот (ще не збережено).";
            }
            GUILayout.EndHorizontal();

            GUILayout.EndScrollView();
            if (_note.Length > 0)
            {
                GUILayout.Label(_note);
            }
        }


        // Один рядок із кнопками −/+
        static void Row(string name, ref float v, float step, string fmt)
        {

            // Edits the caller's field in place through ref and does no clamping. Callers clamp
            // after the call where a range matters.
            GUILayout.BeginHorizontal();
            GUILayout.Label(name, GUILayout.Width(150f));
            if (GUILayout.Button("−", GUILayout.Width(30f)))
            {
                v -= step;
            }
            GUILayout.Label(v.ToString(fmt), GUILayout.Width(50f));
            if (GUILayout.Button("+", GUILayout.Width(30f)))
            {
                v += step;
            }
            GUILayout.EndHorizontal();
        }


        /// <summary>
        /// Field labels for the key editor, one for each field index used by Get and Set.
        /// </summary>
        static readonly string[] Names =
        {
            "Коли (частка часу)", "Ще повернути (°)", "Підйом (см)",
            "Присід (%)", "Крила (°)", "Нахил тіла (°)", "Голова наперед (°)"
        };
        /// <summary>
        /// Single-press step for each field index. The double buttons use four times these values.
        /// </summary>
        static readonly float[] Steps = { 0.05f, 5f, 0.5f, 5f, 5f, 2f, 5f };


        /// <summary>
        /// Reads field f of a key. Indices 0..5 match the cases, and any other index returns Head.
        /// </summary>
        static float Get(PerchTurn.Key k, int f)
        {

            switch (f)
            {
                case 0: return k.T;
                case 1: return k.Yaw;
                case 2: return k.Lift;
                case 3: return k.Crouch;
                case 4: return k.Wings;
                case 5: return k.Lean;
            }
            return k.Head;
        }


        /// <summary>
        /// Writes field f, clamped to that field's range: time 0..1, yaw -90..270, lift -5..30,
        /// crouch 0..100, wings 0..120, lean -45..45, and head -120..120 for any other index.
        /// </summary>
        static void Set(PerchTurn.Key k, int f, float v)
        {

            switch (f)
            {
                case 0: k.T = Mathf.Clamp01(v); break;
                case 1: k.Yaw = Mathf.Clamp(v, -90f, 270f); break;
                case 2: k.Lift = Mathf.Clamp(v, -5f, 30f); break;
                case 3: k.Crouch = Mathf.Clamp(v, 0f, 100f); break;
                case 4: k.Wings = Mathf.Clamp(v, 0f, 120f); break;
                case 5: k.Lean = Mathf.Clamp(v, -45f, 45f); break;
                default: k.Head = Mathf.Clamp(v, -120f, 120f); break;
            }
        }


        static GUIStyle Bold
        {
            get
            {
                if (_bold == null)
                {
                    _bold = new GUIStyle(GUI.skin.button);
                    _bold.fontStyle = FontStyle.Bold;
                    _bold.normal.textColor = new Color(1f, 0.83f, 0.3f);
                }
                return _bold;
            }
        }
        static GUIStyle _bold;
    }
}
