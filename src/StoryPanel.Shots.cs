/*
 * Draws the director's camera tab of the story panel with IMGUI, and a raw editor for quest and
 * scene files. DirShots stores camera frames per place and fills the A and B frame keys. DirMove
 * sets the `_dir*` fields, and DirLine turns those fields into a `camera …` text that can be
 * previewed or copied. DirSteps and PutLine write that text into the selected scene's file. All
 * state lives in instance fields that persist between GUI passes, status text goes to Note, and
 * any `<…>` placeholder left in the line blocks every action that would play or store it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace WeldaVex
{
    internal partial class StoryPanel : UnityEngine.MonoBehaviour
    {
        // where frames are taken: the player or a place that stands; its frames, picked as A and B for the moves
        void DirShots(Player p)
        {
            GUILayout.BeginVertical(GUILayout.Width(330f));
            GUILayout.Label("2 · Кадри місця", _head);
            GUILayout.BeginHorizontal();
            // The player is always offered as a pseudo-place; of the real places, only those whose
            // Stands is true get a button.
            if (GUILayout.Button("гравець", _dirLoc == "player" ? _sel : GUI.skin.button)) _dirLoc = "player";
            foreach (var l in Locs.All) if (l.Stands) if (GUILayout.Button(l.Id, l.Id == _dirLoc ? _sel : GUI.skin.button)) _dirLoc = l.Id;
            GUILayout.EndHorizontal();
            // free flight: fly to a spot and turn the view where the frame should look, then take it here
            bool flying = StoryShots.Flying;
            if (GUILayout.Button(flying ? "Вільна камера: ВИМКНУТИ" : "Вільна камера: увімкнути", flying ? _sel : GUI.skin.button, GUILayout.Height(28f)))
                StoryShots.Fly(!flying);
            GUILayout.Label("ПКМ затиснута — дивитись і коліщатко (кут); WASD, Q/E чи Ctrl/Пробіл — вниз/вгору, Shift — швидко, Alt — повільно.", _hint);
            GUILayout.BeginHorizontal();
            _shotName = GUILayout.TextField(_shotName, 32, GUILayout.Width(150f));
            // Taking a frame is greyed out while no place is chosen; GUI.enabled is set back to
            // true right after, so later controls stay live.
            GUI.enabled = _dirLoc.Length > 0;
            if (GUILayout.Button("Зняти кадр тут"))
            {
                // no name = "shot" and the next free number
                var nm = _shotName.Length > 0 ? _shotName : FreeShot(_dirLoc);
                Note = StoryShots.Take(_dirLoc, nm, StoryCamera.Now());
                // The new frame's key is "place.name". It fills A if A is empty, otherwise B if B
                // is empty, and leaves both alone when both are set. Example: place "yard", blank
                // name, no frames yet → FreeShot gives "shot1" and A becomes "yard.shot1".
                if (_shotA.Length == 0) _shotA = _dirLoc + "." + nm;
                else if (_shotB.Length == 0) _shotB = _dirLoc + "." + nm;
                // The name field is cleared so the next take without typing asks FreeShot for a
                // fresh number.
                _shotName = "";
            }
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            _dirShots = GUILayout.BeginScrollView(_dirShots, GUILayout.Height(300f));
            if (_dirLoc.Length > 0)
            {
                if (StoryShots.Of(_dirLoc).Count == 0)
                    GUILayout.Label("Ще жодного кадру в «" + _dirLoc + "».", _hint);
                // This walks a copy, so the list StoryShots.Of hands back is not being enumerated
                // while Take or Remove run from buttons inside the loop.
                foreach (var sh in new List<StoryShots.Shot>(StoryShots.Of(_dirLoc)))
                {
                    // The key is built the same way as `_shotA` and `_shotB`, which is what lets
                    // the plain equality checks below highlight the picked rows.
                    var c = _dirLoc + "." + sh.Name;
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(sh.Name, GUILayout.Width(96f));
                    if (GUILayout.Button("A", c == _shotA ? _sel : GUI.skin.button, GUILayout.Width(28f))) _shotA = c;
                    if (GUILayout.Button("B", c == _shotB ? _sel : GUI.skin.button, GUILayout.Width(28f))) _shotB = c;
                    // The preview only happens when Find resolves the key to a pose; that pose is
                    // wrapped by StoryShots.Still and handed to StoryCamera.Shot with 0.6.
                    if (GUILayout.Button("Показати", GUILayout.Width(72f)) && StoryShots.Find(c, out StoryCamera.Pose sp)) StoryCamera.Shot(StoryShots.Still(sp, null), 0.6f);
                    // Updating keeps the frame's name, so any A or B key pointing at it stays
                    // valid and now resolves to the current camera pose.
                    if (GUILayout.Button("Оновити", GUILayout.Width(64f))) Note = StoryShots.Take(_dirLoc, sh.Name, StoryCamera.Now());
                    if (GUILayout.Button(_dirConfirm == c ? "Так?" : "×", GUILayout.Width(36f)))
                    {
                        // a thinko often dies here — two clicks buy a second look first
                        if (_dirConfirm == c) { Note = StoryShots.Remove(_dirLoc, sh.Name); _dirConfirm = ""; }
                        else _dirConfirm = c;
                    }
                    GUILayout.EndHorizontal();
                }
            }
            GUILayout.EndScrollView();
            // With no place chosen, the hint shows a `<місце>` placeholder in the file path.
            GUILayout.Label("«Оновити» — кадр стає там, де камера зараз. Кадри пишуться в мод: blueprints/" + (_dirLoc.Length > 0 ? _dirLoc : "<місце>") + ".shots.txt.", _hint);
            // Control goes back to the player camera with 0.8 passed to StoryCamera.Off, and the
            // screen bars are hidden as well.
            if (GUILayout.Button("Повернути камеру гравцю")) { StoryCamera.Off(0.8f); StoryScreen.Bars(false); }
            GUILayout.EndVertical();
        }

        // the movement's own panel: which kind, how it blends, how long and how it eases, and the line it makes
        void DirMove(Player p)
        {
            GUILayout.BeginVertical(GUILayout.Width(440f));
            GUILayout.Label("3 · Рух камери", _head);
            // Kind buttons are laid out three per row, and `r * 3 < Length` stops after the last,
            // possibly partial, row. Example: 10 kinds → rows 0–3, with the last row holding one
            // button.
            for (var r = 0; r * 3 < DirKinds.Length; r++)
            {
                GUILayout.BeginHorizontal();
                for (var i = r * 3; i < r * 3 + 3 && i < DirKinds.Length; i++)
                    if (GUILayout.Button(DirKindWords[i], i == _dirKind ? _sel : GUI.skin.button)) _dirKind = i;
                GUILayout.EndHorizontal();
            }
            // `_dirKind` indexes DirKinds and DirKindWords in parallel, so both arrays must keep
            // the same order and length.
            var k = DirKinds[_dirKind];
            // The A/B status appears only for kinds that use stored frames, and B only for "move".
            if (k == "shot" || k == "move")
                GUILayout.Label("A: " + (_shotA.Length > 0 ? _shotA : "—") + (k == "move" ? "    B: " + (_shotB.Length > 0 ? _shotB : "—") : ""), _hint);
            GUILayout.Space(4f);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Різко (cut)", _dirCut ? _sel : GUI.skin.button)) _dirCut = true;
            if (GUILayout.Button("Плавно", !_dirCut ? _sel : GUI.skin.button)) _dirCut = false;
            GUILayout.EndHorizontal();
            // Blend seconds only matter for a smooth switch; DirLine writes " cut" instead and
            // ignores `_dirBlend` when `_dirCut` is set.
            if (!_dirCut) Slider("Перехід, с", ref _dirBlend, 0.2f, 5f, 0.1f);
            if (k == "move" || k == "orbit")
            {
                Slider("Рух, с", ref _dirSecs, 0.5f, 30f, 0.5f);
                GUILayout.BeginHorizontal();
                for (var i = 0; i < Eases.Length; i++)
                    if (GUILayout.Button(EaseWords[i], i == _dirEase ? _sel : GUI.skin.button)) _dirEase = i;
                GUILayout.EndHorizontal();
                // This toggle and the push toggle further down both write the same `_dirWait`
                // flag, so changing either one affects both the move wait and the push wait.
                _dirWait = GUILayout.Toggle(_dirWait, " сцена чекає кінця руху (wait)");
            }
            if (k == "orbit")
            {
                Slider("Радіус, м", ref _dirRadius, 1f, 20f, 0.5f);
                Slider("Висота, м", ref _dirHeight, -2f, 10f, 0.5f);
                Slider("Градусів", ref _dirDeg, -360f, 360f, 15f);
            }
            if (k == "face")
            {
                Slider("Збоку, °", ref _dirFaceDeg, -180f, 180f, 5f);
                Slider("Відстань, м", ref _dirFaceFar, 0.5f, 20f, 0.5f);
            }
            if (k == "follow")
            {
                Slider("Вбік, м", ref _dirSide, -2f, 2f, 0.02f);
                Slider("Вгору, м", ref _dirUp, -1f, 3f, 0.02f);
                Slider("Назад, м", ref _dirBack, 0.3f, 8f, 0.05f);
            }
            // two in the frame: A and B picked from the cast
            var pair = k == "shoulder" || k == "two";
            if (k == "on" || pair)
            {
                GUILayout.Label(k == "on" ? "Кого знімати:" : k == "shoulder" ? "A — через чиє плече, B — на кого:" : "A і B — хто у кадрі:", _hint);
                _dirWhos = GUILayout.BeginScrollView(_dirWhos, GUILayout.Height(96f));
                foreach (var n in LookNames())
                {
                    // "sky" is left out of the cast pick but still appears in the look-at list
                    // further down.
                    if (n == "sky") continue;
                    if (!pair)
                    {
                        if (GUILayout.Button(LookWord(n), n == _dirWho ? _sel : GUI.skin.button)) _dirWho = n;
                    }
                    else
                    {
                        GUILayout.BeginHorizontal();
                        GUILayout.Label(LookWord(n));
                        if (GUILayout.Button("A", n == _dirWho ? _sel : GUI.skin.button, GUILayout.Width(28f))) _dirWho = n;
                        // A and B can be set to the same name; DirLine then writes the `<хто>`
                        // placeholder for B, which blocks use until a different B is picked.
                        if (GUILayout.Button("B", n == _dirWith ? _sel : GUI.skin.button, GUILayout.Width(28f))) _dirWith = n;
                        GUILayout.EndHorizontal();
                    }
                }
                GUILayout.EndScrollView();
                if (!pair)
                {
                    GUILayout.BeginHorizontal();
                    for (var i = 0; i < StoryScenes.OnSizes.Length; i++)
                        if (GUILayout.Button(OnSizeWords[i], StoryScenes.OnSizes[i] == _dirSize ? _sel : GUI.skin.button)) _dirSize = StoryScenes.OnSizes[i];
                    GUILayout.EndHorizontal();
                    GUILayout.BeginHorizontal();
                    // An empty `_dirAngle` writes no angle word. Named angles write their own
                    // word, and "deg" switches to the numeric side-angle slider.
                    if (GUILayout.Button("Сама", _dirAngle.Length == 0 ? _sel : GUI.skin.button)) _dirAngle = "";
                    for (var i = 0; i < StoryScenes.OnAngles.Length; i++)
                        if (GUILayout.Button(OnAngleWords[i], StoryScenes.OnAngles[i] == _dirAngle ? _sel : GUI.skin.button)) _dirAngle = StoryScenes.OnAngles[i];
                    if (GUILayout.Button("Кут", _dirAngle == "deg" ? _sel : GUI.skin.button)) _dirAngle = "deg";
                    GUILayout.EndHorizontal();
                    if (_dirAngle == "deg") Slider("Збоку, °", ref _dirOnDeg, -180f, 180f, 5f);
                    GUILayout.BeginHorizontal();
                    if (GUILayout.Button("Знизу", _dirTilt == "low" ? _sel : GUI.skin.button)) _dirTilt = "low";
                    if (GUILayout.Button("На рівні голови", _dirTilt.Length == 0 ? _sel : GUI.skin.button)) _dirTilt = "";
                    if (GUILayout.Button("Згори", _dirTilt == "high" ? _sel : GUI.skin.button)) _dirTilt = "high";
                    GUILayout.EndHorizontal();
                    _dirTrack = GUILayout.Toggle(_dirTrack, " іде за ним, коли він іде (track)");
                }
                else
                {
                    GUILayout.BeginHorizontal();
                    if (GUILayout.Button("Бік: як у сцені", _dirLineSide == 0 ? _sel : GUI.skin.button)) _dirLineSide = 0;
                    if (GUILayout.Button("Зліва від A", _dirLineSide > 0 ? _sel : GUI.skin.button)) _dirLineSide = 1;
                    if (GUILayout.Button("Справа від A", _dirLineSide < 0 ? _sel : GUI.skin.button)) _dirLineSide = -1;
                    GUILayout.EndHorizontal();
                }
                // A push of 0.01 m or less counts as none: its seconds and wait controls are
                // hidden and DirLine writes no push.
                Slider("Наїзд, м", ref _dirPushM, -5f, 5f, 0.1f);
                if (Mathf.Abs(_dirPushM) > 0.01f)
                {
                    Slider("Наїзд, с", ref _dirPushS, 0.5f, 30f, 0.1f);
                    _dirWait = GUILayout.Toggle(_dirWait, " сцена чекає кінця наїзду (wait)");
                }
            }
            if (k != "off")
            {
                Slider("Жива, сила", ref _dirLive, 0f, 3f, 0.1f);
                // A fov of 0 means "use the frame's own lens"; the label says so and DirLine
                // writes no fov while the value is at most 1.
                Slider(_dirFov > 1f ? "Кут, °" : "Кут: як у кадрі", ref _dirFov, 0f, 100f, 1f);
                // Non-zero values below 15 are lifted to 15, so the slider jumps from 0 straight
                // to 15. Example: dragging to 6 snaps to 6 by the step, then becomes 15.
                if (_dirFov > 0f && _dirFov < 15f) _dirFov = 15f;
                if (!pair)
                {
                    GUILayout.Label(k == "orbit" ? "Навколо чого:" : "Дивитись на:", _hint);
                    _dirLooks = GUILayout.BeginScrollView(_dirLooks, GUILayout.Height(120f));
                    // The "as the frame says" empty look is offered only for frame and "on" kinds.
                    // For orbit, behind and over, an empty look falls back to "player" in DirLine.
                    if (k == "shot" || k == "move")
                        if (GUILayout.Button("як у кадрі", _dirLook.Length == 0 ? _sel : GUI.skin.button)) _dirLook = "";
                    if (k == "on")
                        if (GUILayout.Button("на нього самого", _dirLook.Length == 0 ? _sel : GUI.skin.button)) _dirLook = "";
                    foreach (var n in LookNames())
                        if (GUILayout.Button(LookWord(n), n == _dirLook ? _sel : GUI.skin.button)) _dirLook = n;
                    GUILayout.EndScrollView();
                }
            }
            GUILayout.Space(4f);
            var line = DirLine();
            GUILayout.TextField(line);
            _dirAtOnce = GUILayout.Toggle(_dirAtOnce, " показувати одразу, як змінюю");
            // Live preview starts only after a manual Показати has filled `_dirShown`. It needs a
            // player, a kind other than off and no placeholder, and it fires once per change
            // because it compares against the last shown line. " cut" is appended so edits jump
            // instead of blending.
            if (_dirAtOnce && p != null && k != "off" && line.IndexOf('<') < 0 && _dirShown.Length > 0 && line != _dirShown)
            {
                StoryScenes.PreviewCamera(line + " cut");
                _dirShown = line;
            }
            GUILayout.BeginHorizontal();
            // Showing needs a player and a line with no `<…>` placeholder left.
            GUI.enabled = p != null && line.IndexOf('<') < 0;
            if (GUILayout.Button("Показати", GUILayout.Height(26f)))
            {
                StoryScenes.PreviewCamera(line);
                _dirShown = line;
            }
            GUI.enabled = true;
            if (GUILayout.Button("Копіювати", GUILayout.Height(26f)))
            {
                // Copying is allowed even with placeholders, so a half-filled line can be pasted
                // and finished by hand.
                GUIUtility.systemCopyBuffer = line;
                Note = "Скопійовано: " + line;
            }
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
        }

        // a labelled slider that snaps to its step
        void Slider(string label, ref float v, float min, float max, float step)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label + ": " + F1(v), GUILayout.Width(130f));
            // The slider value is snapped to the nearest multiple of step by dividing, rounding
            // and multiplying back. Example: 2.37 with step 0.1 → 23.7 → 24 → about 2.4, within
            // float precision.
            v = Mathf.Round(GUILayout.HorizontalSlider(v, min, max, GUILayout.Width(180f)) / step) * step;
            GUILayout.EndHorizontal();
        }

        // a line builds from the panel: the same texts a scene's steps and `camera` accept
        string DirLine()
        {
            var k = DirKinds[_dirKind];
            // This switch tail is shared by every kind except off, which builds its own.
            var bl = _dirCut ? " cut" : " blend " + F1(_dirBlend);
            var lens = _dirFov > 1f ? " fov " + Mathf.RoundToInt(_dirFov) : "";
            // The "both" ease writes no ease word; every other ease name is spelled out.
            var ease = Eases[_dirEase] == "both" ? "" : " ease " + Eases[_dirEase];
            var wait = _dirWait ? " wait" : "";
            // whom the camera looks at; empty — as the frame itself says
            var look = _dirLook.Length > 0 ? " look " + _dirLook : "";
            // Live strength rides inside the lens suffix, so it reaches every kind's line except
            // off; a strength of 0.01 or less is dropped.
            if (_dirLive > 0.01f) lens += " live " + F1(_dirLive);
            // A push carries its own wait flag. Example: push -1.5 m over 4 s with wait on → "
            // push -1.5 4 wait".
            var push = Mathf.Abs(_dirPushM) > 0.01f ? " push " + F2(_dirPushM) + " " + F2(_dirPushS) + wait : "";
            switch (k)
            {
                case "on":
                    // A medium size writes nothing. Angle "deg" writes the side number, a named
                    // angle writes its word, and an empty angle writes nothing. Tilt and track are
                    // added only when set.
                    return "camera on " + OrWho(_dirWho) + (_dirSize != "medium" ? " " + _dirSize : "") + (_dirAngle == "deg" ? " " + F1(_dirOnDeg) : _dirAngle.Length > 0 ? " " + _dirAngle : "")
                        + (_dirTilt.Length > 0 ? " " + _dirTilt : "") + (_dirTrack ? " track" : "") + push + look + bl + lens;
                case "shoulder": case "two":
                    // A B that equals A is replaced by the placeholder, so a line with one person
                    // twice is never produced.
                    return "camera " + k + " " + OrWho(_dirWho) + " " + OrWho(_dirWith == _dirWho ? "" : _dirWith)
                        + (_dirLineSide > 0 ? " left" : _dirLineSide < 0 ? " right" : "") + push + bl + lens;     // the shoulder's own side of the line
                case "shot":   return "camera shot " + Or(_shotA) + look + bl + lens;
                case "move":   return "camera move " + Or(_shotA) + " " + Or(_shotB) + " " + F1(_dirSecs) + ease + look + bl + lens + wait;
                // Orbit circles the look target, or "player" when none is picked; radius, height,
                // degrees and seconds follow in that order.
                case "orbit":  return "camera orbit " + (_dirLook.Length > 0 ? _dirLook : "player") + " " + F1(_dirRadius) + " " + F1(_dirHeight) + " " + F1(_dirDeg) + " " + F1(_dirSecs) + ease + bl + lens + wait;
                case "behind": return "camera behind look " + (_dirLook.Length > 0 ? _dirLook : "player") + bl + lens;
                case "over":   return "camera over look " + (_dirLook.Length > 0 ? _dirLook : "player") + bl + lens;
                case "face":   return "camera face " + F1(_dirFaceDeg) + " " + F1(_dirFaceFar) + look + bl + lens;
                // Offsets use F2, so for example side 0.5, up 1.2 and back 2 give "camera follow
                // 0.5 1.2 2" before blend and lens.
                case "follow": return "camera follow " + F2(_dirSide) + " " + F2(_dirUp) + " " + F2(_dirBack) + bl + lens;
                // This covers "off" and any kind not listed above; it carries only the cut or
                // blend, with no lens, push or look.
                default:       return "camera off" + (_dirCut ? " cut" : " blend " + F1(_dirBlend));
            }
        }

        /// <summary>
        /// The `&lt;кадр&gt;` placeholder contains '&lt;', which is what keeps Show, Insert and
        /// Replace disabled until a frame is picked.
        /// </summary>
        static string Or(string shot) { return shot.Length > 0 ? shot : "<кадр>"; }

        // "shot" and the place's next number that no shot of it holds yet
        static string FreeShot(string loc)
        {
            // The count starts at the number of frames plus one and climbs past taken names.
            // Example: "shot1" and "shot3" exist → try 3, taken → "shot4". Gaps are not refilled.
            int n = StoryShots.Of(loc).Count + 1;
            while (StoryShots.Of(loc).Exists(x => x.Name == "shot" + n)) n++;
            return "shot" + n;
        }

        // a cast's name in the line: an empty cell leaves a gap to fill
        static string OrWho(string who) { return who.Length > 0 ? who : "<хто>"; }

        /// <summary>
        /// This uses up to two decimals and always a dot, whatever the system locale: 2 → "2",
        /// -0.25 → "-0.25", 1.5 → "1.5".
        /// </summary>
        static string F2(float v) { return v.ToString("0.##", CultureInfo.InvariantCulture); }

        // every scene step with its number — ◆ a camera step, ▶ where the scene is now; a click on a camera
        // step loads it back into the panel — and buttons that put the panel's line into the scene's file:
        // after the selected step or instead of it
        void DirSteps(Player p, StoryScenes.SceneDef s)
        {
            GUILayout.BeginVertical(GUILayout.Width(380f));
            GUILayout.Label("1 · Кроки сцени", _head);
            _dirSteps = GUILayout.BeginScrollView(_dirSteps, GUILayout.Height(400f));
            var ss = s.Steps;
            for (var i = 0; i < ss.Count; i++)
            {
                // A step counts as a camera step when its first word is "camera"; a step with no
                // words never does.
                var cam = ss[i].W.Length > 0 && ss[i].W[0] == "camera";
                // The ▶ mark wins over ◆ when the playing step is itself a camera step.
                var now = StoryScenes.Playing == s.Id && StoryScenes.At == i;
                if (GUILayout.Button((now ? "▶ " : cam ? "◆ " : "   ") + (i + 1) + ". " + ss[i].Line, i == _dirStep ? _sel : GUI.skin.label))
                {
                    _dirStep = i;
                    // Clicking a step always selects it, but only camera steps are loaded back
                    // into the panel through DirLoad.
                    if (cam) DirLoad(ss[i]);
                }
            }
            GUILayout.EndScrollView();
            var line = DirLine();
            // This check keeps a stale `_dirStep` from indexing past the list after the scene's
            // steps shrink.
            var at = _dirStep >= 0 && _dirStep < ss.Count;
            GUILayout.BeginHorizontal();
            // Insert and Replace need both a valid step and a finished line; playing from a step
            // needs only the valid step.
            GUI.enabled = at && line.IndexOf('<') < 0;
            if (GUILayout.Button("Вставити після")) Note = PutLine(s, _dirStep, line, false);
            if (GUILayout.Button("Замінити")) Note = PutLine(s, _dirStep, line, true);
            GUI.enabled = at;
            if (GUILayout.Button("Грати з нього")) EdPlay(p, s, _dirStep);
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            GUILayout.Label("Обери крок; рядок з «Руху камери» стане після нього або замість нього — одразу у файл сцени. ◆ — камера, ▶ — де сцена зараз.", _hint);
            GUILayout.EndVertical();
        }

        // put the line after that step — or instead of it, keeping an `if …:` in front —
        // into the scene's file and into the edited text (if the file kept its comments, they stay)
        string PutLine(StoryScenes.SceneDef s, int step, string line, bool replace)
        {
            // Missing text counts as an empty file. Carriage returns are stripped before
            // splitting, and the file is saved back with plain "\n" endings.
            var lines = new List<string>((StoryScenes.FileText(s.From) ?? "").Replace("\r", "").Split('\n'));
            // FileLine maps the step to its index among these lines; adding 1 points just after
            // it, and a result below 1 means the step was not found.
            var at = StoryScenes.FileLine(s.Steps[step], lines) + 1;
            if (at < 1) return "Файл сцени змінився: перечитав його, спробуй ще раз.";
            if (replace)
            {
                var old = lines[at - 1].TrimStart();
                // A trimmed line starting with "if " keeps everything up to its first colon.
                // Example: "  if met: camera off" replaced by L becomes "if met: L". The leading
                // indentation is lost because the old line was trimmed.
                var cond = old.StartsWith("if ") ? old.IndexOf(':') : -1;
                lines[at - 1] = (cond > 0 ? old.Substring(0, cond + 1) + " " : "") + line;
            }
            else lines.Insert(at, line);
            var err = StoryScenes.SaveFile(s.From, string.Join("\n", lines.ToArray()));
            // On a failed save the lines are not written and the selection is not moved.
            if (err != null) return err;
            // After an insert, the selection moves to the index step + 1, so the next insert lands
            // after the new line.
            if (!replace) _dirStep = step + 1;
            return (replace ? "Замінено: " : "Вставлено: ") + line + "  (" + Path.GetFileName(s.From) + ")";
        }

        // open a quest (1) or a scene file in the editor; the same kind again closes it
        void Edit(int kind, string file)
        {
            // The editor closes whenever the same kind is asked for again, even with a different
            // file; opening another file of that kind therefore takes two calls.
            if (_editKind == kind) { _editKind = 0; return; }
            _editKind = kind;
            _editFile = file;
            // Kind 1 reads through StoryQuests, and any other kind through StoryScenes.
            _editText = kind == 1 ? StoryQuests.FileText(file) : StoryScenes.FileText(file);
        }

        // the open file's text, saved and reloaded at once or thrown back to what is on disk
        void FileEditor()
        {
            var quests = _editKind == 1;
            var target = StoryFiles.Target(quests ? "quests" : "scenes", quests ? StoryQuests.Folder : StoryScenes.Folder);
            // When StoryFiles.IsSource is false, the label is drawn in the warning style because
            // saves go to a personal override copy.
            GUILayout.Label("Файл «" + _editFile + "» → " + (StoryFiles.IsSource ? "у сам мод (одне джерело): " : "твоя копія (перекриває вбудований; немає source.txt): ") + target, StoryFiles.IsSource ? _hint : _warn);
            _editScroll = GUILayout.BeginScrollView(_editScroll, GUILayout.Height(380f));
            // Typing changes only `_editText` in memory; nothing reaches disk until the save
            // button.
            _editText = GUILayout.TextArea(_editText, GUILayout.ExpandHeight(true));
            GUILayout.EndScrollView();
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Зберегти й перечитати", GUILayout.Height(28f)))
            {
                // SaveFile returns null on success and an error text otherwise. Error and item
                // counts are read after the call so the message reflects the reloaded data.
                var err = quests ? StoryQuests.SaveFile(_editFile, _editText) : StoryScenes.SaveFile(_editFile, _editText);
                var n = quests ? StoryQuests.Errors.Count : StoryScenes.Errors.Count;
                Note = err != null ? "Не збережено: " + err
                    : "Збережено «" + _editFile + "»: " + (quests ? "квестів " + StoryQuests.Quests.Count : "сцен " + StoryScenes.Scenes.Count)
                      + ", проблем " + n + (n > 0 ? " (див. зліва)" : "") + ". Попередня копія — .bak.";
            }
            if (GUILayout.Button("Скасувати зміни", GUILayout.Height(28f)))
                _editText = quests ? StoryQuests.FileText(_editFile) : StoryScenes.FileText(_editFile);
            GUILayout.EndHorizontal();
            GUILayout.Label(quests
                ? "Поля квесту й етапів — у шапці StoryQuests.cs; умови (wait, fork) — StoryCond і StoryActions; після збереження → біля етапу перескакує на нього."
                : "Кроки — у шапці StoryScenes.cs; рядки камери й атмосфери — у вкладках «Камера» і «Атмосфера» (Копіювати → встав тут Ctrl+V).", _hint);
        }
    }
}
