/*
 * Turns a scene's script lines into an editable timeline, with a form for the picked line and
 * playback from any row. EdStrip lists every step with its running start time, using EdSecs for
 * the estimates and EdWords for the readable labels. EdPick selects a row and clears the per-row
 * editor state, so EdLine refills its text and number buffers for that row on the next frame.
 * EdLine then shows the form for that step's verb; EdGo and EdCam handle walks and camera shots.
 * Every change is a new line of script text passed to PutLine, and the message it returns is kept
 * in Note and shown under the form.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // The director's table: camera shots to stand in and keep, every shot of a
    // scene laid out in order, and the whole of a scene's script to see at once.
    // The scene's own text is the corrigible layer — add a shot anywhere, take
    // a line back out, or change how it moves; the next play reads the new text.
    internal partial class StoryPanel : MonoBehaviour
    {
        /// <summary>
        /// Plays the scene from the chosen row. If the row sits inside a non-blocking walk,
        /// playback starts from that walk instead. If the player already stands too near the walk's
        /// destination, they are first moved back so the walk has room.
        /// </summary>
        void EdPlay(Player p, StoryScenes.SceneDef s, int row)
        {
            // go is the first `player go` with more than three words that carries nowait. arrive
            // is the first `player arrive` after it. Either stays -1 when absent.
            int go = -1;
            int arrive = -1;
            for (int i = 0; i < s.Steps.Count; i++)
            {
                string[] w = s.Steps[i].W;
                if (w.Length >= 2 && w[0] == "player")
                {
                    if (w[1] == "go" && go < 0 && w.Length > 3 && Array.IndexOf(w, "nowait") > 0)
                        go = i;
                    else if (w[1] == "arrive" && go >= 0 && arrive < 0)
                        arrive = i;
                }
            }
            // A row after the walk and no later than its arrive restarts at the walk, so the
            // arrive has a walk to wait for. With go=3 and arrive=7, row 5 gives from=3, while row
            // 8 or row 2 plays from the row itself.
            int from = go >= 0 && go < row && arrive > go && row <= arrive ? go : row;

            Vector3 there;
            // The move only happens when the walk lies within the played part (go >= from) and its
            // place name resolves. The player must also be closer to it than three quarters of
            // StartBack.
            if (p != null && go >= from && StoryWhere.Find(s.Steps[go].W[2], out there) &&
                WorldSpot.Flat(p.transform.position, there) < StartBack * 0.75f)
            {
                Vector3 away = p.transform.position - there; away.y = 0f;
                // The flat direction from the spot to the player is used to step back. If the
                // player is within about half a metre (squared length 0.25), there is no usable
                // direction, so a fixed backward one is taken.
                away = away.sqrMagnitude > 0.25f ? away.normalized : -Vector3.forward;
                Vector3 at = there + away * StartBack;
                float g;
                // Ground height at the new point is used when the zone system answers. Otherwise
                // the player keeps their current height.
                at.y = ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out g) ? g : p.transform.position.y;
                p.transform.position = at;
                // The player is turned to face the spot they will walk to.
                p.transform.rotation = Quaternion.LookRotation(-away, Vector3.up);
                Rigidbody rb = p.GetComponent<Rigidbody>();
                // The rigidbody is moved too and its velocity cleared, so the body starts at rest
                // at the new point.
                if (rb != null) { rb.position = at; rb.velocity = Vector3.zero; }
                Note = "Поставив тебе на початок ходи: " + Mathf.RoundToInt(StartBack) + " м від місця.";
            }
            StoryScenes.Play(s, from);
        }

        // The whole of the scene, in order and in seconds, one line to a row.
        void EdStrip(StoryScenes.SceneDef s)
        {
            // The strip has a fixed size. _edStrip holds its scroll position between frames.
            GUILayout.BeginVertical(GUILayout.Width(560f));
            _edStrip = GUILayout.BeginScrollView(_edStrip, GUILayout.Height(560f));
            // at accumulates the estimated seconds of all earlier steps, so each row shows when it
            // starts. For example, `wait 2` then `sub …` shows rows at 0 and 2.
            float at = 0f;
            for (int i = 0; i < s.Steps.Count; i++)
            {
                StoryScenes.Step q = s.Steps[i];
                // The running step of this very scene is marked with an arrow.
                bool playing = StoryScenes.Playing == s.Id && StoryScenes.At == i;
                string sec = at.ToString("0", CultureInfo.InvariantCulture);
                string row = sec + " с   " + (playing ? "▶ " : "") + EdWords(q);
                // The selected row is drawn with the highlight style. Clicking any row selects it.
                if (GUILayout.Button(row, i == _dirStep ? _sel : GUI.skin.label))
                    EdPick(s, i);
                at += EdSecs(q);
            }
            GUILayout.EndScrollView();
            // The total is the sum of the estimates, so walks and arrives add only their fixed
            // guesses.
            GUILayout.Label("Разом близько " + at.ToString("0", CultureInfo.InvariantCulture) + " с", _hint);
            GUILayout.EndVertical();
        }

        void EdPick(StoryScenes.SceneDef s, int i)
        {
            // Selecting resets the row trackers, which forces EdLine to reload its buffers. It
            // also cancels a pending remove confirmation and makes the arrive distance be reread.
            _dirStep = i;
            _edFor = -1;
            _edGone = -1;
            _edArriveFor = -1;
            // Camera rows also load their shot settings into the director fields, which EdCam then
            // shows and edits.
            if (s.Steps[i].W.Length > 0 && s.Steps[i].W[0] == "camera")
                DirLoad(s.Steps[i]);
        }

        // A line spoken aloud, in the terms of the scene: a camera cut is named
        // by its kind, anything not known is shown as written.
        static string EdWords(StoryScenes.Step st)
        {
            string[] w = st.W;
            string verb = w.Length > 0 ? w[0] : "";
            string a1 = w.Length > 1 ? w[1] : "";
            // Any step with a condition gets the same prefix, whatever its verb.
            string gate = st.If != null ? "(за умови) " : "";
            // body is everything after the first word, or empty when the line is one word.
            string body = st.Text.IndexOf(' ') > 0 ? st.Text.Substring(st.Text.IndexOf(' ') + 1).Trim() : "";
            switch (verb)
            {
                case "camera": return gate + "◆ КАДР: " + EdCamera(a1);
                case "wait": return gate + "пауза " + a1 + " с";
                case "sub": return gate + "текст унизу: " + body;
                case "msg": return gate + "напис посередині: " + body;
                // Here body still begins with the speaker word, which is cut off. Any speaker
                // other than munin gets the other raven's name.
                case "say": return gate + (a1 == "munin" ? "Мунін" : "Хугін") + " каже: " + body.Substring(body.IndexOf(' ') + 1);
                case "sound": return gate + (a1 == "stop" ? "звук стихає" : "звук: " + (a1 == "sfx_raven_kaw" ? "каркання" : a1));
                case "music": return gate + (a1 == "off" ? "музика: тиша" : a1 == "game" ? "музика: знову гри" : "музика: " + a1);
                case "bed": return gate + (a1 == "off" ? "фон стихає" : "фон: " + a1);
                case "mix": return gate + (a1 == "reset" ? "гучність світу як була" : "гучність: " + w[1] + " " + (w.Length > 2 ? w[2] : ""));
                case "mute": return gate + "не звучить: " + a1;
                case "unmute": return gate + "знову звучить: " + a1;
                case "ear": return gate + (a1 == "camera" ? "чути з кадру" : "чути від гравця");
                case "bars": return gate + (a1 == "on" ? "чорні смуги з'являються" : "чорні смуги зникають");
                case "fade": return gate + (a1 == "out" ? "екран темніє" : "екран світлішає");
                case "own": return gate + (w.Length > 2 && w[2] == "here" ? "ворон на плечі тепер твій (" + a1 + ")" : "свій ворон прилітає (" + a1 + ")");
                case "until": return gate + "чекає: " + body;
                case "bird":
                    switch (a1)
                    {
                        case "come": return gate + "ворон прилітає";
                        case "circle": return gate + "ворон кружляє";
                        case "say": return gate + "ворон каже: " + body.Substring(body.IndexOf(' ') + 1);
                        case "look": return gate + "ворон дивиться на гравця";
                        case "land": return gate + "ворон сідає: " + (w.Length > 2 ? w[2] : "");
                        case "leave": return gate + "ворон відлітає";
                        case "gone": return gate + "ворон зникає";
                        case "shoulder": return gate + "ворон сідає тобі на плече";
                    }
                    // Unknown bird, player and npc sub-verbs break out of the switch and fall back
                    // to the raw line text.
                    break;
                case "player":
                    switch (a1)
                    {
                        case "go":
                            return gate + "гравець іде: " + (w.Length > 2 ? w[2] : "") + (Array.IndexOf(w, "keep") > 0 ? ", як ішов" : Array.IndexOf(w, "run") > 0 ? ", бігом" : ", пішки")
                                + (Array.IndexOf(w, "nowait") > 0 ? ", сцена йде далі" : ", сцена чекає");
                        case "pace":
                            return gate + "гравець переходить: " + (w.Length > 2 ? (w[2] == "walk" ? "на крок" : w[2] == "run" ? "на біг" : "на звичайний темп") : "");
                        case "gait":
                            return gate + "хода гравця: " + EdGaitWord(w.Length > 2 ? w[2] : "");
                        case "arrive":
                            return gate + (w.Length > 3 ? "чекає, поки гравцю лишиться " + w[3] + " м" : "чекає, поки гравець дійде");
                        case "clip":
                            return gate + "гравець рухається: " + (w.Length > 2 ? w[2] : "");
                        case "face":
                            return gate + "гравець дивиться на: " + (w.Length > 2 ? w[2] : "");
                        case "emote":
                            return gate + "гравець: " + (w.Length > 2 ? w[2] : "");
                    }
                    break;
                case "npc":
                    if (w.Length > 2 && w[2] == "say") return gate + a1 + " каже: " + body.Substring(body.IndexOf("say ") + 4);
                    break;
            }
            // Anything not matched is shown exactly as written, still with the condition prefix.
            return gate + st.Text;
        }

        // A shot named out loud, so the step says what is looked at.
        static string EdCamera(string kind)
        {
            switch (kind)
            {
                case "follow": return "за плечем, іде з гравцем";
                case "face": return "спереду, на гравця";
                case "over": return "згори";
                case "behind": return "через плече";
                case "on": return "один у кадрі";
                case "shoulder": return "через плече одного на іншого";
                case "two": return "двоє збоку";
                case "orbit": return "оберт навколо";
                case "shot": return "твій кадр";
                case "move": return "переїзд між кадрами";
                case "off": return "камера повертається гравцю";
            }
            // A kind that is not one of the named shots is shown as a shot from a place of that
            // name.
            return "з місця " + kind;
        }

        // How long a line takes, in seconds: a wait is the seconds themselves,
        // a fade its own length, spoken lines the time to read them; the
        // player's walks get a rough guess.
        static float EdSecs(StoryScenes.Step st)
        {
            string[] w = st.W;
            // Lines with fewer than two words are counted as taking no time.
            if (w.Length < 2) return 0f;
            float s;
            // said is the text after the verb. For say and bird say it still includes the speaker
            // or the word say, and those words are counted as read too.
            string said = st.Text.IndexOf(' ') > 0 ? st.Text.Substring(st.Text.IndexOf(' ') + 1) : "";
            switch (w[0])
            {
                case "wait":
                    // A wait whose number does not parse counts as zero.
                    if (!float.TryParse(w[1], NumberStyles.Float, CultureInfo.InvariantCulture, out s)) return 0f;
                    return s;
                case "fade":
                    // A fade without a parsable length in its third word is counted as 1.5
                    // seconds.
                    return w.Length > 2 && float.TryParse(w[2], NumberStyles.Float, CultureInfo.InvariantCulture, out s) ? s : 1.5f;
                // A caption rolls for the reading of it, not a beat after as well.
                case "sub": return RavenSpeech.Seconds(said, RavenSpeech.Pace.Scene);
                case "say": return RavenSpeech.Seconds(said, RavenSpeech.Pace.Scene);
                case "bird":
                    if (w[1] == "say") return RavenSpeech.Seconds(said, RavenSpeech.Pace.Scene);
                    // A circling bird counts only when a duration is given as the third word.
                    if (w[1] == "circle" && w.Length > 2 && float.TryParse(w[2], NumberStyles.Float, CultureInfo.InvariantCulture, out s)) return s;
                    return 0f;
                case "player":
                    // Walks and arrives have no known length, so fixed guesses stand in: 8 s for a
                    // blocking walk, 6 s for an arrive and 3 s for a clip. Non-blocking ones count
                    // as 0.
                    if (w[1] == "go") return Array.IndexOf(w, "nowait") > 0 ? 0f : 8f;
                    if (w[1] == "arrive") return 6f;
                    if (w[1] == "clip") return Array.IndexOf(w, "nowait") >= 0 ? 0f : 3f;
                    break;
            }
            return 0f;
        }

        void EdLine(Player p, StoryScenes.SceneDef s)
        {
            GUILayout.BeginVertical();
            // When nothing valid is selected, only the hint and the add-first-shot button are
            // shown.
            if (_dirStep < 0 || _dirStep >= s.Steps.Count)
            {
                GUILayout.Label("Рядок не вибрано", _head);
                GUILayout.Label("Клікни будь-який рядок ліворуч. Рядки ◆ — це кадри камери: кліком вони одразу показуються в грі.", _hint);
                GUILayout.Space(8f);
                if (GUILayout.Button("+ Додати перший кадр у кінець сцени", GUILayout.Height(30f)))
                {
                    // _dirStep is pointed at the last row before DirAddShot runs. In an empty
                    // scene this is -1.
                    _dirStep = s.Steps.Count - 1;
                    DirAddShot();
                }
                GUILayout.EndVertical();
                return;
            }
            StoryScenes.Step st = s.Steps[_dirStep];
            string verb = st.W.Length > 0 ? st.W[0] : "";
            string kind = st.W.Length > 1 ? st.W[1] : "";
            // The buffers are filled once per selected row, not every frame, so typing and slider
            // moves are not overwritten.
            if (_edFor != _dirStep)
            {
                _edFor = _dirStep;
                // The text buffer drops the verb, or the verb plus speaker. For example, `say
                // munin Hello there` and `bird say Hello there` both edit `Hello there`.
                _edText = verb == "sub" || verb == "msg" ? Tail(st.Text, 1)
                        : verb == "say" || (verb == "bird" && kind == "say") ? Tail(st.Text, 2) : st.Text;
                // The number buffer is read from the second word: `wait 2.5` gives 2.5, and a
                // non-number gives 1. The arrive branch rereads it from the fourth word.
                if (!float.TryParse(kind, NumberStyles.Float, CultureInfo.InvariantCulture, out _edSecs)) _edSecs = 1f;
            }
            GUILayout.Label(EdWords(st), _head);
            GUILayout.Space(4f);
            if (verb == "camera" && Array.IndexOf(DirKinds, kind) >= 0)
            {
                // Only camera kinds listed in DirKinds get the shot form. Any other camera line
                // falls to the raw-text editor.
                EdCam(p, s, st, kind);
            }
            else if (verb == "player" && kind == "go" && st.W.Length > 3)
            {
                // A walk needs at least four words, since EdGo reads the place and the distance
                // from the third and fourth.
                EdGo(s, st);
            }
            else if (verb == "player" && kind == "gait")
            {
                GUILayout.Label("Як він іде до кінця сцени чи наступного такого рядка:", _hint);
                string at = st.W.Length > 2 ? st.W[2] : "";
                int i = 0;
                GUILayout.BeginHorizontal();
                foreach (string g in EdGaits())
                {
                    // i counts the buttons already placed, so a new row starts before every third
                    // one.
                    if (i > 0 && i % 3 == 0) { GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); }
                    ++i;
                    if (GUILayout.Button(EdGaitWord(g), at == g ? _sel : GUI.skin.button))
                        Note = PutLine(s, _dirStep, "player gait " + g, true);
                }
                GUILayout.EndHorizontal();
            }
            else if (verb == "player" && kind == "pace")
            {
                GUILayout.Label("На який темп перейти:", _hint);
                GUILayout.BeginHorizontal();
                string cur = st.W.Length > 2 ? st.W[2] : "";
                if (GUILayout.Button("Крок", cur == "walk" ? _sel : GUI.skin.button))
                    Note = PutLine(s, _dirStep, "player pace walk", true);
                if (GUILayout.Button("Звичайний", cur == "jog" ? _sel : GUI.skin.button))
                    Note = PutLine(s, _dirStep, "player pace jog", true);
                if (GUILayout.Button("Біг", cur == "run" ? _sel : GUI.skin.button))
                    Note = PutLine(s, _dirStep, "player pace run", true);
                GUILayout.EndHorizontal();
            }
            else if (verb == "player" && kind == "arrive")
            {
                GUILayout.Label("Сцена чекає тут, поки гравцю до місця лишиться стільки метрів (0 — поки дійде зовсім):", _hint);
                // The arrive distance is read from the fourth word once per row, after the shared
                // buffer was set from the second word, or set to 0 when there is no fourth word.
                // _edArriveFor stops the slider from being reset every frame.
                if (_edFor == _dirStep && _edArriveFor != _dirStep)
                {
                    float v;
                    if (st.W.Length <= 3) _edSecs = 0f;
                    else if (float.TryParse(st.W[3], NumberStyles.Float, CultureInfo.InvariantCulture, out v)) _edSecs = v;
                    _edArriveFor = _dirStep;
                }
                Slider("Лишається, м", ref _edSecs, 0f, 12f, 0.5f);
                if (GUILayout.Button("Зберегти", GUILayout.Height(30f)))
                {
                    // The arrive is rebuilt from its place word and the slider. 2.5 gives `player
                    // arrive <place> 2.5`, and 0 leaves the distance off. The tracker is cleared
                    // so the saved value is read back.
                    Note = PutLine(s, _dirStep, "player arrive " + (st.W.Length > 2 ? st.W[2] : "") + (_edSecs > 0.01f ? " " + F1(_edSecs) : ""), true);
                    _edArriveFor = -1;
                }
            }
            else if (verb == "wait")
            {
                // The wait slider runs from 0.1 to 20 s, and the value is saved with one decimal.
                Slider("Секунд", ref _edSecs, 0.1f, 20f, 0.1f);
                if (GUILayout.Button("Зберегти", GUILayout.Height(30f)))
                    Note = PutLine(s, _dirStep, "wait " + F1(_edSecs), true);
            }
            else if (verb == "sub" || verb == "msg" || verb == "say" || (verb == "bird" && kind == "say"))
            {
                GUILayout.Label("Текст:", _hint);
                _edText = GUILayout.TextArea(_edText, GUILayout.Height(60f));
                // The prefix is rebuilt from the verb and speaker. Newlines in the text are
                // replaced with spaces, so the step stays one script line.
                string head = verb == "say" ? "say " + kind + " "
                            : verb == "bird" ? "bird say " : verb + " ";
                if (GUILayout.Button("Зберегти", GUILayout.Height(30f)))
                    Note = PutLine(s, _dirStep, head + _edText.Replace("\n", " ").Trim(), true);
            }
            else
            {
                // Lines without a dedicated form are edited as raw text.
                GUILayout.Label("Рядок сцени як написаний:", _hint);
                _edText = GUILayout.TextField(_edText);
                if (GUILayout.Button("Зберегти", GUILayout.Height(30f)))
                    Note = PutLine(s, _dirStep, _edText.Trim(), true);
            }
            GUILayout.Space(14f);
            GUILayout.Label("Сам рядок:", _hint);
            GUILayout.BeginHorizontal();
            // Moving up is disabled on the first row and moving down on the last, so EdSwap always
            // gets a neighbour inside the list.
            GUI.enabled = _dirStep > 0;
            if (GUILayout.Button("↑ Раніше")) EdSwap(s, _dirStep, _dirStep - 1);
            GUI.enabled = _dirStep < s.Steps.Count - 1;
            if (GUILayout.Button("↓ Пізніше")) EdSwap(s, _dirStep, _dirStep + 1);
            GUI.enabled = true;
            // Removing takes two clicks: the first arms _edGone for this row and the second
            // removes it. Selecting another row disarms it.
            if (GUILayout.Button(_edGone == _dirStep ? "Точно прибрати?" : "Прибрати", _edGone == _dirStep ? _sel : GUI.skin.button))
            {
                if (_edGone == _dirStep) { EdRemove(s, _dirStep); _edGone = -1; }
                else _edGone = _dirStep;
            }
            GUILayout.EndHorizontal();
            // A saved shot can be deleted together with its line. The confirmation is keyed by
            // `shot:` plus its name in _dirConfirm.
            if (verb == "camera" && kind == "shot" && st.W.Length > 2)
            {
                string name = "shot:" + st.W[2];
                if (GUILayout.Button(_dirConfirm == name ? "Точно видалити кадр «" + st.W[2] + "»?" : "Видалити цей кадр зовсім (і рядок, і сам кадр)",
                        _dirConfirm == name ? _sel : GUI.skin.button))
                {
                    if (_dirConfirm == name)
                    {
                        _dirConfirm = "";
                        EdRemoveShot(s, _dirStep, st.W[2]);
                    }
                    else _dirConfirm = name;
                }
            }
            GUILayout.Space(14f);
            GUILayout.Label("Додати після цього рядка:", _hint);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Кадр камери", GUILayout.Height(28f))) DirAddShot();
            // These stock lines go in after the selected row, ready to be refined through their
            // own form.
            if (GUILayout.Button("Паузу", GUILayout.Height(28f))) Note = PutLine(s, _dirStep, "wait 2", false);
            if (GUILayout.Button("Текст", GUILayout.Height(28f))) Note = PutLine(s, _dirStep, "sub …", false);
            if (GUILayout.Button("Каркання", GUILayout.Height(28f))) Note = PutLine(s, _dirStep, "sound sfx_raven_kaw player", false);
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Музику", GUILayout.Height(28f))) Note = PutLine(s, _dirStep, "music meadows 3", false);
            if (GUILayout.Button("Тишу", GUILayout.Height(28f))) Note = PutLine(s, _dirStep, "music off 3", false);
            if (GUILayout.Button("Стишити світ", GUILayout.Height(28f))) Note = PutLine(s, _dirStep, "mix world 0.2 2", false);
            if (GUILayout.Button("Чути з кадру", GUILayout.Height(28f))) Note = PutLine(s, _dirStep, "ear camera", false);
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Хода гравця", GUILayout.Height(28f))) Note = PutLine(s, _dirStep, "player gait careful", false);
            if (GUILayout.Button("Гравець на крок", GUILayout.Height(28f))) Note = PutLine(s, _dirStep, "player pace walk", false);
            if (GUILayout.Button("Дочекатись, поки дійде", GUILayout.Height(28f))) Note = PutLine(s, _dirStep, "player arrive -", false);
            GUILayout.EndHorizontal();
            // Note holds the result of the last edit or play and stays until something replaces
            // it.
            if (Note.Length > 0)
            {
                GUILayout.Space(8f);
                GUILayout.Label(Note, _hint);
            }
            GUILayout.EndVertical();
        }

        // The words of a line after the given count of them — caption, choice, text.
        static string Tail(string text, int words)
        {
            // Each pass skips one word and any spaces after it. If there are fewer words than
            // asked for, the result is empty. For example, Tail("say munin hi", 2) gives "hi".
            string rest = text;
            for (int i = 0; i < words; i++)
            {
                int ws = rest.IndexOf(' ');
                if (ws < 0) return "";
                rest = rest.Substring(ws + 1).TrimStart();
            }
            return rest;
        }

        // The gaits in the order the plugin counts them: none = the editor's
        // scene default, then the ones the world already knows.
        static string[] EdGaits()
        {
            // none leads the list and plain is left out, because both are shown with the same word
            // in EdGaitWord.
            List<string> many = new List<string>();
            many.Add("none");
            foreach (string n in BodyGait.Names)
                if (n != "plain") many.Add(n);
            return many.ToArray();
        }

        // What a gait's name is spoken as, and what none is called: before any
        // walking of the scene has one of its own.
        static string EdGaitWord(string g)
        {
            switch (g)
            {
                case "none": case "plain": return "звичайна";
                case "careful": return "обережна";
                case "tired": return "втомлена";
                case "meek": return "несміла";
                case "soldier": return "як вояк";
                case "spry": return "пружна";
                case "elder": return "по-старечому";
                case "waddle": return "перевальцем";
                case "limp": return "кульгає";
            }
            // A gait without a known word is shown by its own name.
            return g;
        }

        // How a `player go` reads and what it leaves on the line: keep (how
        // he was walking), the step (a walk), or running, and a wait for him
        // to arrive or left to carry the scene on on its own.
        void EdGo(StoryScenes.SceneDef s, StoryScenes.Step st)
        {
            string[] w = st.W;
            // The flags are found anywhere after the first word, in any order.
            bool keep = Array.IndexOf(w, "keep") > 0;
            bool run = Array.IndexOf(w, "run") > 0;
            bool nowait = Array.IndexOf(w, "nowait") > 0;
            bool front = Array.IndexOf(w, "front") > 0;
            // head keeps the place, the distance, and the front and soft flags. The buttons below
            // rebuild only the pace and nowait words, so changing one choice keeps the other. For
            // example, `player go well 2 run nowait` becomes `player go well 2 nowait` when the
            // walk pace is picked. Any other extra words are dropped.
            string head = "player go " + w[2] + " " + w[3] + (front ? " front" : "") + (Array.IndexOf(w, "soft") > 0 ? " soft" : "");
            GUILayout.Label("Темп:", _hint);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Як гравець ішов", keep ? _sel : GUI.skin.button))
                Note = PutLine(s, _dirStep, head + " keep" + (nowait ? " nowait" : ""), true);
            if (GUILayout.Button("Пішки", !keep && !run ? _sel : GUI.skin.button))
                Note = PutLine(s, _dirStep, head + (nowait ? " nowait" : ""), true);
            if (GUILayout.Button("Бігом", run ? _sel : GUI.skin.button))
                Note = PutLine(s, _dirStep, head + " run" + (nowait ? " nowait" : ""), true);
            GUILayout.EndHorizontal();
            // The current pace is kept while the wait choice is changed.
            string pace = keep ? " keep" : run ? " run" : "";
            GUILayout.Label("Сцена:", _hint);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Чекає, поки дійде", !nowait ? _sel : GUI.skin.button))
                Note = PutLine(s, _dirStep, head + pace, true);
            if (GUILayout.Button("Йде далі, він іде", nowait ? _sel : GUI.skin.button))
                Note = PutLine(s, _dirStep, head + pace + " nowait", true);
            GUILayout.EndHorizontal();
            GUILayout.Label("Куди: " + w[2] + ", зупиниться за " + w[3] + " м. Місце можна змінити в «Більше…».", _hint);
        }

        void EdCam(Player p, StoryScenes.SceneDef s, StoryScenes.Step st, string kind)
        {
            // A shot name containing a dot gets an extra name row from EdShotName.
            if (kind == "shot" && st.W.Length > 2 && st.W[2].IndexOf('.') > 0) EdShotName(st.W[2]);
            if (kind != "off")
            {
                GUILayout.Label("Як зараз виглядає — у грі, за цим вікном. Щоб бачити: Shift+F9 або перетягни вікно.", _hint);
                if (GUILayout.Button("Поставити камеру руками", GUILayout.Height(36f)))
                {
                    // The hand-held camera mode is turned on, and any pending shot-add state is
                    // dropped.
                    StoryShots.Fly(true);
                    _dirAdding = false;
                }
                GUILayout.Space(8f);
            }
            GUILayout.Label("Як з'являється:", _hint);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Різко", _dirCut ? _sel : GUI.skin.button)) _dirCut = true;
            if (GUILayout.Button("Плавно", !_dirCut ? _sel : GUI.skin.button)) _dirCut = false;
            GUILayout.EndHorizontal();
            // The blend length matters only for a smooth transition, so its slider is hidden for a
            // cut.
            if (!_dirCut) Slider("Перехід, с", ref _dirBlend, 0.2f, 5f, 0.1f);
            if (kind != "off")
            {
                Slider("Хитання", ref _dirLive, 0f, 3f, 0.1f);
                Slider(_dirFov > 1f ? "Ширина кадру" : "Ширина: звичайна", ref _dirFov, 0f, 100f, 1f);
                // A width of 0 means the default field of view. Other values below 15 are raised
                // to 15, so 8 becomes 15.
                if (_dirFov > 0f && _dirFov < 15f) _dirFov = 15f;
            }
            // The open line is shown afresh whenever a setting changes (what it
            // reads as is what plays); the shot itself sits while no change is
            // made.
            string now = DirLine();
            // The preview is refreshed only when several things hold: the line has no unfilled `<`
            // part, something has already been shown, and the line differs from it. Adding cut
            // makes the preview jump straight to the new framing.
            if (kind != "off" && p != null && now.IndexOf('<') < 0 && _dirShown.Length > 0 && now != _dirShown)
            {
                StoryScenes.PreviewCamera(now + " cut");
                _dirShown = now;
            }
            GUILayout.Space(6f);
            // Saving is disabled while the built line still has a `<` placeholder.
            GUI.enabled = now.IndexOf('<') < 0;
            if (GUILayout.Button("Зберегти", GUILayout.Height(30f)))
                Note = PutLine(s, _dirStep, now, true);
            GUI.enabled = true;
        }
    }
}
