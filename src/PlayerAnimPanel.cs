/*
 * Unity IMGUI editor panel for the local player's layered animation clips and for the rules that
 * choose clips by movement. Body runs on every GUI pass with the available height. It draws either
 * the rules page or the clip page: clip list, clip settings, preview, keys and sounds on the left,
 * and the portrait camera and bone editor on the right. Edits change the PAnimClip objects in
 * PlayerAnims.Clips in place and only set _dirty; nothing reaches disk until Save. Show pushes the
 * selected clip onto the player's layer 3 and holds the chosen moment, so most edits call it to
 * refresh the preview. Closed stops the preview and destroys the camera and marker, which Picture
 * recreates lazily.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

// Редактор кліпів і правил тіла: кліпи накладаються поверх того, що робить гра,
// верхні шари (вищий номер) перекривають нижні в кістках, за які беруться.
namespace WeldaVex
{
    /// <summary>
    /// Every field persists between GUI passes, because each pass redraws the whole panel from this
    /// state and the clip data.
    /// </summary>
    internal sealed class PlayerAnimPanel
    {
        // Межі відстані камери портрета від тіла, метри
        const float MinDist = 0.6f;
        const float MaxDist = 12f;
        /// <summary>
        /// "body" and "move" are pseudo-bones: they get no mode row, use their own axis labels, and
        /// Marker shows them at Hips.
        /// </summary>
        string _bone = "LeftArm";
        /// <summary>
        /// Scroll positions of the left column, the right column and the rules page, fed back into
        /// BeginScrollView each pass.
        /// </summary>
        Vector2 _left, _right, _rules;
        /// <summary>
        /// _note is the status line under either page; _newName feeds both "new" and "copy";
        /// _rename is reset to the clip name by Select.
        /// </summary>
        string _note = "", _newName = "", _rename = "";
        string _sound = "sfx_raven_flap";
        /// <summary>
        /// Only the name is stored; Sel looks the clip up each time, so a deleted or renamed entry
        /// yields null instead of a stale object.
        /// </summary>
        string _sel;
        int _page;
        /// <summary>
        /// _askDelete and _askRevert make those buttons need two clicks; _dirty tracks the clip and
        /// _rulesDirty the rules separately.
        /// </summary>
        bool _play, _dirty, _mirror, _askDelete, _askRevert, _rulesDirty;
        /// <summary>
        /// Preview time in seconds within the selected clip; new keys and sound events are also
        /// placed at this moment.
        /// </summary>
        float _scrub;
        /// <summary>
        /// One bone's values held for "Paste"; _hasCopy stays false until the first "Copy", which
        /// keeps Paste disabled.
        /// </summary>
        Vector3 _copied;
        bool _hasCopy;
        /// <summary>
        /// _key is an index into the selected clip's Keys, with -1 meaning none; _group indexes
        /// PlayerAnims.Groups.
        /// </summary>
        int _key = -1, _group = 3;
        /// <summary>
        /// _speed is the preview playback speed passed to Play; _volume is the volume given to the
        /// next added sound event.
        /// </summary>
        float _speed = 1f, _volume = 1f;
        /// <summary>
        /// Per-axis sign flips applied by MirrorTo when copying a bone's values to its twin on the
        /// other side.
        /// </summary>
        bool _flipX;
        bool _flipY = true, _flipZ = true; // дзеркалення ліво↔право крутить Y і Z, а не X
        bool _camOn = true;                // портрет показувати
        float _camDist = 3.4f;             // відстань, м
        int _dragButton = -1;              // якою кнопкою миші правлять вигляд
        /// <summary>
        /// Index into the three parallel preset arrays below.
        /// </summary>
        int _view;
        /// <summary>
        /// Camera and render texture are created on demand in Picture and destroyed together in
        /// FreeCam.
        /// </summary>
        Camera _cam;
        RenderTexture _rt;
        /// <summary>
        /// Yaw and pitch in degrees, relative to the player's facing; _lift raises or lowers the
        /// look target in metres.
        /// </summary>
        float _yaw, _pitch, _lift;
        /// <summary>
        /// Stays false until a preset angle has been applied, so the first Picture pass copies the
        /// angles of _view.
        /// </summary>
        bool _viewSet;
        /// <summary>
        /// Sphere at the edited joint, with a child line through the bones it moves; both are drawn
        /// only by the portrait camera.
        /// </summary>
        GameObject _marker;
        LineRenderer _line;
        Material _markerMat;
        /// <summary>
        /// True while OnCameraCull is subscribed to Camera.onPreCull, so it is added and removed
        /// only once.
        /// </summary>
        bool _hooked;
        /// <summary>
        /// Animator whose bones fill _markerBones; a different animator invalidates the whole
        /// cache.
        /// </summary>
        Animator _markerAnim;
        /// <summary>
        /// Bone transforms by name; a stored null records a name that was searched for and not
        /// found.
        /// </summary>
        readonly Dictionary<string, Transform> _markerBones = new Dictionary<string, Transform>();

        /// <summary>
        /// Parallel preset arrays, one entry per view: index 4 ("from above") keeps yaw 0 and tilts
        /// the camera up 70°.
        /// </summary>
        static readonly string[] Views = { "Спереду", "Збоку", "Ззаду", "Зліва", "Згори" };
        static readonly float[] ViewYaw = { 0f, 90f, 180f, -90f, 0f };
        static readonly float[] ViewPitch = { 0f, 0f, 0f, 0f, 70f };

        /// <summary>
        /// Loads only when no clip is in memory, so reopening the panel keeps unsaved edits.
        /// </summary>
        internal void Opened()
        {
            if (PlayerAnims.Clips.Count == 0) PlayerAnims.Load();
        }

        /// <summary>
        /// Also called after a clip is deleted. It stops playback, clears preview layer 3 on the
        /// local player and frees the camera, texture and marker.
        /// </summary>
        internal void Closed()
        {
            _play = false;
            if (Me != null) PlayerAnims.Stop(Me, 3, 0.3f);
            FreeCam();
        }

        /// <summary>
        /// Looked up on every access, so it turns null as soon as the selected name leaves
        /// PlayerAnims.Clips.
        /// </summary>
        PAnimClip Sel => PlayerAnims.Find(_sel);
        static Player Me => Player.m_localPlayer;

        /// <summary>
        /// h is the height available to the panel; 30 pixels are kept for the tab row and the
        /// status line.
        /// </summary>
        internal void Body(float h)
        {
            GUILayout.BeginHorizontal();
            if (GUILayout.Toggle(_page == 0, " Кліпи", "Button", GUILayout.Width(120)))
                _page = 0;
            if (GUILayout.Toggle(_page == 1, " Стани (правила)", "Button", GUILayout.Width(160)))
                _page = 1;
            GUILayout.EndHorizontal();

            // The rules page replaces the whole clip page and returns early; the status note is
            // still shown under it.
            if (_page == 1)
            {
                Rules(h - 30);
                if (_note.Length > 0) GUILayout.Label(_note);
                return;
            }

            GUILayout.BeginHorizontal();
            GUILayout.BeginVertical(GUILayout.Width(500));
            _left = GUILayout.BeginScrollView(_left, GUILayout.Height(h - 30));
            Clips();
            var c = Sel;
            // Clip can delete the clip, so Sel is read again before the other sections. After a
            // delete c becomes null, the rest is skipped and the right column shows the hint.
            if (c != null) { Clip(c); c = Sel; if (c != null) { Preview(c); Keys(c); Events(c); } }
            GUILayout.EndScrollView();
            GUILayout.EndVertical();

            GUILayout.BeginVertical();
            _right = GUILayout.BeginScrollView(_right, GUILayout.Height(h - 30));
            // The portrait is drawn whether or not a clip is selected; Bones needs a clip.
            Picture();
            if (c != null) Bones(c);
            else GUILayout.Label("Вибери або створи кліп ліворуч.");
            GUILayout.EndScrollView();
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
            if (_note.Length > 0) GUILayout.Label(_note);
        }

        // ---- кліпи ---------------------------------------------------------

        void Clips()
        {
            // Lists clip names sorted, three buttons per row. It also offers create, copy, reload
            // and the animation log recorder.
            GUILayout.Label("<b>Кліпи</b>  <color=#9a9a9a>(анімації персонажа поверх анімації гри)</color>");
            var names = new List<string>(PlayerAnims.Clips.Keys);
            names.Sort();
            var col = 0;
            GUILayout.BeginHorizontal();
            foreach (var n in names)
            {
                var pc = PlayerAnims.Find(n);
                // Suffix legend, shown further down: "⇣" means received from another player, no
                // mark means loaded from a file, "·" means built-in and not yet saved.
                var mark = pc.FromNet ? " ⇣" : (pc.FromFile ? "" : " ·");
                // A toggle returns true for the selected button on every pass; the _sel != n check
                // makes Select run only when the selection changes.
                if (GUILayout.Toggle(_sel == n, n + mark, "Button", GUILayout.Width(155))
                    && _sel != n) Select(n);
                if (++col % 3 == 0) { GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); }
            }
            GUILayout.EndHorizontal();
            GUILayout.Label("<color=#9a9a9a>· — вбудований, ще не у файлі · ⇣ — прийшов від іншого гравця</color>");
            GUILayout.BeginHorizontal();
            _newName = GUILayout.TextField(_newName, GUILayout.Width(170));
            // The name must pass Valid and be unused. This gate disables both the "New" and the
            // "Copy of selected" buttons until the name is fixed.
            GUI.enabled = Valid(_newName) && PlayerAnims.Find(_newName) == null;
            if (GUILayout.Button("Новий", GUILayout.Width(70)))
            {
                // A new clip starts as one second long and looping, with a single key at 0 so a
                // key exists to edit.
                var nc = new PAnimClip { Name = _newName, Length = 1f, Loop = true };
                nc.AddKey(0f);
                PlayerAnims.Clips[nc.Name] = nc;
                Select(nc.Name);
                _dirty = true;
                _note = "Створено «" + nc.Name + "». Додай кістки праворуч і ключі.";
            }
            if (GUILayout.Button("Копія вибраного", GUILayout.Width(130)) && Sel != null)
            {
                // The copy is stored under _newName, replacing nothing because the button only
                // works while that name is free.
                var dup = Sel.Copy(_newName);
                PlayerAnims.Clips[dup.Name] = dup;
                Select(dup.Name);
                _dirty = true;
            }
            GUI.enabled = true;
            if (GUILayout.Button("Перечитати файли", GUILayout.Width(130)))
            {
                // Reloading can drop the selected clip; clearing _sel then prevents a dangling
                // name.
                PlayerAnims.Load();
                if (Sel == null) _sel = null;
                _note = "Кліпи й стани перечитано.";
            }
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(
                PAnimLog.On ? "■ Зупинити запис і зберегти" : "● Записувати (лог анімацій)",
                GUILayout.Width(230)))
            {
                // One button toggles the log. End returns the saved file name, or null when saving
                // failed.
                if (PAnimLog.On)
                {
                    var f = PAnimLog.End("вручну");
                    _note = f != null ? "Запис збережено: " + f : "Не вдалося зберегти запис.";
                }
                else
                {
                    PAnimLog.Begin("вручну");
                    _note = "Записую: останні " + PAnimLog.RingSeconds.ToString("0")
                          + " с кадрів і всі зміни. Політ на Крилах Одіна пише сам.";
                }
            }
            if (PAnimLog.LastFile.Length > 0)
                GUILayout.Label("<color=#9a9a9a>останній: "
                                + System.IO.Path.GetFileName(PAnimLog.LastFile) + "</color>");
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Accepts 1 to 40 characters of letters, digits, "_" or "-", and refuses the name "rules".
        /// For example "Fly-2" passes and "my clip" fails on the space. Rule names use the same
        /// check.
        /// </summary>
        static bool Valid(string n)
        {
            if (string.IsNullOrEmpty(n) || n.Length > 40 || n == "rules") return false;
            foreach (var ch in n)
                if (!char.IsLetterOrDigit(ch) && ch != '_' && ch != '-') return false;
            return true;
        }

        /// <summary>
        /// Resets the per-clip editor state: first key, time 0, rename text and the delete prompt.
        /// It keeps _bone if the clip animates it, otherwise takes the clip's first bone, then
        /// shows the clip on the player.
        /// </summary>
        void Select(string n)
        {
            _sel = n;
            _key = 0;
            _scrub = 0f;
            _rename = n;
            _askDelete = false;
            var c = Sel;
            if (c != null && c.Bones.Count > 0 && !c.Bones.Contains(_bone))
                _bone = c.Bones[0];
            Show();
        }

        /// <summary>
        /// Settings of the selected clip: save, export, delete, revert, rename, length, loop, base
        /// pose, pivot and what drives its time.
        /// </summary>
        void Clip(PAnimClip c)
        {
            GUILayout.Space(6);
            GUILayout.Label("<b>" + c.Name + "</b>" + (_dirty ? "  <color=#FFB04A>є незбережені зміни</color>" : ""));
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Зберегти", GUILayout.Width(90)))
            {
                // Save's result, such as where it wrote, goes straight into the status note.
                _note = "Збережено: " + PlayerAnims.Save(c);
                _dirty = false;
            }
            if (GUILayout.Button("Скопіювати для мода", GUILayout.Width(160)))
            {
                GUIUtility.systemCopyBuffer = PlayerAnims.AsCode(c);
                _note = "Кліп скопійовано рядком C# (для вбудованих).";
            }
            // The first click only arms the prompt. After deleting, the open horizontal group is
            // closed before returning so the GUILayout begin/end calls stay balanced.
            if (GUILayout.Button(_askDelete ? "Точно видалити?" : "Видалити", GUILayout.Width(120)))
            {
                if (!_askDelete) _askDelete = true;
                else
                {
                    PlayerAnims.Delete(c);
                    _sel = null;
                    _askDelete = false;
                    Closed();
                    _note = "Видалено (і файл).";
                    GUILayout.EndHorizontal();
                    return;
                }
            }
            GUILayout.EndHorizontal();
            // Revert is offered only when a built-in version exists and the clip differs from it
            // in a file or in memory; otherwise the prompt is disarmed.
            if (PlayerAnims.HasBuiltin(c.Name) && (c.FromFile || _dirty))
            {
                if (GUILayout.Button(_askRevert
                    ? "Точно? Твої правки цього кліпу зникнуть (копія — у player_anims_backup)"
                    : "↺ Повернути як було в моді", GUILayout.Width(_askRevert ? 470 : 220)))
                {
                    if (!_askRevert) _askRevert = true;
                    else
                    {
                        _askRevert = false;
                        _dirty = false;
                        _note = PlayerAnims.Revert(c.Name);
                        Restart();
                    }
                }
            }
            else _askRevert = false;
            GUILayout.BeginHorizontal();
            _rename = GUILayout.TextField(_rename, GUILayout.Width(170));
            // Renaming needs a valid, different, unused name.
            GUI.enabled = Valid(_rename) && _rename != c.Name
                && PlayerAnims.Find(_rename) == null;
            if (GUILayout.Button("Перейменувати", GUILayout.Width(120)))
            {
                // Removes the old entry and its file, renames the same object, stores it under the
                // new key and saves at once. Rules naming the old clip are left unchanged.
                PlayerAnims.Delete(c);
                c.Name = _rename;
                PlayerAnims.Clips[c.Name] = c;
                PlayerAnims.Save(c);
                _sel = c.Name;
                _note = "Перейменовано й збережено. Правила з цим кліпом поправ у «Станах».";
            }
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            // A new length rescales every key and event time in proportion, rounded to
            // milliseconds. For example, going from 1 s to 2 s gives f = 2, so a key at 0.333
            // moves to 0.666.
            var len = Num("Довжина, с", c.Length, 0.1f, 10f, 0.05f);
            if (Mathf.Abs(len - c.Length) > 1e-4f)
            {
                var f = len / c.Length;
                foreach (var k in c.Keys)
                    k.T = Mathf.Round(k.T * f * 1000f) / 1000f;
                foreach (var e in c.Events)
                    e.T = Mathf.Round(e.T * f * 1000f) / 1000f;
                c.Length = len;
                _dirty = true;
            }
            GUILayout.BeginHorizontal();
            // The loop toggle changes playback, so the preview is refreshed at once.
            var loop = GUILayout.Toggle(c.Loop,
                c.Loop ? " По колу" : " Один раз (потім згасає)", "Button", GUILayout.Width(200));
            if (loop != c.Loop) { c.Loop = loop; _dirty = true; Show(); }
            var frozen = GUILayout.Toggle(c.Frozen,
                c.Frozen ? " Основа: застигла поза гри" : " Основа: жива анімація гри",
                "Button", GUILayout.Width(250));
            // Frozen decides whether clip bones start from the game pose captured when the clip
            // begins; Restart recaptures that pose.
            if (frozen != c.Frozen) { c.Frozen = frozen; _dirty = true; Restart(); }
            GUILayout.EndHorizontal();
            GUILayout.Label("<color=#9a9a9a>"
                + (c.Frozen
                    ? "Застигла: кістки кліпу беруть позу гри на мить, коли кліп почався, і далі не слідують за грою (ноги не бовтаються)."
                    : "Жива: повороти кліпу додаються до того, що робить гра цієї миті.")
                + "</color>");
            var piv = Num("Центр повороту тіла, м", c.Pivot, 0f, 2f, 0.05f);
            if (Mathf.Abs(piv - c.Pivot) > 1e-4f) { c.Pivot = piv; _dirty = true; }
            GUILayout.BeginHorizontal();
            GUILayout.Label("Рух кліпу:", GUILayout.Width(90));
            // Each click steps the drive through PlayerAnims.Values: time, then Values[0] and
            // onward, then back to time after the last one. IndexOf gives -1 for a name not in the
            // list, so it restarts at Values[0]. An empty range gets 0..10, which keeps the start
            // and end apart.
            if (GUILayout.Button(c.Drive == null ? "за часом" : "від «" + c.Drive + "»", GUILayout.Width(150)))
            {
                var i = c.Drive == null ? -1 : Array.IndexOf(PlayerAnims.Values, c.Drive);
                i++;
                c.Drive = i >= PlayerAnims.Values.Length ? null : PlayerAnims.Values[i];
                if (c.Drive != null && Mathf.Abs(c.DriveMax - c.DriveMin) < 1e-4f)
                { c.DriveMin = 0f; c.DriveMax = 10f; }
                _dirty = true;
                Show();
            }
            GUILayout.Label("<color=#9a9a9a>клік — наступне</color>");
            GUILayout.EndHorizontal();
            if (c.Drive != null)
            {
                // ValueNames runs parallel to Values and gives the readable label of the driving
                // value.
                var dn = Array.IndexOf(PlayerAnims.Values, c.Drive);
                GUILayout.Label("<color=#9a9a9a>Початок кліпу — коли «" + PlayerAnims.ValueNames[dn]
                    + "» = від, кінець — коли = до. Між ними — плавно.</color>");
                // Both ends may be any of -720..720 in steps of 0.5; from greater than to is not
                // prevented.
                var dmin = Num("від", c.DriveMin, -720f, 720f, 0.5f);
                var dmax = Num("до", c.DriveMax, -720f, 720f, 0.5f);
                if (dmin != c.DriveMin || dmax != c.DriveMax)
                {
                    c.DriveMin = dmin; c.DriveMax = dmax; _dirty = true;
                }
                // Shows the live value of the driving quantity on the local player, to help choose
                // the range.
                var pa = Me != null ? BodyAnimator.For(Me) : null;
                if (pa != null)
                    GUILayout.Label("Зараз «" + c.Drive + "» = " + pa.ValueOf(c.Drive).ToString("0.0"));
            }
        }

        /// <summary>
        /// Controls for the clip playing on preview layer 3: play or pause, remove, a toss upward,
        /// speed and a time slider.
        /// </summary>
        void Preview(PAnimClip c)
        {
            GUILayout.Space(6);
            GUILayout.Label("<b>На тобі</b>  <color=#9a9a9a>(шар " + 3
                + " — над усіма станами)</color>");
            GUILayout.BeginHorizontal();
            var play = GUILayout.Toggle(_play, _play ? " ⏸ Пауза" : " ▶ Грати", "Button", GUILayout.Width(110));
            // Changing play state goes through Show, which either restarts playback or holds the
            // current moment.
            if (play != _play) { _play = play; Show(); }
            if (GUILayout.Button("■ Зняти з себе", GUILayout.Width(120)))
            {
                _play = false;
                if (Me != null) PlayerAnims.Stop(Me, 3, 0.3f);
            }
            if (GUILayout.Button("Підкинути вгору", GUILayout.Width(130))) Toss();
            GUILayout.EndHorizontal();
            var sp = Num("Швидкість", _speed, 0.1f, 3f, 0.05f);
            if (Mathf.Abs(sp - _speed) > 1e-4f) { _speed = sp; Show(); }
            var pa = Me != null ? BodyAnimator.Of(Me) : null;
            // While playing, the slider follows layer 3's own time so it tracks the running
            // preview.
            if (_play && pa != null) _scrub = pa.TimeIn(3);
            GUILayout.BeginHorizontal();
            GUILayout.Label("Мить", GUILayout.Width(60));
            var t = GUILayout.HorizontalSlider(_scrub, 0f, c.Length, GUILayout.Width(300));
            // For a driven clip the label also shows the drive value at this moment: Lerp(min,
            // max, scrub / length). With 0..10 over 2 s, scrub 0.5 shows 2.5; the Max guards
            // against a zero length.
            GUILayout.Label(_scrub.ToString("0.00") + " с"
                + (c.Drive != null ? " = " + Mathf.Lerp(c.DriveMin, c.DriveMax, _scrub / Mathf.Max(0.001f, c.Length)).ToString("0.0") : ""),
                GUILayout.Width(110));
            GUILayout.EndHorizontal();
            // Dragging the slider pauses playback and clears the key selection, so Show holds the
            // scrub time rather than a key's time.
            if (Mathf.Abs(t - _scrub) > 1e-4f)
            { _scrub = t; _play = false; _key = -1; Show(); }
            GUILayout.Label("<color=#9a9a9a>«Підкинути вгору» — щоб глянути позу "
                + "на анімації падіння гри (основа для польоту)."
                + (c.Drive != null ? " Кліп від значення: «Грати» показує його так, як грав би зараз за твоїм рухом." : "")
                + "</color>");
        }

        /// <summary>
        /// Brings layer 3 in line with the editor. It starts the clip with a 0.2 fade when another
        /// clip or nothing is playing there, or replays it with 0.01 while playing. It then holds
        /// -1 while playing, the selected key's time if a key is selected, else the scrub time.
        /// Example: _key 2 at 0.5 s holds 0.5.
        /// </summary>
        void Show()
        {
            var c = Sel;
            var pc = Me;
            if (c == null || pc == null) return;
            var pa = BodyAnimator.For(pc);
            if (pa.ClipIn(3) != c.Name || !pa.Playing(3))
                PlayerAnims.Play(pc, 3, c.Name, 0.2f, _speed);
            else if (_play) PlayerAnims.Play(pc, 3, c.Name, 0.01f, _speed);
            pa.Hold(3, _play ? -1f
                : _key >= 0 && _key < c.Keys.Count ? c.Keys[_key].T : _scrub);
        }

        /// <summary>
        /// Asks the animator to recapture layer 3's frozen base pose, then reshows. It runs after
        /// toggling Frozen and after a revert.
        /// </summary>
        void Restart()
        {
            if (Me == null || Sel == null) return;
            var pa = BodyAnimator.Of(Me);
            if (pa != null) pa.Refreeze(3);
            Show();
        }

        /// <summary>
        /// Adds 16 m/s of upward velocity so the game's falling pose can be seen under the clip.
        /// </summary>
        static void Toss()
        {
            var p = Me;
            if (p == null) return;
            var rb = p.GetComponent<Rigidbody>();
            if (rb != null) rb.linearVelocity = rb.linearVelocity + Vector3.up * 16f;
        }

        // ---- ключі ---------------------------------------------------------

        void Keys(PAnimClip c)
        {
            // Key buttons, six per row; selecting one pauses the preview and holds its time. It
            // also has add, delete, copy-from-first and time editing.
            GUILayout.Space(6);
            GUILayout.Label("<b>Ключі</b>  <color=#9a9a9a>(клік — вибрати й тримати цю мить на тобі)</color>");
            GUILayout.BeginHorizontal();
            for (var i = 0; i < c.Keys.Count; i++)
            {
                if (i > 0 && i % 6 == 0) { GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); }
                if (GUILayout.Toggle(_key == i, c.Keys[i].T.ToString("0.00"), "Button", GUILayout.Width(70)) && _key != i)
                { _key = i; _play = false; Show(); }
            }
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("+ Ключ на миті " + _scrub.ToString("0.00"), GUILayout.Width(170)))
            {
                // AddKey returns the new key; its index is looked up afterwards because the key
                // need not be appended at the end.
                var added = c.AddKey(_scrub);
                _key = c.Keys.IndexOf(added);
                _play = false;
                _dirty = true;
                Show();
            }
            // Deleting needs a valid selection and at least two keys, so this button never empties
            // a clip.
            GUI.enabled = _key >= 0 && _key < c.Keys.Count && c.Keys.Count > 1;
            if (GUILayout.Button("Видалити ключ", GUILayout.Width(120)))
            {
                c.Keys.RemoveAt(_key);
                // Clamps the selection to the new last index: with 3 keys, deleting index 2
                // selects index 1.
                _key = Mathf.Min(_key, c.Keys.Count - 1);
                _dirty = true;
                Show();
            }
            GUI.enabled = _key >= 0 && _key < c.Keys.Count;
            // Copies, for every bone in the clip, the first key's value into the selected key,
            // e.g. so a loop ends where it began.
            if (GUILayout.Button("Ключ як перший", GUILayout.Width(130)) && c.Keys.Count > 0)
            {
                foreach (var b in c.Bones)
                    c.Keys[_key].V[b] = c.Keys[0].V[b];
                _dirty = true;
                Show();
            }
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            if (_key < 0 || _key >= c.Keys.Count) return;
            var k = c.Keys[_key];
            // Editing a key's time can change key order, so the clip is re-sorted and the key's
            // new index found again.
            var t = Num("Час ключа, с", k.T, 0f, c.Length, 0.01f);
            if (Mathf.Abs(t - k.T) > 1e-4f)
            { k.T = t; c.Sort(); _key = c.Keys.IndexOf(k); _dirty = true; Show(); }
            if (c.Loop && c.Drive == null && c.Keys.Count > 1)
                GUILayout.Label("<color=#9a9a9a>По колу: після останнього ключа поза плавно вертається до першого.</color>");
        }

        /// <summary>
        /// Lists sound events with play and remove buttons, and adds a new event at the scrub time
        /// with the chosen volume.
        /// </summary>
        void Events(PAnimClip c)
        {
            GUILayout.Space(6);
            GUILayout.Label("<b>Звуки</b>  <color=#9a9a9a>(у потрібну мить кліпу; назва ефекту гри, як у вкладці «Звуки»)</color>");
            for (var i = 0; i < c.Events.Count; i++)
            {
                var e = c.Events[i];
                GUILayout.BeginHorizontal();
                var line = e.T.ToString("0.00") + " с — " + e.Sound + " ×" + e.Volume.ToString("0.0");
                GUILayout.Label(line, GUILayout.Width(330));
                if (GUILayout.Button("▶", GUILayout.Width(30)) && Me != null)
                    PlayerAnims.Sound(e.Sound, Me.transform.position + Vector3.up * 1.2f, e.Volume);
                if (GUILayout.Button("×", GUILayout.Width(30)))
                {
                    // Removing changes the list, so the loop stops for this pass after closing its
                    // row group.
                    c.Events.RemoveAt(i);
                    _dirty = true;
                    GUILayout.EndHorizontal();
                    break;
                }
                GUILayout.EndHorizontal();
            }
            GUILayout.BeginHorizontal();
            _sound = GUILayout.TextField(_sound, GUILayout.Width(200));
            _volume = GUILayout.HorizontalSlider(_volume, 0.1f, 2f, GUILayout.Width(80));
            GUILayout.Label("×" + _volume.ToString("0.0"), GUILayout.Width(36));
            // An event needs a non-blank sound name; the name is stored trimmed and the clip is
            // re-sorted after adding.
            GUI.enabled = _sound.Trim().Length > 0;
            if (GUILayout.Button("+ на миті " + _scrub.ToString("0.00"), GUILayout.Width(120)))
            {
                c.Events.Add(new PAnimEvent { T = _scrub, Sound = _sound.Trim(), Volume = _volume });
                c.Sort();
                _dirty = true;
            }
            GUI.enabled = true;
            GUILayout.EndHorizontal();
        }

        // ---- вигляд камерою портрета --------------------------------------

        void Picture()
        {
            // Portrait view: presets, distance and a 320×400 render of the player, with the marker
            // and mouse steering.
            GUILayout.BeginHorizontal();
            _camOn = GUILayout.Toggle(_camOn, _camOn ? " Картинка: є" : " Картинка: нема", "Button", GUILayout.Width(120));
            for (var i = 0; i < Views.Length; i++)
                if (GUILayout.Toggle(_view == i, Views[i], "Button", GUILayout.Width(70))
                    && (_view != i || !_viewSet))
                {
                    _view = i;
                    _viewSet = true;
                    _yaw = ViewYaw[i]; _pitch = ViewPitch[i]; _lift = 0f;
                }
            GUILayout.EndHorizontal();
            // Switching the picture off, or having no player, destroys the camera, texture and
            // marker rather than only hiding them.
            if (!_camOn || Me == null) { FreeCam(); return; }
            GUILayout.BeginHorizontal();
            _camDist = GUILayout.HorizontalSlider(_camDist, MinDist, MaxDist, GUILayout.Width(200));
            GUILayout.Label("<color=#9a9a9a>ліва миша — крутити, колесо — ближче/далі, права — вгору/вниз</color>");
            GUILayout.EndHorizontal();
            var p = Me;
            // Created on first use; DontDestroyOnLoad keeps the camera through scene loads until
            // FreeCam removes it.
            if (_cam == null)
            {
                var go = new GameObject("RavenWatch_PlayerAnimCam");
                UnityEngine.Object.DontDestroyOnLoad(go);
                _cam = go.AddComponent<Camera>();
                _rt = new RenderTexture(320, 400, 16);
                _cam.targetTexture = _rt;
                _cam.fieldOfView = 40f;
                _cam.nearClipPlane = 0.05f;
                _cam.farClipPlane = 60f;
                _cam.clearFlags = CameraClearFlags.SolidColor;
                _cam.backgroundColor = new Color(0.16f, 0.15f, 0.14f);
            }
            if (!_viewSet) { _viewSet = true; _yaw = ViewYaw[_view]; _pitch = ViewPitch[_view]; }
            // The look target sits 1.05 m up, scaled with the player's X scale, plus the drag
            // lift.
            var h = 1.05f * p.transform.localScale.x;
            var target = p.transform.position + Vector3.up * (h + _lift);
            // The offset is built in the player's frame, so "front" follows the player's facing.
            // Pitch is negated so a positive pitch lifts the camera. At front view, distance 3.4
            // and scale 1, the camera is 3.4 m ahead of the target.
            var dir = p.transform.rotation * (Quaternion.Euler(-_pitch, _yaw, 0f) * Vector3.forward);
            _cam.transform.position = target + dir * _camDist * p.transform.localScale.x;
            _cam.transform.LookAt(target);
            Marker(p);
            // Steer needs the rect of the box just drawn, which GetLastRect returns only right
            // after it.
            GUILayout.Box(_rt, GUILayout.Width(320), GUILayout.Height(400));
            Steer(GUILayoutUtility.GetLastRect());
        }

        /// <summary>
        /// Mouse control of the portrait. A left or right press inside the picture starts a drag,
        /// and release anywhere ends it. The left button turns and tilts the view, the right button
        /// moves the target up or down, and the wheel zooms. Each handled event is consumed.
        /// </summary>
        void Steer(Rect pic)
        {
            var e = Event.current;
            if (e == null) return;
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (!pic.Contains(e.mousePosition) || (e.button != 0 && e.button != 1)) return;
                    _dragButton = e.button;
                    e.Use();
                    break;
                case EventType.MouseUp:
                    if (_dragButton < 0) return;
                    _dragButton = -1;
                    e.Use();
                    break;
                case EventType.MouseDrag:
                    if (_dragButton < 0) return;
                    // Yaw wraps into -180..180: 170 plus a 40-pixel drag (+20) gives 190, which
                    // wraps to -170. Pitch is clamped to -80..85. Lift moves faster when the
                    // camera is farther away and stays within -1.2..1.6 m.
                    if (_dragButton == 0)
                    {
                        _yaw = Mathf.Repeat(_yaw + e.delta.x * 0.5f + 180f, 360f) - 180f;
                        _pitch = Mathf.Clamp(_pitch + e.delta.y * 0.4f, -80f, 85f);
                    }
                    else
                        _lift = Mathf.Clamp(_lift + e.delta.y * 0.006f * _camDist, -1.2f, 1.6f);
                    e.Use();
                    break;
                case EventType.ScrollWheel:
                    if (!pic.Contains(e.mousePosition)) return;
                    // Zoom is multiplicative, 6% per wheel unit: a delta of 3 multiplies the
                    // distance by 1.18, kept within MinDist..MaxDist.
                    _camDist = Mathf.Clamp(_camDist * (1f + e.delta.y * 0.06f), MinDist, MaxDist);
                    e.Use();
                    break;
            }
        }

        /// <summary>
        /// Destroys the marker, then the camera object, then releases and destroys the render
        /// texture. The fields are nulled so Picture builds new ones when needed.
        /// </summary>
        void FreeCam()
        {
            FreeMarker();
            if (_cam != null) UnityEngine.Object.Destroy(_cam.gameObject);
            if (_rt != null)
            {
                _rt.Release();
                UnityEngine.Object.Destroy(_rt);
            }
            _cam = null;
            _rt = null;
        }

        // ---- кістки --------------------------------------------------------

        void Bones(PAnimClip c)
        {
            // Bone editor: group and bone buttons, the per-bone mode, three axis controls, copy
            // and paste, removal, and left/right mirroring.
            GUILayout.Label("<b>Кістки</b>  <color=#9a9a9a>(повороти у власних осях кістки)</color>");
            GUILayout.BeginHorizontal();
            for (var i = 0; i < PlayerAnims.Groups.Length; i++)
            {
                // Group buttons wrap to a second row before group 4.
                if (i == 4) { GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); }
                if (GUILayout.Toggle(_group == i, PlayerAnims.GroupNames[i], "Button", GUILayout.Width(130))
                    && _group != i)
                {
                    // On a group change it picks the first bone of that group already in the clip,
                    // otherwise the group's first bone.
                    _group = i;
                    string pick = null;
                    foreach (var b in PlayerAnims.Groups[i])
                        if (c.Bones.Contains(b)) { pick = b; break; }
                    _bone = pick ?? PlayerAnims.Groups[i][0];
                }
            }
            GUILayout.EndHorizontal();
            var pa = Me != null ? BodyAnimator.For(Me) : null;
            GUILayout.BeginHorizontal();
            foreach (var b in PlayerAnims.Groups[_group])
            {
                var inClip = c.Bones.Contains(b);
                // Marks bones the player's animator reports as missing, so the user can see an
                // edit will have no visible effect.
                var gone = pa != null && pa.Missing(b);
                var label = (inClip ? "● " : "") + JointName(b) + (gone ? " (нема)" : "");
                if (GUILayout.Toggle(_bone == b, label, "Button", GUILayout.Width(140)))
                    _bone = b;
            }
            GUILayout.EndHorizontal();
            GUILayout.Space(6);
            GUILayout.Label("<b>" + PlayerAnims.GroupNames[_group] + " · " + JointName(_bone) + "</b>  <color=#9a9a9a>("
                + _bone + ") — " + JointHint(_bone)
                + "</color>");
            GUILayout.Label(_key >= 0 && _key < c.Keys.Count
                ? "ключ " + c.Keys[_key].T.ToString("0.00") + " с  <color=#9a9a9a>· на картинці жовта точка — цей суглоб, лінія — те, що він рухає</color>"
                : "<color=#FFB04A>вибери ключ ліворуч, щоб правити</color>");
            // A bone outside the clip can only be added, with its default mode; editing starts on
            // a later pass.
            if (!c.Bones.Contains(_bone))
            {
                if (GUILayout.Button("Додати цю кістку в кліп", GUILayout.Width(220)))
                {
                    c.AddBone(_bone);
                    c.SetMode(_bone, PlayerAnims.DefaultMode(_bone));
                    _dirty = true;
                }
                return;
            }
            if (_key < 0 || _key >= c.Keys.Count) return;
            var k = c.Keys[_key];
            // A key without a value for this bone reads as zero.
            var v = k.V.ContainsKey(_bone) ? k.V[_bone] : Vector3.zero;
            var was = v;
            var global = _bone == "body" || _bone == "move";
            var applied = c.ModeOf(_bone);
            if (!global)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label("Як рахувати:", GUILayout.Width(100));
                for (var i = 0; i < PlayerAnims.ModeNames.Length; i++)
                {
                    // A mode belongs to the bone across all keys. With mirroring on, the twin gets
                    // the same mode if it is already in the clip.
                    if (GUILayout.Toggle(applied == i, PlayerAnims.ModeNames[i], "Button", GUILayout.Width(125))
                        && applied != i)
                    {
                        c.SetMode(_bone, i);
                        applied = i;
                        _dirty = true;
                        var twin = PlayerAnims.Mirror(_bone);
                        if (_mirror && twin != null && c.Bones.Contains(twin))
                            c.SetMode(twin, i);
                        Show();
                    }
                }
                GUILayout.EndHorizontal();
                GUILayout.Label("<color=#9a9a9a>"
                    + (applied == 2 ? "Куди дивиться: ставиш напрямок частини (вниз, уперед, у бік, назад) — і вона туди дивиться, хоч що робить гра під нею."
                       : applied == 1 ? "Повернути: частина повертається від того, як її тримає гра (у ходьбі нога й далі ходить, лише зігнута)."
                       : "Свої осі кістки: у кожної кістки вони свої — для тонкої правки, коли інше не підходить.")
                    + "</color>");
                GUILayout.Label("<color=#FFB04A>Увага: спосіб діє на всі ключі кліпу. Перемкнеш у готовому кліпі — старі числа в інших ключах почнуть означати інше, і поза зламається.</color>");
            }
            if (PlayerAnims.Mirror(_bone) != null)
            {
                var side = PlayerAnims.Mirror(_bone).StartsWith("Left") ? "ліву" : "праву";
                _mirror = GUILayout.Toggle(_mirror,
                    _mirror ? " ⇄ Дзеркало: правка йде й на " + side + " сторону (натисни — вимкнути)"
                            : " Лише ця сторона  (натисни — правити обидві разом, дзеркально)",
                    "Button");
            }
            // l is -1 for Left bones, so a left and a right limb show the same sign for the same
            // anatomical direction.
            var l = _bone.StartsWith("Left") ? -1f : 1f;
            string a0, a1, a2;
            // sg flips each axis for display. Stored values are shown multiplied by sg and
            // multiplied back on input, which works because each component is ±1. For a left limb
            // in mode 1, stored y = 20 shows as -20, and entering -30 stores 30.
            var sg = Vector3.one;
            if (_bone == "move") { a0 = "Вбік (+ вправо), м"; a1 = "Вгору (+), м"; a2 = "Вперед (+), м"; }
            else if (_bone == "body") { a0 = "Нахил: + уперед, − назад"; a1 = "Поворот: + вправо"; a2 = "Нахил убік: + вправо"; sg = new Vector3(1f, 1f, -1f); }
            else if (applied == 2) { a0 = "Вниз/вгору: −90 донизу, 0 рівно, 90 вгору"; a1 = "Куди: 0 уперед, 90 від тіла, 180 назад"; a2 = "Скрутка: + назовні"; sg = new Vector3(1f, l, l); }
            else if (applied == 1 && IsLimb(_bone)) { a0 = "Уперед (+) / назад (−)"; a1 = "Скрутка: + назовні"; a2 = "Від тіла (+) / до тіла (−)"; sg = new Vector3(-1f, l, l); }
            else if (applied == 1) { a0 = "Нахил: + уперед, − назад"; a1 = "Поворот: + вправо"; a2 = "Нахил убік: + вправо"; sg = new Vector3(1f, 1f, -1f); }
            else { a0 = "X (свої осі)"; a1 = "Y (свої осі)"; a2 = "Z (свої осі)"; }
            // "move" is a shift in metres with its own ranges; every other bone is edited in
            // degrees within ±180 through Deg.
            if (_bone == "move")
            {
                v.x = Num(a0, v.x, -2f, 2f, 0.01f);
                v.y = Num(a1, v.y, -2f, 3f, 0.01f);
                v.z = Num(a2, v.z, -2f, 2f, 0.01f);
            }
            else
            {
                v.x = Deg(a0, v.x * sg.x) * sg.x;
                v.y = Deg(a1, v.y * sg.y) * sg.y;
                v.z = Deg(a2, v.z * sg.z) * sg.z;
            }
            // Writes only on change, copying to the twin when mirroring, so an idle pass neither
            // marks the clip dirty nor reshows.
            if (v != was)
            {
                k.V[_bone] = v;
                _dirty = true;
                if (_mirror) MirrorTo(c, k, _bone);
                Show();
            }
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Обнулити", GUILayout.Width(90)))
            {
                k.V[_bone] = Vector3.zero;
                if (_mirror) MirrorTo(c, k, _bone);
                _dirty = true;
                Show();
            }
            if (GUILayout.Button("Копіювати", GUILayout.Width(90)))
            {
                // Reads the value directly; the bone is known to be in the clip here.
                _copied = k.V[_bone];
                _hasCopy = true;
            }
            GUI.enabled = _hasCopy;
            if (GUILayout.Button("Вставити", GUILayout.Width(90)))
            {
                k.V[_bone] = _copied;
                if (_mirror) MirrorTo(c, k, _bone);
                _dirty = true;
                Show();
            }
            GUI.enabled = true;
            // Removal ends the row group before returning so the layout calls stay balanced.
            if (GUILayout.Button("Прибрати з кліпу", GUILayout.Width(130)))
            {
                c.RemoveBone(_bone);
                _dirty = true;
                Show();
                GUILayout.EndHorizontal();
                return;
            }
            GUILayout.EndHorizontal();
            // The sign toggles and the whole-clip mirror appear only for bones that have a twin.
            if (PlayerAnims.Mirror(_bone) != null)
            {
                GUILayout.Space(4);
                GUILayout.BeginHorizontal();
                GUILayout.Label("Знаки дзеркала:", GUILayout.Width(120));
                _flipX = GUILayout.Toggle(_flipX, _flipX ? " X −" : " X +", "Button", GUILayout.Width(60));
                _flipY = GUILayout.Toggle(_flipY, _flipY ? " Y −" : " Y +", "Button", GUILayout.Width(60));
                _flipZ = GUILayout.Toggle(_flipZ, _flipZ ? " Z −" : " Z +", "Button", GUILayout.Width(60));
                GUILayout.EndHorizontal();
                if (GUILayout.Button("Віддзеркалити весь кліп: "
                    + (_bone.StartsWith("Left") ? "ліве → праве" : "праве → ліве"), GUILayout.Width(300)))
                {
                    var fromLeft = _bone.StartsWith("Left");
                    // Iterates a copy of the bone list because MirrorTo can add the twin bone to
                    // c.Bones while the loop runs.
                    foreach (var b in new List<string>(c.Bones))
                        if (b.StartsWith(fromLeft ? "Left" : "Right"))
                            foreach (var key in c.Keys) MirrorTo(c, key, b);
                    _dirty = true;
                    Show();
                }
                GUILayout.Label("<color=#9a9a9a>Якщо друга рука крутиться не туди — перемкни знак тієї осі.</color>");
            }
        }

        /// <summary>
        /// Strips a Left or Right prefix: "LeftForeArm" becomes "ForeArm", and other names stay
        /// unchanged.
        /// </summary>
        static string Part(string b)
        {
            return b.StartsWith("Left") ? b.Substring(4)
                : b.StartsWith("Right") ? b.Substring(5) : b;
        }

        /// <summary>
        /// Limb test on the side-free part name: "ForeArm" and "UpLeg" match by substring, while
        /// Foot, Hand, ToeBase and Shoulder must match exactly; Spine and Head do not.
        /// </summary>
        static bool IsLimb(string b)
        {
            var p = Part(b);
            return p.Contains("Arm") || p.Contains("Leg") || p == "Foot" || p == "Hand"
                || p == "ToeBase" || p == "Shoulder";
        }

        /// <summary>
        /// Readable joint name for a bone; an unknown part returns the raw bone name.
        /// </summary>
        static string JointName(string b)
        {
            if (b == "body") return "Поворот тіла";
            if (b == "move") return "Зсув тіла";
            switch (Part(b))
            {
                case "Hips": return "Таз";
                case "Spine": return "Поперек";
                case "Spine1": return "Груди";
                case "Spine2": return "Верх грудей";
                case "Neck": return "Шия";
                case "Head": return "Голова";
                case "Shoulder": return "Ключиця";
                case "Arm": return "Плече";
                case "ForeArm": return "Лікоть";
                case "Hand": return "Кисть";
                case "UpLeg": return "Стегно";
                case "Leg": return "Коліно";
                case "Foot": return "Кісточка";
                case "ToeBase": return "Пальці";
            }
            return b;
        }

        /// <summary>
        /// Short hint on what the joint moves; an unknown part gets an empty hint.
        /// </summary>
        static string JointHint(string b)
        {
            if (b == "body") return "нахиляє й повертає всього персонажа довкола центру";
            if (b == "move") return "зсуває всього персонажа (у метрах)";
            switch (Part(b))
            {
                case "Hips": return "таз: тягне за собою все — і корпус, і ноги";
                case "Spine": return "усе вище пояса";
                case "Spine1": return "груди, руки й голова";
                case "Spine2": return "плечі, руки й голова";
                case "Neck": return "шия разом із головою";
                case "Head": return "лише голова";
                case "Shoulder": return "уся рука разом із плечем (знизати, опустити плече)";
                case "Arm": return "уся рука від плеча";
                case "ForeArm": return "передпліччя з кистю (згин у лікті)";
                case "Hand": return "кисть";
                case "UpLeg": return "уся нога від стегна";
                case "Leg": return "гомілка зі стопою (згин у коліні)";
                case "Foot": return "стопа";
                case "ToeBase": return "пальці ноги";
            }
            return "";
        }

        // ---- напрямок кістки: маркер + ланцюжок ---------------------------
        // Жовта куля — цей суглоб, лінія — наступні кістки, які він рухає.
        // Маркер видно лише на камері портрета (OnCameraCull).

        Transform MarkerBone(Player p, string name)
        {
            // Finds a bone transform under the player's Animator and caches it. A cached plain
            // null is a known miss and returns without another search. A destroyed transform
            // compares equal to null in Unity, so it falls through and is searched for again.
            if (name == null) return null;
            var anim = p.GetComponentInChildren<Animator>();
            if (anim != _markerAnim)
            {
                _markerAnim = anim;
                _markerBones.Clear();
            }
            if (anim == null) return null;
            Transform t;
            if (_markerBones.TryGetValue(name, out t))
            {
                if (ReferenceEquals(t, null)) return null;
                if (t != null) return t;
            }
            t = Utils.FindChild(anim.transform, name, Utils.IterativeSearchType.DepthFirst);
            _markerBones[name] = t;
            return t;
        }

        void Marker(Player p)
        {
            // The pseudo-bones have no transform of their own, so their marker sits at Hips; a
            // bone that is not found hides the marker.
            var t = MarkerBone(p, _bone == "body" || _bone == "move" ? "Hips" : _bone);
            if (t == null) { if (_marker != null) _marker.SetActive(false); return; }
            if (_marker == null)
            {
                var shader = Shader.Find("UI/Default") ?? Shader.Find("Sprites/Default");
                _markerMat = new Material(shader);
                _markerMat.hideFlags = HideFlags.HideAndDontSave;
                _markerMat.color = new Color(1f, 0.85f, 0.2f, 1f);
                // Value 8 is CompareFunction.Always, so the marker draws over the body; queue 4000
                // draws it after ordinary geometry.
                _markerMat.SetInt("unity_GUIZTestMode", 8);
                _markerMat.renderQueue = 4000;
                _marker = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                _marker.name = "RavenWatch_PAnimMarker";
                // The sphere's collider is removed so the marker cannot collide with the world.
                UnityEngine.Object.Destroy(_marker.GetComponent<Collider>());
                UnityEngine.Object.DontDestroyOnLoad(_marker);
                var r = _marker.GetComponent<Renderer>();
                r.sharedMaterial = _markerMat;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                var ln = new GameObject("line");
                ln.transform.SetParent(_marker.transform, false);
                _line = ln.AddComponent<LineRenderer>();
                _line.sharedMaterial = _markerMat;
                _line.useWorldSpace = true;
                _line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            if (!_hooked)
            {
                // Subscribes once; FreeMarker removes the handler again.
                Camera.onPreCull += OnCameraCull;
                _hooked = true;
            }
            _marker.SetActive(true);
            var scale = p.transform.localScale.x;
            _marker.transform.position = t.position;
            _marker.transform.localScale = Vector3.one * 0.07f * scale;
            // The line starts at the joint and follows up to two next bones from NextOf, stopping
            // early at a bone that is not found.
            var pos = new List<Vector3> { t.position };
            var name = _bone == "body" || _bone == "move" ? null : PlayerAnims.NextOf(_bone);
            for (int i = 0; i < 2 && name != null; name = PlayerAnims.NextOf(name), i++)
            {
                var o = MarkerBone(p, name);
                if (o == null) break;
                pos.Add(o.position);
            }
            _line.positionCount = pos.Count;
            for (int i = 0; i < pos.Count; i++) _line.SetPosition(i, pos[i]);
            _line.startWidth = _line.endWidth = 0.02f * scale;
        }

        /// <summary>
        /// Runs before every camera culls and enables the marker only for the portrait camera, so
        /// the main game view never draws it.
        /// </summary>
        void OnCameraCull(Camera cam)
        {
            if (_marker == null) return;
            var mine = cam != null && cam == _cam;
            var r = _marker.GetComponent<Renderer>();
            if (r != null) r.enabled = mine;
            if (_line != null) _line.enabled = mine;
        }

        /// <summary>
        /// Unsubscribing matters because Camera.onPreCull is static and would keep calling this
        /// panel after the marker is gone.
        /// </summary>
        void FreeMarker()
        {
            if (_hooked)
            {
                Camera.onPreCull -= OnCameraCull;
                _hooked = false;
            }
            if (_marker != null) UnityEngine.Object.Destroy(_marker);
            if (_markerMat != null) UnityEngine.Object.Destroy(_markerMat);
            _marker = null;
            _line = null;
            _markerMat = null;
        }

        /// <summary>
        /// Writes a bone's value to its twin on the other side, flipping the chosen axes: with the
        /// default Y and Z flips, (10, 20, -5) becomes (10, -20, 5). A missing twin is added to the
        /// clip first with the same mode.
        /// </summary>
        void MirrorTo(PAnimClip c, PAnimKey k, string bone)
        {
            var to = PlayerAnims.Mirror(bone);
            if (to == null) return;
            if (!c.Bones.Contains(to)) { c.AddBone(to); c.SetMode(to, c.ModeOf(bone)); }
            var v = k.V[bone];
            k.V[to] = new Vector3(_flipX ? -v.x : v.x, _flipY ? -v.y : v.y, _flipZ ? -v.z : v.z);
        }

        // ---- стани (правила) ----------------------------------------------

        void Rules(float h)
        {
            // Rules page: a row per rule with enable, name, layer 0–2, clip and live status, then
            // the condition, fades and speed. Below come the player's live values and the weights
            // of all four layers.
            var p = Me;
            var pa = p != null ? BodyAnimator.For(p) : null;
            _rules = GUILayout.BeginScrollView(_rules, GUILayout.Height(h));
            GUILayout.Label("<b>Стани</b>  <color=#9a9a9a>Кожна гра сама вибирає кожному гравцю кліпи за його рухом. У шарі грає перше правило згори, умова якого справджується; жодне — шар згасає. Що грає код (дар), має перевагу над правилами свого шару.</color>");
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Зберегти стани", GUILayout.Width(140)))
            {
                _note = "Стани збережено: " + PlayerAnims.SaveRules();
                _rulesDirty = false;
            }
            if (GUILayout.Button("+ Правило", GUILayout.Width(110)))
            {
                // A new rule is named by count, e.g. "rule3" when two exist. It uses the selected
                // clip or none, with condition "air>0.3".
                PlayerAnims.Rules.Add(new PAnimRule
                {
                    Name = "rule" + (PlayerAnims.Rules.Count + 1),
                    Clip = _sel ?? "", When = "air>0.3",
                });
                _rulesDirty = true;
            }
            if (_rulesDirty) GUILayout.Label("<color=#FFB04A>є незбережені зміни</color>");
            GUILayout.EndHorizontal();
            for (var i = 0; i < PlayerAnims.Rules.Count; i++)
            {
                var r = PlayerAnims.Rules[i];
                // Marked as playing when the animator reports this rule's name as active in its
                // layer.
                var active = pa != null && pa.RuleIn(r.Slot) == r.Name;
                GUILayout.Space(4);
                GUILayout.BeginHorizontal();
                var on = GUILayout.Toggle(r.On, r.On ? " так" : " ні", "Button", GUILayout.Width(44));
                if (on != r.On) { r.On = on; _rulesDirty = true; }
                var name = GUILayout.TextField(r.Name, GUILayout.Width(110));
                // An invalid name is not stored, so the field shows the old name again on the next
                // pass.
                if (name != r.Name && Valid(name)) { r.Name = name; _rulesDirty = true; }
                GUILayout.Label("шар", GUILayout.Width(30));
                for (var s = 0; s < 3; s++)
                    if (GUILayout.Toggle(r.Slot == s, s.ToString(), "Button", GUILayout.Width(26))
                        && r.Slot != s) { r.Slot = s; _rulesDirty = true; }
                if (GUILayout.Button(string.IsNullOrEmpty(r.Clip) ? "(кліп)" : r.Clip, GUILayout.Width(150)))
                { r.Clip = NextClip(r.Clip); _rulesDirty = true; }
                GUILayout.Label(active ? "<color=#7CFC7C>грає</color>"
                    : PlayerAnims.Find(r.Clip) == null ? "<color=#FF7A7A>нема кліпу</color>" : "",
                    GUILayout.Width(80));
                if (GUILayout.Button("↑", GUILayout.Width(26)) && i > 0)
                { PlayerAnims.Rules.RemoveAt(i); PlayerAnims.Rules.Insert(i - 1, r); _rulesDirty = true; GUILayout.EndHorizontal(); break; }
                if (GUILayout.Button("↓", GUILayout.Width(26)) && i < PlayerAnims.Rules.Count - 1)
                { PlayerAnims.Rules.RemoveAt(i); PlayerAnims.Rules.Insert(i + 1, r); _rulesDirty = true; GUILayout.EndHorizontal(); break; }
                if (GUILayout.Button("×", GUILayout.Width(26)))
                { PlayerAnims.Rules.RemoveAt(i); _rulesDirty = true; GUILayout.EndHorizontal(); break; }
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                GUILayout.Label("коли", GUILayout.Width(40));
                var when = GUILayout.TextField(r.When, GUILayout.Width(380));
                if (when != r.When) { r.When = when; _rulesDirty = true; }
                // Shows whether the condition parses and, if so, whether it holds for the local
                // player now.
                GUILayout.Label(r.Readable() ? (pa != null && r.Holds(pa) ? "<color=#7CFC7C>так зараз</color>"
                    : "<color=#9a9a9a>не зараз</color>") : "<color=#FF7A7A>не читається</color>",
                    GUILayout.Width(100));
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                // SmallNum snaps its value to the step, so an off-grid stored fade or speed is
                // rounded and marks the rules dirty on the first draw.
                var fin = SmallNum("вхід, с", r.FadeIn, 0.01f, 2f, 0.05f);
                var fout = SmallNum("вихід, с", r.FadeOut, 0.01f, 2f, 0.05f);
                var sp = SmallNum("швидкість", r.Speed, 0.1f, 3f, 0.05f);
                if (fin != r.FadeIn || fout != r.FadeOut || sp != r.Speed)
                { r.FadeIn = fin; r.FadeOut = fout; r.Speed = sp; _rulesDirty = true; }
                GUILayout.EndHorizontal();
            }
            GUILayout.Space(10);
            GUILayout.Label("<b>Твій рух зараз</b>  <color=#9a9a9a>(для умов: назва, знак, число; між частинами &; ще tag:назва, !tag:назва)</color>");
            if (pa != null)
            {
                for (var i = 0; i < PlayerAnims.Values.Length; i++)
                    GUILayout.Label(PlayerAnims.Values[i] + " = " + pa.ValueOf(PlayerAnims.Values[i]).ToString("0.0")
                        + "   <color=#9a9a9a>" + PlayerAnims.ValueNames[i] + "</color>");
            }
            if (pa != null)
            {
                var slots = "";
                // Shows all four layers, including preview layer 3, with the clip and weight as a
                // percent, e.g. 0.73 shows as 73%.
                for (var i = 0; i < 4; i++)
                    slots += "  шар " + i + ": " + (pa.ClipIn(i) ?? "—")
                        + (pa.ClipIn(i) != null
                            ? " (" + Mathf.RoundToInt(pa.WeightIn(i) * 100) + "%)" : "");
                GUILayout.Label("<b>Шари</b>" + slots);
            }
            GUILayout.Label("<color=#9a9a9a>Приклад: «air>0.4 & speed>3 & tag:odinwings» — у повітрі довше 0,4 с, швидше 3 м/с і на крилах Одіна.</color>");
            GUILayout.EndScrollView();
        }

        /// <summary>
        /// Cycles through sorted clip names, wrapping from last to first. An empty or unknown
        /// current name gets IndexOf -1 and so the first name; with no clips the result is empty.
        /// </summary>
        static string NextClip(string cur)
        {
            var names = new List<string>(PlayerAnims.Clips.Keys);
            names.Sort();
            if (names.Count == 0) return "";
            var i = names.IndexOf(cur);
            return names[(i + 1) % names.Count];
        }

        // ---- елементи підігнання, щоб не друкувати числа вручну -----------

        float Num(string name, float v, float min, float max, float step)
        {
            // Row of minus, slider and plus buttons. A slider move snaps to a step multiple: step
            // 0.05 and slider 0.93 give Round(18.6) = 19, so 0.95. The result is clamped to
            // min..max. Without interaction it returns the input, so callers compare to detect
            // edits.
            GUILayout.BeginHorizontal();
            GUILayout.Label(name, GUILayout.Width(180));
            if (GUILayout.Button("−", GUILayout.Width(24))) v -= step;
            var s = GUILayout.HorizontalSlider(v, min, max, GUILayout.Width(170));
            if (Mathf.Abs(s - v) > 1e-6f) v = Mathf.Round(s / step) * step;
            if (GUILayout.Button("+", GUILayout.Width(24))) v += step;
            v = Mathf.Clamp(v, min, max);
            GUILayout.Label(step < 0.1f ? v.ToString("0.00") : v.ToString("0.0"), GUILayout.Width(50));
            GUILayout.EndHorizontal();
            return v;
        }

        /// <summary>
        /// Compact minus and plus without a slider. It always rounds to the step and clamps, e.g.
        /// 0.33 with step 0.05 becomes 0.35.
        /// </summary>
        float SmallNum(string name, float v, float min, float max, float step)
        {
            GUILayout.Label(name, GUILayout.Width(70));
            if (GUILayout.Button("−", GUILayout.Width(22))) v -= step;
            if (GUILayout.Button("+", GUILayout.Width(22))) v += step;
            v = Mathf.Clamp(Mathf.Round(v / step) * step, min, max);
            GUILayout.Label(v.ToString("0.00"), GUILayout.Width(40));
            return v;
        }

        /// <summary>
        /// Angle control with ±10 and ±1 buttons and a slider that snaps to whole degrees; the
        /// result is clamped to -180..180.
        /// </summary>
        float Deg(string name, float v)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(name, GUILayout.Width(225));
            if (GUILayout.Button("−10", GUILayout.Width(36))) v -= 10f;
            if (GUILayout.Button("−", GUILayout.Width(24))) v -= 1f;
            var s = GUILayout.HorizontalSlider(v, -180f, 180f, GUILayout.Width(150));
            if (Mathf.Abs(s - v) > 1e-4f) v = Mathf.Round(s);
            if (GUILayout.Button("+", GUILayout.Width(24))) v += 1f;
            if (GUILayout.Button("+10", GUILayout.Width(36))) v += 10f;
            v = Mathf.Clamp(v, -180f, 180f);
            GUILayout.Label(v.ToString("0") + "°", GUILayout.Width(44));
            GUILayout.EndHorizontal();
            return v;
        }
    }
}
