/*
 * Draws four editor areas of the story panel with Unity's immediate-mode GUI: a scene list with
 * playback, a camera-shot builder that composes a «camera» line, a mix-bus slider row, and the
 * director's flying-camera controls with line editing. Every draw method runs on each GUI pass,
 * reads and writes panel fields such as _scenePick, _shotFrom or _dirStep, and reports outcomes
 * through Note. A scene edit goes straight to its file: the text is split into lines, a step is
 * mapped back to its file line with StoryScenes.FileLine, the list is changed, and the result is
 * saved with StoryScenes.SaveFile. Shot frames are stored by location and name through StoryShots,
 * and a frame's code in a line is written as «loc.name».
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace WeldaVex
{
    internal partial class StoryPanel : UnityEngine.MonoBehaviour
    {
        // ── the scenes tab: every scene, its lines, what they did ──
        void ScenesTabDraw()
        {
            // The local player is read once per draw and is used only by the play-from-start
            // button.
            Player p = Player.m_localPlayer;
            // Load runs before Scenes, Playing, Errors or Recent are read, so the tab has data on
            // its first draw.
            StoryScenes.Load();
            GUILayout.BeginHorizontal();
            GUILayout.BeginVertical(GUILayout.Width(330f));
            GUILayout.Label("Сцени (" + StoryScenes.Scenes.Count + ")", _head);
            _sceneList = GUILayout.BeginScrollView(_sceneList, GUILayout.Height(420f));
            foreach (StoryScenes.SceneDef d in StoryScenes.Scenes)
            {
                GUILayout.BeginHorizontal();
                // The row button only selects a scene, and it gets a ▶ mark while that scene
                // plays. The narrow button next to it starts play, and the third opens the
                // director for that scene.
                if (GUILayout.Button(d.Id + (StoryScenes.Playing == d.Id ? " ▶" : ""), d.Id == _scenePick ? _sel : GUI.skin.button)) _scenePick = d.Id;
                if (GUILayout.Button("▶", GUILayout.Width(30f))) StoryScenes.TryPlay(d.Id);
                if (GUILayout.Button("Режисер", GUILayout.Width(80f))) DirOpen(d);
                GUILayout.EndHorizontal();
            }
            GUILayout.EndScrollView();
            GUILayout.BeginHorizontal();
            // Stop is greyed out while nothing plays. GUI.enabled has to be set back to true right
            // after, or every later control on this pass would draw disabled.
            GUI.enabled = StoryScenes.Playing.Length > 0;
            if (GUILayout.Button("Стоп")) StoryScenes.Stop("автор");
            GUI.enabled = true;
            if (GUILayout.Button("Перечитати")) { StoryScenes.Reload(); Note = "Сцени перечитано: " + StoryScenes.Scenes.Count + "."; }
            GUILayout.EndHorizontal();
            foreach (string er in StoryScenes.Errors) GUILayout.Label(er, _warn);
            GUILayout.EndVertical();
            GUILayout.Space(10f);
            GUILayout.BeginVertical();
            // Find returns null when nothing is picked or the picked scene is gone after a reload,
            // and then the header asks the author to pick one.
            StoryScenes.SceneDef s = StoryScenes.Find(_scenePick);
            GUILayout.Label(s != null ? s.Id + " · " + Path.GetFileName(s.From) + (s.Place.Length > 0 ? " · місце: " + s.Place : "") : "Обери сцену ліворуч.", _head);
            if (s != null)
            {
                if (s.NeedsText.Length > 0) GUILayout.Label("Коли: " + s.NeedsText, _hint);
                _sceneSteps = GUILayout.BeginScrollView(_sceneSteps, GUILayout.Height(260f));
                // Steps are numbered from 1 for the author, and each row shows the step's Line as
                // written.
                for (int i = 0; i < s.Steps.Count; i++) GUILayout.Label((i + 1) + ". " + s.Steps[i].Line);
                GUILayout.EndScrollView();
                GUILayout.BeginHorizontal();
                if (GUILayout.Button("Грати з початку")) EdPlay(p, s, 0);
                if (GUILayout.Button("Редагувати файл")) Edit(2, s.From);
                GUILayout.EndHorizontal();
            }
            GUILayout.Label("Що було", _head);
            _sceneLog = GUILayout.BeginScrollView(_sceneLog, GUILayout.Height(120f));
            // Recent is walked from the end, so the newest record is drawn at the top.
            for (int i = StoryScenes.Recent.Count - 1; i >= 0; i--) GUILayout.Label(StoryScenes.Recent[i], _hint);
            GUILayout.EndScrollView();
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
        }

        // ── the camera tab: a quick shot to try, and the line it makes ──
        void CameraTabDraw()
        {
            GUILayout.BeginHorizontal();
            GUILayout.BeginVertical(GUILayout.Width(330f));
            GUILayout.Label("Звідки", _head);
            GUILayout.BeginHorizontal();
            // ShotFrom holds the keywords and ShotFromWords the labels at the same indices, so
            // _shotFrom indexes both arrays.
            for (int i = 0; i < ShotFrom.Length; i++)
                if (GUILayout.Button(ShotFromWords[i], i == _shotFrom ? _sel : GUI.skin.button)) _shotFrom = i;
            GUILayout.EndHorizontal();
            // Only the «place» source needs a location. It can be picked from Locs.All or typed by
            // hand, and the text field keeps at most 60 characters.
            if (ShotFrom[_shotFrom] == "place")
            {
                _shotPlaces = GUILayout.BeginScrollView(_shotPlaces, GUILayout.Height(160f));
                foreach (Loc l in Locs.All)
                    if (GUILayout.Button(l.Id, l.Id == _shotPlace ? _sel : GUI.skin.button)) _shotPlace = l.Id;
                GUILayout.EndScrollView();
                GUILayout.BeginHorizontal();
                GUILayout.Label("Або мітка:", GUILayout.Width(80f));
                _shotPlace = GUILayout.TextField(_shotPlace, 60);
                GUILayout.EndHorizontal();
            }
            // The slider runs from 0 to 100. Any value of 1 or less counts as the default angle,
            // and then no fov word is written.
            Slider(_shotFov > 1f ? "Кут, °" : "Кут: звичний", ref _shotFov, 0f, 100f, 1f);
            // Values strictly between 0 and 15 are lifted to 15, so the angle is either 0
            // (default) or at least 15. For example, dragging to 9 snaps to 15.
            if (_shotFov > 0f && _shotFov < 15f) _shotFov = 15f;
            Slider("Перехід, с", ref _shotBlend, 0f, 5f, 0.1f);
            _shotBars = GUILayout.Toggle(_shotBars, " смуги кіно");
            GUILayout.EndVertical();
            GUILayout.Space(10f);
            GUILayout.BeginVertical();
            GUILayout.Label("Дивитись на", _head);
            _shotLooks = GUILayout.BeginScrollView(_shotLooks, GUILayout.Height(200f));
            foreach (string n in LookNames())
                if (GUILayout.Button(LookWord(n), n == _shotLook ? _sel : GUI.skin.button)) _shotLook = n;
            GUILayout.EndScrollView();
            // When «place» is chosen and no mark is typed, the source is written in angle
            // brackets, which keeps the show button disabled below.
            string from = ShotFrom[_shotFrom] == "place" ? (_shotPlace.Length > 0 ? _shotPlace : "<місце>") : ShotFrom[_shotFrom];
            // Default parts are left out of the line: look only when not «player», blend only when
            // not 1.5, fov only above 1. Example: mark «gate», look «sky», blend 1.5, fov 0 gives
            // «camera gate look sky».
            string line = "camera " + from + (_shotLook != "player" ? " look " + _shotLook : "")
                + (_shotBlend != 1.5f ? " blend " + F1(_shotBlend) : "") + (_shotFov > 1f ? " fov " + F1(_shotFov) : "");
            GUILayout.BeginHorizontal();
            // Any '<' in the line means the place is still unset, so previewing stays disabled
            // until a mark exists.
            GUI.enabled = line.IndexOf('<') < 0;
            if (GUILayout.Button("Показати", GUILayout.Height(28f))) { StoryScenes.PreviewCamera(line); StoryScreen.Bars(_shotBars); }
            GUI.enabled = true;
            // Hands the view back by calling StoryCamera.Off and turning the cinema bars off. The
            // composed line is left untouched.
            if (GUILayout.Button("Камеру гравцю", GUILayout.Height(28f))) { StoryCamera.Off(0.8f); StoryScreen.Bars(false); }
            GUILayout.EndHorizontal();
            Line("", line);
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
        }

        // ── who and what a shot can look at ──
        List<string> LookNames()
        {
            // The four fixed targets come first, then the cast of what is playing now, then live
            // actors within 40 units of the player on the ground plane. The Contains checks keep
            // each «npc.» name only once.
            var names = new List<string> { "player", "player.thing", "bird", "sky" };
            Player p = Player.m_localPlayer;
            foreach (KeyValuePair<string, NpcActor> c in StoryScenes.CastNow)
                if (!names.Contains("npc." + c.Key)) names.Add("npc." + c.Key);
            // Actors with an empty Id cannot be named in a line, so they are skipped. With no
            // local player, only the cast is added.
            foreach (NpcActor a in NpcActor.Live)
                if (a != null && a.Id.Length > 0 && p != null && Utils.DistanceXZ(a.transform.position, p.transform.position) < 40f && !names.Contains("npc." + a.Id))
                    names.Add("npc." + a.Id);
            return names;
        }

        /// <summary>
        /// Turns a look target into a label. The four fixed words get fixed labels, and an «npc.»
        /// target shows the actor's Name with its id in brackets, or the bare id when Npcs.Find
        /// returns null. For example, «npc.smith» with a found actor shows «Name (smith)».
        /// </summary>
        string LookWord(string n)
        {
            switch (n)
            {
                case "player": return "гравець";
                case "player.thing": return "річ у руці гравця";
                case "bird": return "птах сцени";
                case "sky": return "небо";
            }
            if (!n.StartsWith("npc.")) return n;
            // Substring(4) strips the four-character «npc.» prefix, leaving the actor id.
            NpcActor a = Npcs.Find(n.Substring(4));
            return a != null ? a.Name + " (" + n.Substring(4) + ")" : n.Substring(4);
        }

        // ── a mix bus tried from the atmosphere tab ──
        void MixRow(string label, string bus, ref float v, string extra)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label + ": " + F1(v), GUILayout.Width(170f));
            float was = v;
            // Snaps the slider to steps of 0.05 by scaling by 20 and rounding. For example, 0.537
            // × 20 = 10.74, which rounds to 11, and 11 / 20 = 0.55.
            v = Mathf.Round(GUILayout.HorizontalSlider(v, 0f, 1f, GUILayout.Width(170f)) * 20f) / 20f;
            // A live mix line goes to StoryAudio.Panel only when the snapped value actually
            // changes, so a drag within one step sends nothing.
            if (v != was) StoryAudio.Panel("mix " + bus + " " + F1(v) + " 1", _airAll);
            GUILayout.EndHorizontal();
            // The shown line ends in 2 instead of the live line's 1, followed by any extra words
            // the caller passes in.
            Line("", "mix " + bus + " " + F1(v) + " 2" + extra);
        }

        // ── the director's flying camera ──
        /// <summary>A new camera shot after the picked line: fly the camera there, then take it.</summary>
        void DirAddShot()
        {
            // _dirAdding switches DirFlying to the button that both takes a frame and writes a
            // scene line. _dirMore is cleared here and is set only by the more button.
            _dirAdding = true;
            _dirMore = false;
            // Starts the free camera. The Done button in DirFlying, or a successful DirShotHere,
            // calls Fly(false).
            StoryShots.Fly(true);
            Note = "Лети камерою туди, звідки знімати, і тисни «Зняти кадр сюди».";
        }

        /// <summary>The short window while the camera flies: take the frame here, or be done.</summary>
        void DirFlying()
        {
            GUILayout.Label("Камера летить: ПКМ — дивитись, коліщатко — кут; WASD, Q/E — вниз/вгору, Shift — швидко, Alt — повільно.", _hint);
            GUILayout.BeginHorizontal();
            // Frames go under _dirLoc when it is set, otherwise under «player».
            string loc = _dirLoc.Length > 0 ? _dirLoc : "player";
            if (_dirAdding)
            {
                if (GUILayout.Button("Зняти кадр сюди", _sel, GUILayout.Height(30f))) DirShotHere(loc);
            }
            else if (GUILayout.Button("Зняти кадр у «" + loc + "»", GUILayout.Height(30f)))
                Note = StoryShots.Take(loc, FreeShot(loc), StoryCamera.Now());
            // Done stops flying and leaves add mode, whether or not a frame was taken.
            if (GUILayout.Button("Готово", GUILayout.Height(30f))) { StoryShots.Fly(false); _dirAdding = false; }
            if (GUILayout.Button("Більше…", GUILayout.Height(30f))) _dirMore = true;
            GUILayout.EndHorizontal();
            if (Note.Length > 0) GUILayout.Label(Note, _hint);
        }

        void DirShotHere(string loc)
        {
            StoryScenes.SceneDef s = StoryScenes.Find(_dirScene);
            // FreeShot supplies the name, and the same name is used both for storing the frame and
            // for the line's «loc.name» code.
            string name = FreeShot(loc);
            Note = StoryShots.Take(loc, name, StoryCamera.Now());
            // If the frame cannot be found after Take, Take's message stays in Note and the camera
            // keeps flying, so the author can try again.
            if (!StoryShots.Find(loc + "." + name, out StoryCamera.Pose _)) return;
            // The line goes at _dirStep of the director's scene. When that scene is not found, the
            // frame is kept but no line is written.
            if (s != null) Note = PutLine(s, _dirStep, "camera shot " + loc + "." + name, false);
            // Add mode and flying end only after the frame exists.
            _dirAdding = false;
            StoryShots.Fly(false);
        }

        // ── a scene's lines moved, removed, its frames renamed ──
        void EdSwap(StoryScenes.SceneDef s, int a, int b)
        {
            // The file is read fresh, stripped of carriage returns and split on '\n', so indices
            // match what FileLine searches. A missing file reads as one empty line.
            var lines = new List<string>((StoryScenes.FileText(s.From) ?? "").Replace("\r", "").Split('\n'));
            // A negative index means the step is no longer found in the current file, and in that
            // case nothing is written.
            int la = StoryScenes.FileLine(s.Steps[a], lines), lb = StoryScenes.FileLine(s.Steps[b], lines);
            if (la < 0 || lb < 0) { Note = "Файл сцени змінився: перечитав його, спробуй ще раз."; return; }
            string keep = lines[la];
            lines[la] = lines[lb];
            lines[lb] = keep;
            // Lines are joined with '\n' alone, so the saved file has plain newline endings
            // whatever it had before.
            string err = StoryScenes.SaveFile(s.From, string.Join("\n", lines.ToArray()));
            if (err != null) { Note = err; return; }
            // The selection follows the moved step to index b, and _edFor is reset to -1.
            _dirStep = b;
            _edFor = -1;
            Note = "Переставлено рядки " + (a + 1) + " і " + (b + 1) + ".";
        }

        void EdRemove(StoryScenes.SceneDef s, int i)
        {
            var lines = new List<string>((StoryScenes.FileText(s.From) ?? "").Replace("\r", "").Split('\n'));
            // The step is located in the freshly read file, the same way EdSwap does it.
            int at = StoryScenes.FileLine(s.Steps[i], lines);
            if (at < 0) { Note = "Файл сцени змінився: перечитав його, спробуй ще раз."; return; }
            string gone = lines[at];
            lines.RemoveAt(at);
            string err = StoryScenes.SaveFile(s.From, string.Join("\n", lines.ToArray()));
            if (err != null) { Note = err; return; }
            // The selection keeps its index, clamped to the last step that remains. For example,
            // with 5 steps and i = 4 it becomes 3.
            _dirStep = Mathf.Min(i, s.Steps.Count - 2);
            _edFor = -1;
            Note = "Прибрано: " + gone.Trim();
        }

        /// <summary>
        /// code has the form «loc.name». The line is removed first, then the stored frame is
        /// dropped and its message is appended to Note. Without a dot after the first character,
        /// only the line is removed.
        /// </summary>
        void EdRemoveShot(StoryScenes.SceneDef s, int i, string code)
        {
            int dot = code.IndexOf('.');
            EdRemove(s, i);
            if (dot > 0) Note += " · " + StoryShots.Remove(code.Substring(0, dot), code.Substring(dot + 1));
        }

        /// <summary>The frame a «camera shot» line names: renamed (the line with it), or taken
        /// again where the camera is now.</summary>
        void EdShotName(string code)
        {
            // The code is split at its first dot into location and frame name.
            int dot = code.IndexOf('.');
            string loc = code.Substring(0, dot), name = code.Substring(dot + 1);
            // _edShotFor remembers which code the text field was filled for. This lets a typed
            // name survive redraws, and the field is refilled only when another frame's line is
            // shown.
            if (_edShotFor != code) { _edShotFor = code; _edShotName = name; }
            GUILayout.BeginHorizontal();
            GUILayout.Label("Кадр у «" + loc + "»:", GUILayout.Width(140f));
            _edShotName = GUILayout.TextField(_edShotName, 32, GUILayout.Width(150f));
            // Renaming is enabled only for a non-empty name that differs from the current one.
            GUI.enabled = _edShotName.Length > 0 && _edShotName != name;
            if (GUILayout.Button("Перейменувати")) Note = EdRenameShot(loc, name, _edShotName);
            GUI.enabled = true;
            // Retakes the same frame name at the camera's current pose.
            if (GUILayout.Button("Оновити тут")) Note = StoryShots.Take(loc, name, StoryCamera.Now());
            GUILayout.EndHorizontal();
        }

        string EdRenameShot(string loc, string name, string to)
        {
            StoryScenes.SceneDef s = StoryScenes.Find(_dirScene);
            if (s == null || _dirStep < 0 || _dirStep >= s.Steps.Count) return "Рядок не вибрано.";
            // The old frame's pose is fetched so it can be stored under the new name without
            // moving.
            if (!StoryShots.Find(loc + "." + name, out StoryCamera.Pose pose)) return "«" + loc + "» зараз ніде не стоїть — кадр не перенести.";
            string said = StoryShots.Take(loc, to, pose);
            // If the new frame did not appear, Take's message is returned and the old frame and
            // the line are left as they were.
            if (!StoryShots.Find(loc + "." + to, out StoryCamera.Pose _)) return said;
            StoryShots.Remove(loc, name);
            // W is cloned so the step's own word array stays unchanged. The word at index 2 of a
            // «camera shot loc.name» line is the code, and it is replaced with the new one.
            string[] w = (string[])s.Steps[_dirStep].W.Clone();
            if (w.Length > 2) w[2] = loc + "." + to;
            // Clearing _edShotFor makes EdShotName refill its text field on the next draw.
            _edShotFor = "";
            return PutLine(s, _dirStep, string.Join(" ", w), true);
        }
    }
}
