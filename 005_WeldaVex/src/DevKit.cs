/*
 * Packs every finished model made with this mod into one uncompressed zip, and hosts a draggable
 * in-game test window with a tab per developer tool. Pack gathers each loadable model with a
 * non-empty Ready value, its own picture and a text list, and collects warnings about parts that
 * may be missing elsewhere. It then hands the entries to WriteZip, which builds the archive byte
 * by byte and uses Crc for each entry. DevPanel is a single lazily created component: Toggle opens
 * it and switches tabs, Enter and Leave start and stop each tab's preview, and Close shuts them
 * all down. Update, LateUpdate and OnGUI share MouseHere and the window rect to decide whether the
 * mouse belongs to the window or to the game.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;

namespace WeldaVex
{
    /// <summary>
    /// Developer helpers: the modder's own name and packing the models made here into one zip
    /// to pass on.
    /// </summary>
    internal static class DevKit
    {
        internal const bool On = false;
        internal const KeyCode WindowKey = KeyCode.F7;

        // The modder's own name — their in-game name for that world, else the OS user name.
        internal static string Author
        {
            get
            {
                // There is no local player before the character spawns, so the OS user name is
                // used instead.
                string n = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "";
                if (string.IsNullOrEmpty(n)) n = Environment.UserName;
                // If both names are empty a fixed placeholder word is returned; otherwise
                // surrounding spaces are trimmed.
                return string.IsNullOrEmpty(n) ? "автор" : n.Trim();
            }
        }

        /// <summary>
        /// Writes a zip on the Desktop holding every model made here — the files, their
        /// pictures, the readme — and the outfits list, so the painted skins travel with them.
        /// Returns where it went, or null when there is nothing to send.
        /// </summary>
        internal static string Pack(out int count, out List<string> warnings)
        {
            count = 0;
            warnings = new List<string>();
            var items = new List<KeyValuePair<string, byte[]>>();
            var note = new StringBuilder();
            string who = Author;
            // The date is read once here for the zip name; the header line below reads the clock
            // again to add hours and minutes.
            string date = DateTime.Now.ToString("yyyy-MM-dd");
            note.Append("# RavenWatch: моделі від ").Append(who).Append(", ")
                .Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm")).Append('\n');
            foreach (string path in WsFiles.List())
            {
                WsModel m = WsFiles.Load(path);
                // Models that fail to load or have an empty Ready value are skipped and are not
                // counted.
                if (m == null || string.IsNullOrEmpty(m.Ready)) continue;
                count++;
                // Only the file name is kept, so every model sits directly under models/ in the
                // archive.
                items.Add(new KeyValuePair<string, byte[]>("models/" + Path.GetFileName(path),
                    File.ReadAllBytes(path)));
                string key = IconPhotos.KeyOf(m);
                // A picture is added only when the model has one of its own, stored as
                // photos/<key>.png.
                if (IconPhotos.HasOwn(key))
                    items.Add(new KeyValuePair<string, byte[]>("photos/" + key + ".png",
                        File.ReadAllBytes(IconPhotos.FileOf(key))));
                // One list line per model: file name, its use or a placeholder when Use is empty,
                // id and Ready.
                note.Append(Path.GetFileName(path)).Append(" · ")
                    .Append(string.IsNullOrEmpty(m.Use) ? "просто модель" : m.Use)
                    .Append(" · id ").Append(m.Id).Append(" · ").Append(m.Ready).Append('\n');
                foreach (WsPart pt in m.Parts)
                {
                    // Parts whose source is "@seat" never produce a warning.
                    if (pt.Src == "@seat") continue;
                    WsCatalog.Entry e = WsCatalog.Find(pt.Src);
                    // Checks run in order: an Assets file first, then a source the catalog cannot
                    // find, then an entry whose Mod is anything but the base-game label. A catalog
                    // part from the base game gives null and no warning.
                    string why = WsAssets.Is(pt.Src) ? "файл з «Ассетів»"
                        : e == null ? "деталі нема в грі"
                        : e.Mod != "Гра" ? "деталь з мода «" + e.Mod + "»" : null;
                    if (why == null) continue;
                    string line = m.Name + ": " + pt.Src + " — " + why;
                    // The same model and source repeated across several parts yields a single
                    // warning line.
                    if (!warnings.Contains(line)) warnings.Add(line);
                }
            }
            // With no eligible model nothing is written and null is returned.
            if (count == 0) return null;
            string outfits = Path.Combine(Path.Combine(BepInEx.Paths.ConfigPath, "RavenWatch"), "outfits.txt");
            // The outfits list from the mod's config folder is included only when it exists.
            if (File.Exists(outfits))
                items.Add(new KeyValuePair<string, byte[]>("outfits.txt", File.ReadAllBytes(outfits)));
            // Warnings are appended under their own heading at the end of the list, after all the
            // model lines.
            if (warnings.Count > 0)
            {
                note.Append("\n# Увага:\n");
                foreach (string w in warnings) note.Append(w).Append('\n');
            }
            // The list is encoded as UTF-8 and added as the last entry at the archive root.
            items.Add(new KeyValuePair<string, byte[]>("список.txt",
                Encoding.UTF8.GetBytes(note.ToString())));

            string safe = who;
            // Characters the file system rejects become underscores, so "A/B" turns into "A_B".
            foreach (char c in Path.GetInvalidFileNameChars()) safe = safe.Replace(c, '_');
            string dir = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            // If the Desktop folder is unknown or missing, the zip goes to the BepInEx config
            // folder.
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) dir = BepInEx.Paths.ConfigPath;
            string path2 = Path.Combine(dir, "RavenWatch-моделі-" + safe + "-" + date + ".zip");
            // WriteZip creates the file with FileMode.Create, so packing twice on the same day
            // replaces the earlier zip.
            WriteZip(path2, items);
            return path2;
        }

        // CRC-32, the checksum a zip file insists on.
        private static uint[] _crc;
        private static uint Crc(byte[] d)
        {
            // The 256-entry lookup table is built on the first call and reused after that.
            if (_crc == null)
            {
                _crc = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    // This is the standard reflected CRC-32 table step using the polynomial
                    // 0xEDB88320.
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    _crc[n] = c;
                }
            }
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in d) crc = _crc[(crc ^ b) & 0xFF] ^ (crc >> 8);
            // The register starts at all ones and is inverted at the end, so an empty array gives
            // 0.
            return crc ^ 0xFFFFFFFFu;
        }

        // A plain zip, made by hand on purpose: entries are stored without compression and
        // their names are flagged as UTF-8, so no library is needed.
        private static void WriteZip(string path, List<KeyValuePair<string, byte[]>> files)
        {
            DateTime now = DateTime.Now;
            // MS-DOS time packs hour, minute and second/2 into 16 bits. For example, 14:30:45
            // gives (14<<11)|(30<<5)|22 = 29654.
            ushort tm = (ushort)((now.Hour << 11) | (now.Minute << 5) | (now.Second / 2));
            // MS-DOS date packs the year counted from 1980 into the top 7 bits, then the month in
            // 4 bits and the day in 5 bits.
            ushort dt = (ushort)(((now.Year - 1980) << 9) | (now.Month << 5) | now.Day);
            // BinaryWriter writes little-endian, which is the byte order the zip format uses.
            using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write))
            using (var w = new BinaryWriter(fs))
            {
                var pos = new List<long>();
                // Each entry's header offset and CRC are remembered so the central directory can
                // repeat them.
                var crcs = new List<uint>();
                foreach (var f in files)
                {
                    byte[] name = Encoding.UTF8.GetBytes(f.Key);
                    uint crc = Crc(f.Value);
                    pos.Add(fs.Position); crcs.Add(crc);
                    // Local header fields: signature, version needed 20, flag bit 11 (names are
                    // UTF-8), then method 0, meaning stored.
                    w.Write(0x04034b50); w.Write((ushort)20); w.Write((ushort)0x0800);
                    w.Write((ushort)0); w.Write(tm); w.Write(dt);
                    // Because nothing is compressed, the compressed and uncompressed sizes are
                    // both the raw length.
                    w.Write(crc); w.Write((uint)f.Value.Length); w.Write((uint)f.Value.Length);
                    // The name length is followed by an extra-field length of 0, then the name and
                    // the raw bytes.
                    w.Write((ushort)name.Length); w.Write((ushort)0);
                    w.Write(name); w.Write(f.Value);
                }
                // The central directory begins right after the last entry's data; its offset goes
                // into the end record.
                long dir = fs.Position;
                for (int i = 0; i < files.Count; i++)
                {
                    byte[] name = Encoding.UTF8.GetBytes(files[i].Key);
                    // Central header fields: signature, version made by 20, version needed 20,
                    // then the same UTF-8 flag and stored method as the local header.
                    w.Write(0x02014b50); w.Write((ushort)20); w.Write((ushort)20);
                    w.Write((ushort)0x0800); w.Write((ushort)0);
                    w.Write(tm); w.Write(dt);
                    w.Write(crcs[i]); w.Write((uint)files[i].Value.Length); w.Write((uint)files[i].Value.Length);
                    w.Write((ushort)name.Length);
                    // The extra length, comment length, start disk, internal attributes and
                    // external attributes are all zero.
                    w.Write((ushort)0); w.Write((ushort)0); w.Write((ushort)0);
                    w.Write((ushort)0); w.Write((uint)0);
                    // This points back to the entry's local header, recorded before that header
                    // was written.
                    w.Write((uint)pos[i]);
                    w.Write(name);
                }
                long end = fs.Position;
                // The end-of-central-directory record holds disk numbers 0, the entry count twice,
                // the directory's size and offset, and an empty comment.
                w.Write(0x06054b50); w.Write((ushort)0); w.Write((ushort)0);
                w.Write((ushort)files.Count); w.Write((ushort)files.Count);
                w.Write((uint)(end - dir)); w.Write((uint)dir); w.Write((ushort)0);
            }
        }
    }

    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class DevKitSpawnPatch
    {
        private static void Postfix(Player __instance) { }
    }

    /// <summary>
    /// A draggable test window over the game with one tab per dev tool, so they can be tried
    /// without restarting. The mouse flips between the window and the game with a key, so both
    /// stay usable.
    /// </summary>
    internal class DevPanel : MonoBehaviour
    {
        /// <summary>
        /// These values index Tabs, so each constant must match its name's position in that array.
        /// </summary>
        internal const int AnimTab = 0, SoundsTab = 1, PassivesTab = 2, FlightTab = 3,
                           WingsTab = 4, WorkshopTab = 5, TemplatesTab = 6, TurnTab = 7,
                           TakeoffTab = 8, PhotoTab = 9, SitTab = 10;
        private static readonly string[] Tabs = { "Посадка", "Звуки", "Пасивки", "Політ",
                                                  "Змах крил", "Майстерня", "Шаблони",
                                                  "Розворот", "Зліт", "Фото", "Сидіння" };
        // Order across the dev window.
        private static readonly int[] Order = { AnimTab, FlightTab, TemplatesTab, SitTab, WingsTab,
                                                TakeoffTab, WorkshopTab, PhotoTab, TurnTab,
                                                SoundsTab, PassivesTab };

        /// <summary>
        /// The one live window, created by the first Toggle and reused afterwards.
        /// </summary>
        private static DevPanel _inst;
        /// <summary>
        /// This starts true and is forced back to true whenever Toggle opens or switches the
        /// window.
        /// </summary>
        internal static bool MouseHere = true;
        internal static bool IsOpen => _inst != null && _inst.enabled;
        // While the mouse is in the window every click there is the panel's, not the game's.
        internal static bool Wants => IsOpen && MouseHere;

        /// <summary>
        /// The land, sound, wing, takeoff, workshop and photo panels are components added to the
        /// window's GameObject; the others are plain objects created with the panel.
        /// </summary>
        private LandPanel _land;
        private readonly FlightPanel _flight = new FlightPanel();
        private SoundPanel _sounds;
        private WingPanel _wings;
        private readonly TemplatePanel _templates = new TemplatePanel();
        private readonly PerchTurnPanel _turn = new PerchTurnPanel();
        private TakeoffPanel _takeoff;
        private readonly SitPanel _sit = new SitPanel();
        private Workshop _workshop;
        private PhotoPanel _photo;
        /// <summary>
        /// Width and height are recomputed on every OnGUI; only the position carries over between
        /// frames.
        /// </summary>
        private Rect _rect = new Rect(20, 60, 560, 760);
        private int _tab;
        private string _note = "";
        private GUIStyle _win, _tabOn;
        private Texture2D _bg;
        /// <summary>
        /// Holds the event system this panel turned off, so that only that one is turned back on.
        /// </summary>
        private EventSystem _uiOff;
        private Vector2 _scroll;

        /// <summary>Opens the tool (already on <paramref name="tab"/> when given) or closes it.</summary>
        internal static void Toggle(int tab)
        {
            // A request for the tab already showing, or for no tab, closes the window; any other
            // tab switches to it.
            if (IsOpen && (tab < 0 || tab == _inst._tab)) { Close(); return; }
            // DontDestroyOnLoad keeps the window across scene loads. The wing, takeoff, workshop
            // and photo components start disabled until Enter opens them.
            if (_inst == null)
            {
                var go = new GameObject("RavenWatch_DevPanel");
                DontDestroyOnLoad(go);
                _inst = go.AddComponent<DevPanel>();
                _inst._land = go.AddComponent<LandPanel>();
                _inst._sounds = go.AddComponent<SoundPanel>();
                _inst._wings = go.AddComponent<WingPanel>();
                _inst._wings.enabled = false;
                _inst._takeoff = go.AddComponent<TakeoffPanel>();
                _inst._takeoff.enabled = false;
                _inst._workshop = go.AddComponent<Workshop>();
                _inst._workshop.enabled = false;
                _inst._photo = go.AddComponent<PhotoPanel>();
                _inst._photo.enabled = false;
            }
            bool was = IsOpen;
            // Example: open on Flight and then Toggle(WingsTab). Here was is true and old is 3, so
            // Leave(3) closes the flight stage and Enter(4) enables the wings. Toggle(-1) while
            // closed reopens the last tab.
            int old = _inst._tab;
            if (tab >= 0) _inst._tab = tab;
            _inst.enabled = true;
            MouseHere = true;
            // One tab hands off to another instead of closing and reopening the window.
            if (was && old != _inst._tab) _inst.Leave(old);
            if (!was || old != _inst._tab) _inst.Enter(_inst._tab);
        }

        // The panel follows the tabs: a world preview opens and closes with its tab.
        private void Enter(int tab)
        {
            if (tab == WingsTab) _wings.enabled = true;
            if (tab == TakeoffTab) { FlightStage.TakeoffPreview = true; _takeoff.enabled = true; }
            if (tab == WorkshopTab) { _workshop.Opened(); return; }
            if (tab == PhotoTab) _photo.Opened();
        }

        private void Leave(int tab)
        {
            // Leaving a tab stops only that tab's preview; Close below stops every preview
            // whatever the tab.
            if (tab == WingsTab) _wings.Closed();
            if (tab == TakeoffTab) _takeoff.Closed();
            if (tab == WorkshopTab) _workshop.Closed(false);
            if (tab == PhotoTab) { _photo.Closed(); return; }
            if (tab == FlightTab) FlightStage.Close();
            if (tab == TemplatesTab) { _templates.Closed(); FlightStage.Close(); }
            // Hold is set to -1 before the turn stage closes.
            if (tab == TurnTab) { PerchTurn.Hold = -1; PerchTurnStage.Close(); }
            if (tab == SitTab) _sit.Closed();
        }

        /// <summary>Which tool is open, or that none is.</summary>
        internal static string Said()
        {
            if (!IsOpen) return "Тестове вікно закрито.";
            // The tab name comes from Tabs, using the stored index.
            return "Тестове вікно: " + Tabs[_inst._tab] + ". F8 — мишка між вікном і грою.";
        }

        private static void Close()
        {
            if (_inst == null) return;
            _inst._land.Closed();
            _inst._sounds.Closed();
            _inst._wings.Closed();
            _inst._takeoff.Closed();
            // The workshop gets true here, whereas Leave passes false.
            _inst._workshop.Closed(true);
            _inst._photo.Closed();
            _inst._templates.Closed();
            _inst._sit.Closed();
            PerchTurn.Hold = -1;
            PerchTurnStage.Close();
            FlightStage.Close();
            _inst.enabled = false;
            // Once disabled, Update no longer runs, so the event system is restored here directly.
            _inst.UiBack();
        }

        private void UiBack()
        {
            if (_uiOff != null) { _uiOff.enabled = true; _uiOff = null; }
        }

        // Over the panel the game's UI event system is switched off, so clicks there stay
        // with the window.
        private void Update()
        {
            // Without a local player, such as after leaving the world, the window shuts itself.
            if (Player.m_localPlayer == null) { Close(); return; }
            // F8 gives the mouse back to the game at once — rotating the camera,
            // aiming with the bow, riding a drake — and a second press makes it a window again.
            if (Input.GetKeyDown(KeyCode.F8)) MouseHere = !MouseHere;
            // Mouse positions count from the bottom of the screen and GUI rects from the top, so y
            // is flipped. With a 1080-pixel screen, a mouse y of 1000 becomes 80.
            Vector2 m = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            bool on = MouseHere && _rect.Contains(m);
            EventSystem ui = EventSystem.current;
            // The event system is disabled only while the pointer is over the window and the mouse
            // belongs to it; otherwise it is restored.
            if (on && ui != null && ui.enabled) { ui.enabled = false; _uiOff = ui; }
            else if (!on) UiBack();
        }

        // The cursor is freed late in the frame, after the game has set its own lock state.
        private void LateUpdate()
        {
            if (!Wants) return;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        private void OnGUI()
        {
            // Styles are built lazily here, because GUI.skin can only be read inside OnGUI.
            if (_win == null || _bg == null)
            {
                _bg = Plugin.Solid(new Color(0.08f, 0.07f, 0.06f, 0.94f));
                _win = new GUIStyle(GUI.skin.window);
                _win.normal.background = _bg; _win.onNormal.background = _bg;
                _win.focused.background = _bg; _win.onFocused.background = _bg;
                _win.normal.textColor = new Color(0.95f, 0.82f, 0.55f);
                _win.onNormal.textColor = _win.normal.textColor;
                _win.fontSize = 15; _win.padding = new RectOffset(12, 12, 28, 12);
                _tabOn = new GUIStyle(GUI.skin.button); _tabOn.fontStyle = FontStyle.Bold;
                _tabOn.normal.textColor = new Color(1f, 0.83f, 0.3f);
            }
            // The game's custom skin tints plain buttons and fields; the panel draws at full
            // strength so its text reads like every other window in the mod.
            GUI.color = Color.white;
            GUI.backgroundColor = Color.white;
            // Each tab sizes the window to its own content within the game window, which can
            // turn out small.
            Vector2 want = _tab == TakeoffTab ? new Vector2(1280, 900)
                         : _tab == WorkshopTab || _tab == PhotoTab ? new Vector2(1280, 800)
                         : _tab == WingsTab ? new Vector2(920, 720)
                         : _tab == TemplatesTab || _tab == FlightTab || _tab == TurnTab || _tab == SitTab ? new Vector2(1100, 820)
                         : new Vector2(560, 780);
            // On a 1280×720 screen the Takeoff tab gets min(1280, 1270) = 1270 by min(900, 680) =
            // 680.
            _rect.width = Mathf.Min(want.x, Screen.width - 10f);
            _rect.height = Mathf.Min(want.y, Screen.height - 40f);
            // x keeps the whole width on screen, while y only keeps the top within 60 pixels of
            // the bottom, so the title bar stays reachable.
            _rect.x = Mathf.Clamp(_rect.x, 0, Mathf.Max(0, Screen.width - _rect.width));
            _rect.y = Mathf.Clamp(_rect.y, 0, Mathf.Max(0, Screen.height - 60f));
            // GUI.Window returns the rect after any drag, so storing it keeps the new position.
            _rect = GUI.Window(0x52574456, _rect, Draw, "Ворони: тест", _win);
        }

        private void Draw(int id)
        {
            GUILayout.Label(MouseHere
                ? "Мишка: ВІКНО. F8 — віддати мишку грі (камера, персонаж)."
                : "Мишка: ГРА. F8 — повернути мишку на вікно.");
            GUILayout.BeginHorizontal();
            foreach (int t in Order)
                if (GUILayout.Button(Tabs[t], t == _tab ? _tabOn : GUI.skin.button) && t != _tab) Toggle(t);
            GUILayout.EndHorizontal();
            GUILayout.Space(4);
            // Each body gets the window height minus room for the header and bottom row. Passives
            // is the default case.
            switch (_tab)
            {
                case AnimTab: _land.Body(); break;
                case SoundsTab: _sounds.Body(_rect.height - 40f); break;
                case FlightTab: _flight.Body(_rect.height - 150f); break;
                case WingsTab: _wings.Body(); break;
                case TakeoffTab: _takeoff.Body(); break;
                case TemplatesTab: _templates.Body(_rect.height - 130f); break;
                case WorkshopTab: _workshop.Body(_rect.height - 112f); break;
                case PhotoTab: _photo.Body(_rect.height - 112f); break;
                case TurnTab: _turn.Body(_rect.height - 150f); break;
                case SitTab: _sit.Body(_rect.height - 150f); break;
                default: Passives(); break;
            }
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Закрити", GUILayout.Width(100)))
                Close();
            GUILayout.EndHorizontal();
            // Only the top 26-pixel strip drags the window; the large width just covers the whole
            // title bar.
            GUI.DragWindow(new Rect(0, 0, 10000, 26));
        }

        private void Passives()
        {
            Player p = Player.m_localPlayer;
            // Each raven's item is null when it is not worn, which disables its rows.
            RavenItem.Worn(p, out ItemDrop.ItemData hugin, out ItemDrop.ItemData munin);
            _scroll = GUILayout.BeginScrollView(_scroll);
            GUILayout.Label("Клік запускає пасивний дар так, як він спрацьовує в грі: ефект, "
                + "світіння, фраза, повідомлення. Без умов (удару, бігу, малого здоров'я, смерті), "
                + "без витрати сили й без перезарядки — справжня перезарядка дару не змінюється.");

            GUILayout.Space(6);
            GUILayout.Label("<b><color=#8EC9FF>Хугін</color></b>"
                + (hugin == null ? "  <color=#FF7A7A>не на плечі</color>" : ""));
            Row(p, "lightstep", hugin != null, () => WeakPassive.TestStep(p));
            Row(p, "lastchance", hugin != null, () => LastChance.Test(p));
            Row(p, "hloyal", hugin != null, () => _note = Loyal.Test(p, true, false));

            GUILayout.Space(8);
            GUILayout.Label("<b><color=#FF8A7A>Мунін</color></b>"
                + (munin == null ? "  <color=#FF7A7A>не на плечі</color>" : ""));
            Row(p, "anger", munin != null, () => WeakPassive.TestAnger(p));
            Row(p, "bloodfury", munin != null, () => BloodFury.Test(p));
            Row(p, "mloyal", munin != null, () => _note = Loyal.Test(p, false, true));

            GUILayout.Space(8);
            // The combined test needs both ravens; GUI.enabled is reset afterwards so later
            // buttons stay active.
            GUI.enabled = hugin != null && munin != null;
            if (GUILayout.Button("Вірність і Впертість разом (обидва прилітають)"))
                _note = Loyal.Test(p, true, true);
            GUI.enabled = true;
            if (GUILayout.Button("Скинути перезарядки всіх дарів"))
                { RavenSkills.ResetCooldowns(); _note = "Перезарядки й образи скинуто."; }
            GUILayout.EndScrollView();
            // The note shows the last action's message and stays until another one replaces it.
            if (_note.Length > 0) GUILayout.Label(_note);
        }

        private void Row(Player p, string id, bool here, Action fire)
        {
            RavenAbility a = RavenAbilities.Find(id);
            // An id the ability list does not know produces no row at all.
            if (a == null) return;
            GUILayout.BeginHorizontal();
            // The run button is disabled when the raven is not worn, there is no player, or the
            // player is dead.
            GUI.enabled = here && p != null && !p.IsDead();
            if (GUILayout.Button("▶", GUILayout.Width(34), GUILayout.Height(24)))
            {
                // The passive-effect suffix is stripped from the ability name before it is shown.
                _note = a.Name.Replace(" (пасивний ефект)", "") + ": запущено.";
                fire();
            }
            GUI.enabled = true;
            GUILayout.Label(a.Name.Replace(" (пасивний ефект)", ""), GUILayout.Width(150));
            // Readiness text appears only when the matching raven is worn.
            GUILayout.Label(here ? RavenAbilities.PassiveReady(a) : "");
            GUILayout.EndHorizontal();
        }
    }
}
