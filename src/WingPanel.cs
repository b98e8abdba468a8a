/*
 * Edits the ten flap keys and shows the result on the stage image. Body draws the stage with
 * drag-to-turn and scroll-to-zoom, the play toggles, a ten-frame picker and angle rows, and writes
 * straight into WingKeys.Pose, WingKeys.BodyPose, WingKeys.Active and the WingMods settings.
 * Update advances _phase while playing. LateUpdate then has WingStage pose the whole loop, one
 * stroke's keys, or the frozen frame _key when paused. Editing any angle stops playback, so the
 * stage shows the frame being changed. Closed turns the component off and closes the stage.
 */
using System;
using UnityEngine;

namespace WeldaVex
{
    // Wing animation: watch it, adjust, save.
    // 0 everywhere = the game's own flap; every correction changes only that frame.
    internal class WingPanel : MonoBehaviour
    {
        /// <summary>
        /// Index into the first dimension of WingKeys.Pose and BodyPose, 0..9. The picker only sets
        /// it in that range: 0–4 are the down-stroke frames and 5–9 the up-stroke frames.
        /// </summary>
        private int _key;              // frame to fix
        /// <summary>
        /// Stepped with wrap-around by the ‹ and › buttons, modulo ShoulderLife.StrokeCount.
        /// </summary>
        private int _stroke;           // which stroke is shown while testing
        private bool _play;            // replay one stroke, or the whole flight
        private bool _whole;
        private float _phase;          // 0..1: one stroke, or 0..StrokeCount over the flight
        private Vector2 _scroll;
        private float _speed = 0.5f;
        private string _note = "";

        // Closing the window (otherwise the stage would keep showing one wing).
        internal void Closed()
        {
            // Disabling stops Update and LateUpdate, so nothing keeps posing the stage after it
            // closes.
            enabled = false;
            WingStage.Close();
        }

        private void Update()
        {
            // While paused _phase is frozen, so resuming one mode continues where it stopped; the
            // play toggles reset it to 0 anyway.
            if (!_play) return;
            // Whole flight: the full loop. One stroke: replay the keys.
            _phase += Time.unscaledDeltaTime * _speed
                      / Mathf.Max(0.05f, ShoulderLife.LoopLength * (_whole ? 1f : WingKeys.StrokeShare(_stroke)));
        }

        // Show the wing on the stage image.
        private void LateUpdate()
        {
            // When WingStage.Show(false) returns false, nothing is posed this frame.
            if (!WingStage.Show(false)) return;
            WingStage.Still = !_play;
            // One-stroke playback uses only the fraction of _phase, scaled to 0..10 across the ten
            // keys. For example, _phase 2.35 gives 0.35, which gives key position 3.5. When
            // paused, the integer _key is passed instead.
            if (_play && _whole)
            {
                WingStage.PoseLoop(_phase);
                return;
            }
            // One stroke: replay the keys.
            WingStage.PoseKey(_stroke, _play ? (_phase - Mathf.Floor(_phase)) * 10f : _key);
        }

        /// <summary>
        /// Lays out two columns. The left column is 430 wide and holds the 420×420 stage and the
        /// playback controls; the right column holds the frame editor.
        /// </summary>
        internal void Body()
        {
            GUILayout.BeginHorizontal();
            GUILayout.BeginVertical(GUILayout.Width(430));

            // The stage image, with drag to turn and scroll to zoom
            Rect view = GUILayoutUtility.GetRect(420, 420, GUILayout.Width(420), GUILayout.Height(420));
            // Without a rendered texture, the stage area shows the WingStage.Problem text instead.
            if (WingStage.Texture != null)
                GUI.DrawTexture(view, WingStage.Texture, ScaleMode.ScaleToFit, false);
            else
                GUI.Label(view, WingStage.Problem);
            Event ev = Event.current;
            // Only drags that start inside the image turn the view. ev.Use consumes the event so
            // other controls don't react to it.
            if (ev.type == EventType.MouseDrag && view.Contains(ev.mousePosition))
            {
                // Yaw turns 0.6° per pixel and is left unbounded. Pitch turns 0.4° per pixel and
                // is held within ±80°.
                WingStage.Yaw += ev.delta.x * 0.6f;
                WingStage.Pitch = Mathf.Clamp(WingStage.Pitch + ev.delta.y * 0.4f, -80f, 80f);
                ev.Use();
            }
            if (ev.type == EventType.ScrollWheel && view.Contains(ev.mousePosition))
            {
                // Scrolling down (positive delta.y) zooms out. For example, a delta of 3 lowers
                // Zoom by 0.15, clamped to 0.5–4.
                WingStage.Zoom = Mathf.Clamp(WingStage.Zoom - ev.delta.y * 0.05f, 0.5f, 4f);
                ev.Use();
            }
            GUILayout.BeginHorizontal();
            // Preset views set the yaw to 0, 90 or 180 with a slight 5° pitch. The top view
            // changes only the pitch and keeps the current yaw.
            if (GUILayout.Button("Спереду")) { WingStage.Yaw = 0f; WingStage.Pitch = 5f; }
            if (GUILayout.Button("Збоку")) { WingStage.Yaw = 90f; WingStage.Pitch = 5f; }
            if (GUILayout.Button("Ззаду")) { WingStage.Yaw = 180f; WingStage.Pitch = 5f; }
            if (GUILayout.Button("Згори")) { WingStage.Pitch = 80f; }
            GUILayout.EndHorizontal();
            GUILayout.Label("Тягни картинку — крутити, коліщатко — ближче/далі.");

            // transport
            GUILayout.BeginHorizontal();
            // Button-style toggles show the current play state. A click is detected when the
            // returned value differs from that state.
            bool one = GUILayout.Toggle(_play && !_whole, _play && !_whole ? " ⏸ Пауза" : " ▶ Один змах", "Button");
            bool all = GUILayout.Toggle(_play && _whole,
                _play && _whole ? " ⏸ Пауза" : " ▶ Увесь політ (" + ShoulderLife.StrokeCount + " змахів)", "Button");
            // The else-if handles at most one toggle per frame. Each toggle resets _phase to 0.
            // The one-stroke toggle always clears _whole; the whole-flight toggle sets _whole to
            // its own new value.
            if (one != (_play && !_whole)) { _play = one; _whole = false; _phase = 0f; }
            else if (all != (_play && _whole)) { _play = all; _whole = all; _phase = 0f; }
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label("Темп", GUILayout.Width(40));
            _speed = GUILayout.HorizontalSlider(_speed, 0.1f, 1.5f, GUILayout.Width(200));
            GUILayout.Label("×" + _speed.ToString("0.0"), GUILayout.Width(40));
            // Shows the current stroke, 1-based, from WingKeys.StrokeAt(_phase).
            if (_play && _whole)
                GUILayout.Label("змах " + (WingKeys.StrokeAt(_phase) + 1) + " з " + ShoulderLife.StrokeCount);
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            int strokes = ShoulderLife.StrokeCount;
            GUILayout.Label("Показувати на змаху:", GUILayout.Width(150));
            // Adding strokes−1 before the modulo keeps the result non-negative. For example,
            // stroke 0 of 4 steps back to 3.
            if (GUILayout.Button("‹", GUILayout.Width(28))) _stroke = (_stroke + strokes - 1) % strokes;
            // Shows the shown stroke's length in seconds as its share times LoopLength. For
            // example, a share of 0.25 of a 2 s loop shows 0.50 с.
            GUILayout.Label((Mathf.Clamp(_stroke, 0, strokes - 1) + 1) + " з " + strokes
                            + " (" + (WingKeys.StrokeShare(_stroke) * ShoulderLife.LoopLength).ToString("0.00") + " с)",
                            GUILayout.Width(110));
            if (GUILayout.Button("›", GUILayout.Width(28))) _stroke = (_stroke + 1) % strokes;
            GUILayout.EndHorizontal();

            GUILayout.EndVertical();
            GUILayout.BeginVertical();

            // Switches between the game's own flap alone and the game's flap plus these frame
            // edits during flight, as the two labels state.
            WingKeys.Active = GUILayout.Toggle(WingKeys.Active,
                WingKeys.Active ? " У польоті: ГРА + МОЇ ПРАВКИ (натисни — вимкнути)"
                                : " У польоті: тільки змах гри (натисни — увімкнути правки)", "Button");

            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Зберегти"))
            {
                WingKeys.Save();
                // The saved note depends on whether the edits are currently active in flight.
                _note = WingKeys.Active ? "Збережено. Відправ ворона з плеча й подивись."
                                        : "Збережено (правки кадрів у польоті вимкнені).";
            }
            if (GUILayout.Button("До основи"))
            {
                // Restores the base flap in memory only; nothing reaches disk until Save.
                WingKeys.ToBase();
                _note = "Повернуто основний змах ворона (не збережено, доки не натиснеш «Зберегти»).";
            }
            if (GUILayout.Button("Змах гри (усе 0)"))
            {
                // Sets every correction to zero, which is the game's unaltered flap; this is also
                // unsaved.
                WingKeys.Reset();
                _note = "Усі правки 0: змах як у гри (не збережено).";
            }
            GUILayout.EndHorizontal();
            GUILayout.Label(_note.Length > 0 ? _note : "Основа = змах, який ти підібрав. 0 скрізь = змах самої гри.");

            GUILayout.Label("Кадр:");
            GUILayout.BeginHorizontal();
            GUILayout.Label("Опускання (з верху донизу):");
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            // Ten frame buttons, split into a down-stroke row (frames 1–5) and an up-stroke row
            // (frames 6–10) at i == 5.
            for (int i = 0; i < 10; i++)
            {
                if (i == 5)
                {
                    GUILayout.EndHorizontal();
                    GUILayout.Label("Підйом (з низу догори):");
                    GUILayout.BeginHorizontal();
                }
                string label = i == 0 ? "1 верх" : i == 5 ? "6 низ" : (i + 1).ToString();
                // The selected button also returns true every frame. The inner check only writes
                // state on an actual change, and picking a frame always pauses playback.
                if (GUILayout.Toggle(_key == i && !_play, label, "Button"))
                {
                    if (_key != i || _play) { _key = i; _play = false; }
                }
            }
            GUILayout.EndHorizontal();

            _scroll = GUILayout.BeginScrollView(_scroll);
            // Three wing joints, indexed 0..2 in the second dimension of WingKeys.Pose, each with
            // x, y and z rows.
            string[] names = { "Плече", "Лікоть", "Кисть" };
            for (int s = 0; s < 3; s++)
            {
                GUILayout.Label(names[s] + ":");
                Vector3 v = WingKeys.Pose[_key, s];
                v.x = Row("вперед-назад", v.x);
                v.y = Row("вгору-вниз", v.y);
                v.z = Row("поворот уздовж", v.z);
                // Any change pauses playback, so the stage shows the edited frame instead of the
                // animation.
                if (WingKeys.Pose[_key, s] != v) _play = false;
                WingKeys.Pose[_key, s] = v;
            }
            // Only the body indices listed in WingKeys.BodyShown get rows; the others keep their
            // values.
            foreach (int s in WingKeys.BodyShown)
            {
                GUILayout.Label(WingKeys.BodyNames[s] + ":");
                Vector3 v = WingKeys.BodyPose[_key, s];
                v.x = Row("нахил (+ вниз)", v.x);
                v.y = Row("поворот (+ вправо)", v.y);
                v.z = Row("крен (+ вправо)", v.z);
                if (WingKeys.BodyPose[_key, s] != v) _play = false;
                WingKeys.BodyPose[_key, s] = v;
            }

            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Копія з попереднього"))
            {
                // Wraps around, so frame 0 copies from frame 9. All three wing joints and body
                // entries 0..3 are copied, including body entries without rows.
                int prev = (_key + 10 - 1) % 10;
                for (int s = 0; s < 3; s++) WingKeys.Pose[_key, s] = WingKeys.Pose[prev, s];
                for (int k = 0; k < 4; k++) WingKeys.BodyPose[_key, k] = WingKeys.BodyPose[prev, k];
            }
            if (GUILayout.Button("Скинути кадр"))
            {
                // Zero on every axis means the game's own flap for this frame.
                for (int s = 0; s < 3; s++) WingKeys.Pose[_key, s] = Vector3.zero;
                for (int k = 0; k < 4; k++) WingKeys.BodyPose[_key, k] = Vector3.zero;
            }
            GUILayout.EndHorizontal();

            GUILayout.Space(8);
            // The adaptive strengths below are edited whether or not this toggle is on.
            WingMods.On = GUILayout.Toggle(WingMods.On,
                WingMods.On ? " Адаптивний змах: УВІМКНЕНО (натисни — вимкнути)"
                            : " Адаптивний змах: вимкнено (натисни — увімкнути)", "Button");
            GUILayout.Label("Кожен змах трохи інший — за тим, що робить ворон. Сила: 0 = вимкнено, 1 = звичайно, 2 = удвічі.");
            WingMods.Depth = Strength("Глибина (підйом / ковзання)", WingMods.Depth);
            WingMods.Turn = Strength("Віраж (внутрішнє крило менше)", WingMods.Turn);
            WingMods.Variety = Strength("Різнобій змахів", WingMods.Variety);
            WingMods.Nature = Strength("Характер (Хугін / Мунін)", WingMods.Nature);

            // How the wing is drawn on the stage
            GUILayout.Label("Показати на картинці, як змах виглядає:");
            // Grid of preview modes in three columns; the chosen index goes straight to
            // WingStage.Preview.
            WingStage.Preview = GUILayout.SelectionGrid(WingStage.Preview, WingStage.PreviewNames, 3);

            GUILayout.EndScrollView();
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
        }

        // A depth on the adaptive flight: at 0 it is off, 1 is what it usually
        // does, 2 is twice it.
        private static float Strength(string name, float v)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(name, GUILayout.Width(210));
            v = GUILayout.HorizontalSlider(v, 0f, 2f, GUILayout.Width(150));
            // Snaps to tenths so the shown value is exact. For example, a drag to 1.23 stores 1.2.
            v = Mathf.Round(v * 10f) / 10f;
            GUILayout.Label("×" + v.ToString("0.0"), GUILayout.Width(40));
            GUILayout.EndHorizontal();
            return v;
        }

        // One row: buttons for precision, a slider for drag.
        private static float Row(string name, float v)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(name, GUILayout.Width(120));
            if (GUILayout.Button("−5", GUILayout.Width(30))) v -= 5f;
            if (GUILayout.Button("−", GUILayout.Width(24))) v -= 1f;
            v = GUILayout.HorizontalSlider(v, -90f, 90f, GUILayout.Width(130));
            if (GUILayout.Button("+", GUILayout.Width(24))) v += 1f;
            if (GUILayout.Button("+5", GUILayout.Width(30))) v += 5f;
            // The buttons act before and after the slider, and the result is then rounded to whole
            // degrees within ±90°. For example, +5 at 88 gives 90.
            v = Mathf.Clamp(Mathf.Round(v), -90f, 90f);
            GUILayout.Label(v.ToString("0") + "°", GUILayout.Width(40));
            GUILayout.EndHorizontal();
            return v;
        }
    }
}
