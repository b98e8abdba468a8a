/*
 * Browses, plays and edits the sounds the game has loaded, drawn with Unity's immediate-mode GUI
 * through Body, which takes the height available for the panel. On first draw, Collect gathers
 * sfx_ objects from registered prefabs and loaded root assets into _game. Rebuild merges those
 * with folder files and bank entries into _all, sorted by lowercase name, and Shown filters _all
 * and caches the result by a key. Clicks stage the picked sound and the desk toggle in _nextPick
 * and _desk, which take effect only in the layout pass. A reversed play may have to wait for its
 * recording; it is queued in _backWaiting and finished by Update. The chosen set is read once in
 * Awake and rewritten after every star toggle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using UnityEngine;

namespace WeldaVex
{
    // The sound library lists every sound the game has loaded. These are the
    // prefab sounds and the sfx from the game's own asset bundles, plus files
    // and the bank's entries. ▶ plays a sound and ◀ plays it reversed. ★ marks
    // a sound as chosen, and the chosen list is kept in a file.
    internal class SoundPanel : MonoBehaviour
    {
        /// <summary>
        /// Group given to bank entries; Pick, Editor and Save compare a sound's Group with it to
        /// tell an existing bank entry from any other sound, and it also appears in Groups so the
        /// group filter can select it.
        /// </summary>
        private const string BankGroup = "Каталог";
        /// <summary>
        /// Group given to folder files in Rebuild; like BankGroup it is one of Groups, so the group
        /// filter can show files alone.
        /// </summary>
        private const string FilesGroup = "Файли";

        // Heights the window asks for while one of these is open. The list
        // shrinks to what is left of the window, so the table never reaches the
        // buttons and the window never scrolls.
        private const float EditorH = 212f;
        /// <summary>
        /// Subtracted from the list height in Body whenever the desk is shown.
        /// </summary>
        private const float DeskH = 142f;
        /// <summary>
        /// Body maps the scroll offset to a row index by dividing by this, so every drawn row must
        /// be exactly this tall or the visible range drifts.
        /// </summary>
        private const float RowH = 26f; // button 22 pt, 2 pt above, 2 below

        /// <summary>
        /// Body lays these out six to a row in exactly two rows, so only the first twelve can ever
        /// be drawn. Shown treats the first one as "no group filter", and every other entry must
        /// equal a group that GroupOf or the two constants return, or it selects nothing.
        /// </summary>
        private static readonly string[] Groups =
        {
            "Усі", "Каталог", "Файли", "Ворони", "Магія", "Боси", "Істоти",
            "Зброя", "Гравець", "Будова", "Довкілля", "Інше"
        };

        // Row styles: plain, an accent for sounds already used by the bank,
        // the star button, and the picked sound.
        private GUIStyle _row;
        private GUIStyle _used;
        private GUIStyle _star;
        private GUIStyle _picked;

        /// <summary>
        /// Scroll offset of the list; only its y is used, to choose the first row to draw.
        /// </summary>
        private Vector2 _scroll;
        private string _search = "";
        private string _group = "Усі";
        private string _note = "";
        private bool _chosenOnly;
        private bool _skipQuiet;
        /// <summary>
        /// Duration factor from the slider, 0.5 to 3 in steps of 0.05; 1 means unchanged, and Len
        /// only mentions it when it differs from 1.
        /// </summary>
        private float _stretch = 1f;
        /// <summary>
        /// Listening distance in metres along the view direction, set by the editor's slider (0 to
        /// 100); Where puts every sound the panel plays this far out, and 0 means at the ear point
        /// itself.
        /// </summary>
        private float _far;
        private List<Snd> _game;             // loaded by the game
        private List<Snd> _all;              // game + files + bank
        private List<Snd> _shown;
        /// <summary>
        /// The filter state that _shown was built for; setting it to null, as Rebuild does, makes
        /// the next Shown call filter again.
        /// </summary>
        private string _shownKey;
        /// <summary>
        /// What the current frame draws: null means no editor. Clicks change _nextPick instead, and
        /// Body copies that value here during the layout pass.
        /// </summary>
        private SoundPanel.Snd _pick;
        private SoundPanel.Snd _nextPick;
        private List<Snd> _list;             // _shown, captured for the frame being drawn
        /// <summary>
        /// Visible row range, computed only in the layout pass and reused by the later passes of
        /// the same frame, so every pass draws the same rows.
        /// </summary>
        private int _first;
        private int _last;

        // The bank editor for the picked sound. Pitch and range of 0 leave the
        // sound's own values.
        private string _editName = "";
        private string _editTokens = "";
        /// <summary>
        /// Name pattern for the desk's mute button; it is trimmed and passed to Audio.Mute only
        /// when it is not empty.
        /// </summary>
        private string _mute = "sfx_footstep*";
        /// <summary>
        /// Mirrors of the AudioBank.Entry fields: Pick fills them and Edited reads them back.
        /// _voice is the level of the desk's voice mix, and Reset sets it back to 1.
        /// </summary>
        private float _vol = 1f, _voice = 1f, _pitch, _range;
        private bool _flat, _wet;
        private bool _showDesk;              // the pult, hidden until asked for
        /// <summary>
        /// Staged value of the desk toggle; Body copies it into _showDesk in the layout pass.
        /// </summary>
        private bool _desk;
        /// <summary>
        /// Exact sound names, compared with the default case-sensitive string comparer.
        /// </summary>
        private readonly HashSet<string> _chosen = new HashSet<string>();
        /// <summary>
        /// Each pair holds a sound and the specific variant clip that was drawn for it, so the
        /// reversed play uses that same clip once its recording exists.
        /// </summary>
        private readonly List<KeyValuePair<Snd, AudioClip>> _backWaiting = new List<KeyValuePair<Snd, AudioClip>>();

        /// <summary>
        /// The chosen list lives in a subfolder of the BepInEx config folder.
        /// </summary>
        private static string ChosenFile =>
            Path.Combine(Path.Combine(Paths.ConfigPath, "RavenWatch"), "sounds_chosen.txt");

        /// <summary>
        /// Read only once; after this the set in memory is the source, and each change is written
        /// out by SaveChosen.
        /// </summary>
        private void Awake()
        {
            ReadChosen();
        }

        /// <summary>
        /// Stops what the panel started and puts the voice mix back, through Reset. Search, group,
        /// pick and lists are left alone, so the panel reopens as it was.
        /// </summary>
        internal void Closed()
        {
            Reset();
        }

        // ---- collecting ---------------------------------------------------

        private void Collect()
        {
            // Keyed by exact object name. Add skips a name that is already there, so a prefab
            // registered in the scene wins over a loaded asset of the same name.
            Dictionary<string, Snd> found = new Dictionary<string, Snd>();

            // Sounds that the game registered as prefabs.
            if (ZNetScene.instance != null)
            {
                // When the scene instance is absent, only the asset scan below contributes.
                foreach (GameObject g in ZNetScene.instance.m_prefabs)
                    Add(found, g);
            }

            // Sounds that live in the game's own asset bundles. Skip scene
            // objects and children: only loaded root assets count.
            foreach (GameObject g in Resources.FindObjectsOfTypeAll<GameObject>())
            {
                // Children are skipped, so each prefab counts once, by its root.
                if (g == null || g.transform.parent != null) continue;
                // An object that belongs to a loaded scene has a valid scene; assets that are
                // loaded but not placed in any scene do not.
                if (g.scene.IsValid()) continue;
                Add(found, g);
            }

            // Order here does not matter; Rebuild sorts _all.
            _game = new List<Snd>(found.Values);

            // The names of the game's sounds are written out for the bank.
            List<string> names = new List<string>();
            foreach (Snd s in _game) names.Add(s.Name);
            WriteList(names);

            Plugin plugin = Plugin.Instance;
            if (plugin != null) plugin.Log("Sound library: " + _game.Count + " sounds");
            // Rebuild runs after every Collect, so the refresh button also re-reads the folder and
            // the bank.
            Rebuild();
        }

        // Written only when there are sounds and game tracks to go with them.
        private static void WriteList(List<string> names)
        {
            // Both lists must be non-empty, otherwise nothing is written.
            List<string> tracks = Audio.GameTracks();
            if (names.Count > 0 && tracks.Count > 0) AudioBank.WriteGameList(names, tracks);
        }

        // When no game list has been written yet, it is made from the sounds
        // that are loaded right now.
        internal static void ListIfNone()
        {
            // Returns as soon as a game list exists, so this method only ever writes the first
            // one.
            if (AudioBank.GameListThere) return;
            List<string> names = new List<string>();
            foreach (GameObject g in RavenFx.AllLoaded())
            {
                if (IsSound(g)) names.Add(g.name);
            }
            WriteList(names);
        }

        // The game's own sounds: sfx_ objects with an AudioSource, not clones
        // and not network objects.
        private static bool IsSound(GameObject g)
        {
            if (g == null) return false;
            // Lowercased, so names such as "SFX_x" or "x(Clone)" also match the checks below.
            string n = g.name.ToLowerInvariant();
            // The AudioSource may sit on an inactive child, which the true argument includes.
            return n.StartsWith("sfx_") && !n.Contains("(clone)")
                && g.GetComponent<ZNetView>() == null
                && g.GetComponentInChildren<AudioSource>(true) != null;
        }

        private void Rebuild()
        {
            // Keyed by name, game sounds and files alike, so bank tokens can
            // find the sounds they are made of.
            Dictionary<string, Snd> byKey = new Dictionary<string, Snd>();
            // A file with the same name as a game sound replaces it in byKey, because the later
            // assignment wins, yet both stay in _all as separate rows.
            _all = new List<Snd>();

            // What the game has loaded, first and as it is.
            if (_game != null)
            {
                foreach (Snd s in _game)
                {
                    // Game Snd objects are reused from one rebuild to the next; without this
                    // reset, the bank names would pile up in InBank on every Rebuild.
                    s.InBank = null;
                    _all.Add(s);
                    byKey[s.Name] = s;
                }
            }

            // Files come straight from the folder, never from the bank's lines.
            foreach (string f in AudioBank.FilesThere())
            {
                // Files get no clips, prefab or length, so ◀ reports "no clip" for them, and a
                // bank entry made only of file tokens has no clips either.
                Snd snd = new Snd { Name = f, Lower = f.ToLowerInvariant(), Group = FilesGroup };
                _all.Add(snd);
                byKey[f] = snd;
            }

            // The bank's own sounds. Each takes its clips from the first token
            // that has some, and every token notes which entries use it.
            List<Snd> added = new List<Snd>();
            foreach (string name in AudioBank.Names())
            {
                Snd snd = new Snd { Name = name, Lower = name.ToLowerInvariant(), Group = BankGroup };
                // Tokens that name nothing in byKey are skipped. Example: an entry with tokens
                // "sfx_a sfx_b", where sfx_a has clips, takes sfx_a's Clips, Prefab, Variants and
                // Length; sfx_b only gets the entry's name added to its InBank.
                foreach (string tok in AudioBank.Find(name).Tokens)
                {
                    if (!byKey.TryGetValue(tok, out Snd part)) continue;
                    // With two entries that both use sfx_a, its InBank reads "first, second", in
                    // the order the bank lists the entries.
                    part.InBank = part.InBank == null ? name : part.InBank + ", " + name;
                    if (snd.Clips == null && part.Clips != null)
                    {
                        snd.Clips = part.Clips;
                        snd.Prefab = part.Prefab;
                        snd.Variants = part.Variants;
                        snd.Length = part.Length;
                    }
                }
                added.Add(snd);
            }
            _all.AddRange(added);

            // Ordinal compare of the lowercased names, so bank entries, files and game sounds
            // interleave alphabetically, and non-Latin names sort after Latin ones.
            _all.Sort((a, b) => string.CompareOrdinal(a.Lower, b.Lower));
            // The list now holds new objects, so the cached filter result must be rebuilt.
            _shownKey = null;

            // Keep the picked sound picked, on the new object.
            if (_nextPick != null)
                _nextPick = _all.Find(s => s.Name == _nextPick.Name);
        }

        private static void Add(Dictionary<string, Snd> found, GameObject g)
        {
            // This guard enforces "first object with a name wins" for Collect.
            if (g == null || found.ContainsKey(g.name) || !IsSound(g)) return;
            string n = g.name.ToLowerInvariant();
            AudioSource src = g.GetComponentInChildren<AudioSource>(true);
            Snd snd = new Snd { Name = g.name, Lower = n, Prefab = g };

            // ZSFX clips come first. Variants is the array length, empty entries included, and
            // Length is the longest non-empty clip.
            ZSFX zsfx = g.GetComponentInChildren<ZSFX>(true);
            if (zsfx != null && zsfx.m_audioClips != null && zsfx.m_audioClips.Length > 0)
            {
                snd.Variants = zsfx.m_audioClips.Length;
                snd.Clips = zsfx.m_audioClips;
                foreach (AudioClip c in zsfx.m_audioClips)
                {
                    if (c != null) snd.Length = Mathf.Max(snd.Length, c.length);
                }
            }
            else if (src.clip != null)
            {
                snd.Variants = 1;
                snd.Length = src.clip.length;
                snd.Clips = new[] { src.clip };
            }

            // The group is decided once, from the lowercased name.
            snd.Group = GroupOf(n);
            found[g.name] = snd;
        }

        private static bool Any(string s, params string[] words)
        {
            // Plain substring test, so a short word matches inside longer names.
            foreach (string w in words) if (s.Contains(w)) return true;
            return false;
        }

        /// <summary>
        /// The first list that contains a matching word decides the group, so the order of the
        /// checks settles names that match several lists.
        /// </summary>
        private static string GroupOf(string n)
        {
            if (Any(n, "raven", "crow", "bird", "gull", "seagal", "odin")) return "Ворони";
            if (Any(n, "eikthyr", "gd_king", "elder", "bonemass", "dragon", "moder", "goblinking", "yagluth", "seekerqueen", "queen", "fader", "boss")) return "Боси";
            if (Any(n, "staff", "magic", "spell", "eitr", "lightning", "frost", "fireball", "demister", "wisp", "guardian", "gp_", "shield_", "summon", "rune", "portal", "teleport", "mead", "potion")) return "Магія";
            // Example: "sfx_troll_hit" matches nothing in the raven, boss or magic lists, then
            // matches "hit" here, so it lands in this group and not under creatures, where "troll"
            // would put it.
            if (Any(n, "sword", "axe", "bow", "arrow", "club", "knife", "spear", "mace", "atgeir", "sledge", "crossbow", "hit", "swing", "blocked", "parry", "weapon", "pickaxe", "throw", "bomb")) return "Зброя";
            if (Any(n, "greydwarf", "troll", "skeleton", "draugr", "wolf", "deer", "boar", "neck", "blob", "leech", "serpent", "lox", "deathsquito", "fenring", "drake", "hatchling", "goblin", "fuling", "seeker", "gjall", "tick", "dverger", "charred", "morgen", "asksvin", "volture", "bat", "ghost", "wraith", "abomination", "surtling", "golem", "ulv", "cultist", "hare", "chicken", "hen", "fish", "bjorn", "bear", "unbjorn", "creature", "monster", "growl", "alert", "death", "idle")) return "Істоти";
            if (Any(n, "player", "eat", "drink", "jump", "land", "footstep", "step", "swim", "dodge", "equip", "unequip", "pickup", "dropped", "sleep", "rested", "hurt", "die", "emote", "level", "skill", "discover")) return "Гравець";
            if (Any(n, "build", "place", "wood", "stone", "door", "chest", "workbench", "forge", "smelter", "kiln", "cauldron", "repair", "destroy", "remove", "piece", "craft", "cart", "ship", "boat", "sail", "lock")) return "Будова";
            if (Any(n, "wind", "rain", "water", "wave", "thunder", "tree", "bush", "rock", "fire", "torch", "lava", "ice", "snow", "mist", "storm", "ambient", "ocean", "river", "mine", "ore", "dig", "geyser")) return "Довкілля";
            return "Інше";
        }

        private List<Snd> Shown()
        {
            // The chosen count is part of the key, so toggling a star refilters the list while
            // "chosen only" is on.
            string key = _search + "|" + _group + "|" + _chosenOnly + "|" + _chosen.Count;
            if (_shown != null && key == _shownKey) return _shown;
            _shownKey = key;
            _shown = new List<Snd>();
            if (_all == null) return _shown;
            // The search is trimmed and lowercased and then matched as a substring of Lower; an
            // empty search lets every sound through.
            string n = _search.Trim().ToLowerInvariant();
            foreach (Snd s in _all)
            {
                if (_group != "Усі" && s.Group != _group) continue;
                if (_chosenOnly && !_chosen.Contains(s.Name)) continue;
                if (n.Length > 0 && !s.Lower.Contains(n)) continue;
                _shown.Add(s);
            }
            return _shown;
        }

        private Vector3 Where()
        {
            Player p = Player.m_localPlayer;
            // Without a local player the point is the world origin.
            if (p == null) return Vector3.zero;
            // Ear point 1.6 m above the player's position. Example: with _far 10 and the camera
            // facing north, the sound is placed 10 m north of that point.
            Vector3 ear = p.transform.position + Vector3.up * 1.6f;
            Camera cam = Utils.GetMainCamera();
            Vector3 fwd = cam != null ? cam.transform.forward : p.transform.forward;
            return ear + fwd * _far;
        }

        // ---- playing ------------------------------------------------------

        // A bank entry is passed along so the sound that is heard — 3D place,
        // 2D, the world's wet — is the one the bank describes, not whatever the
        // file currently holds. Without one, the file decides, which is what a
        // token named by hand gets.
        private bool Hear(string name, AudioBank.Entry words)
        {
            // Nothing is played without a local player.
            if (Player.m_localPlayer == null) return false;
            // The name is tried as a sound first, carrying the stretch and the given entry; only
            // when that fails is it tried as a music track.
            if (Audio.Sound(name, Where(), new SoundAsk { Owner = "library", Stretch = _stretch, Try = words })) return true;
            // With no entry passed in, the bank's own entry for the name decides whether it counts
            // as a track.
            AudioBank.Entry track = words ?? AudioBank.Find(name);
            if (!AudioBank.IsTrack(track)) return false;

            // A track plays as music; with edited values the previous track is
            // faded out first.
            if (words != null) Audio.MusicOff("library", 0.2f);
            return Audio.Music("library", AudioLayer.Scene, name, 1f, 0f, 1f, true, 0f, words);
        }

        private void Play(Snd s)
        {
            // Passing null lets the bank's own data for the name decide how it sounds.
            if (!Hear(s.Name, null))
                _note = "Не грає: у цій грі такого нема.";
            else
            {
                // Example: Variants 3, _far 12.4 and stretch 1.5 give "▶ name ×1.5 (варіантів: 3,
                // …), за 12 м".
                _note = "▶ " + s.Name + Len() + (s.Variants > 1 ? " (варіантів: " + s.Variants + ", щоразу інший)" : "")
                    + (_far > 0f ? ", за " + Mathf.RoundToInt(_far) + " м" : "");
                // Every clip is handed to SoundBack.Prepare after a successful play, and PlayBack
                // later checks for the result with SoundBack.Made.
                if (s.Clips != null) foreach (AudioClip c in s.Clips) SoundBack.Prepare(c);
            }
        }

        private string Len()
        {
            // Example: a stretch of 1.25 shows "×1.25", and a stretch of 2 shows "×2.0".
            return Mathf.Approximately(_stretch, 1f) ? "" : " ×" + _stretch.ToString("0.0#");
        }

        // Silences everything this panel started: sounds, beds and music.
        private void StopAll()
        {
            // Stops sounds, beds and music only; mutes, the listening point and the mix are left
            // as they are. Reset goes further.
            Audio.StopSounds("library", null, 0.1f);
            Audio.BedOff("library", null, 0.3f);
            Audio.MusicOff("library", 0.5f);
            // Cleared so that a reverse copy finishing later does not start playing after the
            // silence.
            _backWaiting.Clear();
        }

        // Everything this panel started, stopped, and the voice mix put back.
        private void Reset()
        {
            // Waiting reversed plays are dropped first, so Update cannot start one after the end.
            _backWaiting.Clear();
            Audio.End("library", 0.3f, true);
            // Keeps the desk slider in step with the mix that End puts back.
            _voice = 1f;
        }

        private void PlayBack(Snd s)
        {
            if (s.Clips == null || s.Clips.Length == 0)
            {
                _note = "У цього звуку нема кліпу.";
                return;
            }

            // One variant at random; empty entries are skipped, up to eight tries.
            AudioClip clip = null;
            // Random draws until one is not null, at most eight. Example: with one good clip among
            // four, all eight draws miss with chance 0.75^8, about 0.10.
            for (int tries = 0; tries < 8 && clip == null; tries++)
                clip = s.Clips[UnityEngine.Random.Range(0, s.Clips.Length)];

            if (clip == null)
            {
                _note = "У цього звуку нема кліпу.";
                return;
            }

            // The variant number comes from the clip's first position in the array.
            string one = s.Variants > 1 ? " (варіант " + (Array.IndexOf(s.Clips, clip) + 1) + " із " + s.Variants + ")" : "";

            // If the reverse copy already exists, it plays at once.
            if (SoundBack.Made(clip))
            {
                if (!Back(s, clip)) { _note = "◀ " + s.Name + one + ": не вдалося записати."; return; }
                _note = "◀ " + s.Name + one + Len();
                return;
            }

            // Wait until the reverse recording is there; Update plays it then.
            SoundBack.Prepare(clip);
            _backWaiting.Add(new KeyValuePair<Snd, AudioClip>(s, clip));
            _note = "◀ " + s.Name + one + ": записую (" + clip.length.ToString("0.0") + " с тиші — так довго, як звучить сам звук), тоді зіграю навпаки…";
        }

        // Played with the AudioSource of the prefab that had it, so the reversed
        // sound keeps that source's settings.
        private bool Back(Snd s, AudioClip clip)
        {
            AudioClip back = SoundBack.Get(clip);
            Player p = Player.m_localPlayer;
            if (back == null || p == null) return false;
            // The first AudioSource of the prefab, including inactive ones. Files and bank rows
            // without a prefab pass null.
            AudioSource proto = s.Prefab != null ? s.Prefab.GetComponentInChildren<AudioSource>(true) : null;
            // With "skip quiet start" on, playback begins at the offset SoundBack.QuietStart
            // finds; otherwise it begins at 0.
            return SoundBack.PlayClip(back, proto, Where(), null, _stretch,
                _skipQuiet ? SoundBack.QuietStart(back) : 0f, 0f, 0f, "library");
        }

        // ---- chosen list --------------------------------------------------------

        private void ReadChosen()
        {
            _chosen.Clear();
            try
            {
                // A missing file leaves the set empty. ReadAllLines reads the whole file before
                // the loop, so a read error also leaves the set empty and is logged.
                if (!File.Exists(ChosenFile)) return;
                foreach (string l in File.ReadAllLines(ChosenFile, Encoding.UTF8))
                {
                    string t = l.Trim();
                    // Blank lines and lines starting with '#' are skipped, which includes the
                    // header that SaveChosen writes.
                    if (t.Length > 0 && !t.StartsWith("#")) _chosen.Add(t);
                }
            }
            catch (Exception e)
            {
                Plugin plugin = Plugin.Instance;
                if (plugin != null) plugin.Log("Chosen sounds could not be read: " + e.Message);
            }
        }

        private void SaveChosen()
        {
            try
            {
                // Ordinal sorting keeps the file in the same order for the same set; the header
                // line goes on top.
                List<string> lines = new List<string>(_chosen);
                lines.Sort(StringComparer.Ordinal);
                lines.Insert(0, "# Обрані звуки з бібліотеки (raven sounds). Одна назва на рядок.");
                // The folder is created first, since the file cannot be written into a folder that
                // does not exist.
                Directory.CreateDirectory(Path.GetDirectoryName(ChosenFile));
                // UTF-8 without a byte-order mark.
                File.WriteAllLines(ChosenFile, lines.ToArray(), new UTF8Encoding(false));
            }
            catch (Exception e)
            {
                // The change stays in memory even when it could not be written.
                _note = "Не зберіг: " + e.Message;
            }
        }

        // ---- bank editor ------------------------------------------------------

        private void Pick(Snd s)
        {
            // Staged; the editor opens or switches on the next layout pass.
            _nextPick = s;
            bool inBank = s.Group == BankGroup;
            // A sound that is not a bank entry gets a fresh entry whose only token is its own
            // name, and whose other values are the Entry type's initial ones.
            AudioBank.Entry words = inBank ? AudioBank.Find(s.Name) : new AudioBank.Entry { Tokens = new[] { s.Name } };
            _editName = inBank ? s.Name : Suggest(s.Name);
            _editTokens = string.Join(" ", words.Tokens);
            _vol = words.Vol;
            _pitch = words.Pitch;
            _range = words.Range;
            _flat = words.Flat;
            _wet = words.Wet;
        }

        // The sound's own name, sanitised: "raven_caw" for "sfx_raven_caw".
        private static string Suggest(string name)
        {
            // Example: "file:Caw 2.ogg" gives "Caw 2" after the prefix and extension are removed,
            // then "Caw_2"; any non-ASCII letter also becomes '_'.
            string rest = name.StartsWith("sfx_") ? name.Substring(4) :
                          name.StartsWith("file:") ? Path.GetFileNameWithoutExtension(name.Substring(5)) : name;
            StringBuilder sb = new StringBuilder();
            foreach (char c in rest)
                sb.Append((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_' ? c : '_');
            return sb.ToString();
        }

        private AudioBank.Entry Edited()
        {
            return new AudioBank.Entry
            {
                Tokens = _editTokens.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries),
                Vol = _vol, Pitch = _pitch, Range = _range, Flat = _flat, Wet = _wet
            };
        }

        private static float Row(string title, float v, float min, float max, float step)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(title, GUILayout.Width(150f));
            // Snaps the value to the step. Example: step 0.05 and a raw 0.87 give round(17.4) =
            // 17, which is 0.85.
            v = Mathf.Round(GUILayout.HorizontalSlider(v, min, max) / step) * step;
            GUILayout.EndHorizontal();
            return v;
        }

        private void Editor()
        {
            // Decides the save button's label and whether removing is allowed.
            bool inBank = _pick.Group == BankGroup;
            GUILayout.BeginHorizontal();
            GUILayout.Label("Назва:", GUILayout.Width(52f));
            _editName = GUILayout.TextField(_editName ?? "");
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label("Грає:", GUILayout.Width(52f));
            _editTokens = GUILayout.TextField(_editTokens ?? "");
            GUILayout.EndHorizontal();
            _vol = Row("Гучність " + _vol.ToString("0.00"), _vol, 0f, 2f, 0.05f);
            _pitch = Row("Тон " + (_pitch > 0f ? _pitch.ToString("0.00") : "свій"), _pitch, 0f, 2f, 0.05f);
            _range = Row("Дальність " + (_range > 0f ? Mathf.RoundToInt(_range) + " м" : "своя"), _range, 0f, 200f, 5f);
            // This slider lives in the editor but sets the distance for every sound the panel
            // plays.
            _far = Row("Слухати за " + Mathf.RoundToInt(_far) + " м", _far, 0f, 100f, 1f);
            GUILayout.BeginHorizontal();
            _flat = GUILayout.Toggle(_flat, " 2d (без місця, у вухах)", GUILayout.Width(190f));
            _wet = GUILayout.Toggle(_wet, " wet (як звук світу)", GUILayout.Width(170f));
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            // Plays under the name in the edit field, or the picked sound's name when that field
            // is empty, with the edited values, without saving anything.
            if (GUILayout.Button("▶ Слухати")) _note = Hear(_editName.Length > 0 ? _editName : _pick.Name, Edited())
                ? "▶ з цими значеннями (ще не збережено)" : "Не грає: такого звуку нема.";
            // While GUI.enabled is false, the buttons are greyed out and ignore clicks; it is set
            // back to true before the close button.
            GUI.enabled = AudioBank.CanWrite;
            if (GUILayout.Button(inBank ? "Зберегти" : "Новий звук")) Save();
            GUI.enabled = AudioBank.CanWrite && inBank;
            if (GUILayout.Button("Видалити", GUILayout.Width(90f))) Remove();
            GUI.enabled = true;
            // Closing only clears the staged pick; the editor disappears on the next layout pass.
            if (GUILayout.Button("Закрити", GUILayout.Width(80f))) _nextPick = null;
            GUILayout.EndHorizontal();

            // A music command is shown when the edited entry counts as a track and no token
            // contains "sfx_"; otherwise a sound command is shown.
            string call = AudioBank.IsTrack(Edited()) && !_editTokens.Contains("sfx_")
                ? "music " + _editName + " 3" : "sound " + _editName + " player";
            GUILayout.BeginHorizontal();
            // The return value is dropped, so typing in this box never changes what gets copied.
            GUILayout.TextField(call);
            if (GUILayout.Button("Копіювати", GUILayout.Width(100f)))
            {
                GUIUtility.systemCopyBuffer = call;
                _note = "Скопійовано: " + call;
            }
            GUILayout.EndHorizontal();
        }

        private void Save()
        {
            string name = (_editName ?? "").Trim();
            // AudioBank.Save returns an error message, or null when the entry was saved.
            string err = AudioBank.Save(name, Edited());
            if (err != null) { _note = err; return; }
            _note = "Записано в каталог: " + name;
            Rebuild();
            // Picking the saved entry again after Rebuild makes the editor treat it as a bank
            // entry, so saving overwrites and removing is enabled.
            Snd s = _all.Find(x => x.Name == name && x.Group == BankGroup);
            if (s != null) _nextPick = s;
        }

        private void Remove()
        {
            string name = _pick.Name;
            // Removes by the picked row's name, not by the text in the name field.
            string err = AudioBank.Remove(name);
            if (err != null) { _note = err; return; }
            _note = "Прибрано з каталогу: " + name;
            _nextPick = null;
            Rebuild();
        }

        // ---- desk -------------------------------------------------------------

        private void Desk()
        {
            GUILayout.BeginHorizontal();
            GUI.enabled = _pick != null;
            // The button is disabled without a pick, and the condition checks for one again.
            if (GUILayout.Button("▶ Фон із вибраного") && _pick != null)
            {
                AudioBank.Entry edit = Edited();
                // At distance 0 the bed plays flat, with no place in the world; otherwise it is
                // placed at Where. The edited values ride along in the request.
                bool ok = Audio.Bed("library", _pick.Name, 1f, 1.5f,
                    new SoundAsk { Owner = "library", Flat = _far <= 0, Try = edit }, Where());
                _note = ok ? "Фон: " + _pick.Name + (_far > 0 ? ", за " + Mathf.RoundToInt(_far) + " м" : "")
                    : "Фоном не грає: такого нема.";
            }
            GUI.enabled = true;
            if (GUILayout.Button("■ Фони", GUILayout.Width(80f))) Audio.BedOff("library", null, 1f);
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.Label("Заглушити:", GUILayout.Width(86f));
            _mute = GUILayout.TextField(_mute ?? "");
            if (GUILayout.Button("Глушити", GUILayout.Width(80f)) && _mute.Trim().Length > 0) Audio.Mute("library", _mute.Trim());
            if (GUILayout.Button("Повернути", GUILayout.Width(90f))) Audio.Unmute("library", null);
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.Label("Чути від:", GUILayout.Width(86f));
            if (GUILayout.Button("гравця")) Audio.Ear("library", false, 0.5f);
            if (GUILayout.Button("камери")) Audio.Ear("library", true, 0.5f);
            GUILayout.EndHorizontal();

            // Applied as the slider is moved.
            float was = _voice;
            // Audio.Mix is called only on a frame where the slider actually moved, not on every
            // frame.
            _voice = Row("Голос воронів " + _voice.ToString("0.00"), _voice, 0f, 1f, 0.05f);
            if (_voice != was) Audio.Mix("library", AudioMix.Voice, _voice, 0.2f);

            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Скинути все")) { Reset(); _note = "Усе відпущено."; }
            if (GUILayout.Button("Що звучить")) _note = Audio.Report();
            GUILayout.EndHorizontal();
        }

        // ---- drawing ----------------------------------------------------------

        private void Update()
        {
            // A sound that was waiting for its reverse copy plays once it is
            // there. The others stay in the list until theirs is made.
            for (int i = _backWaiting.Count - 1; i >= 0; i--)
            {
                Snd s = _backWaiting[i].Key;
                AudioClip clip = _backWaiting[i].Value;
                if (!SoundBack.Made(clip)) continue;
                _backWaiting.RemoveAt(i);
                // Each finished item overwrites the note, so only the last one to finish is shown.
                _note = Back(s, clip) ? "◀ " + s.Name + ": навпаки (записано, далі грає одразу)." : "◀ " + s.Name + ": не вдалося записати.";
            }
        }

        internal void Body(float height)
        {
            // The styles are built on first draw, because GUI.skin can only be read while the GUI
            // is being drawn.
            if (_row == null)
            {
                _row = new GUIStyle(GUI.skin.label);
                _row.fontSize = 13;
                _row.wordWrap = false;
                _row.clipping = TextClipping.Clip;
                _used = new GUIStyle(_row);
                _used.normal.textColor = new Color(0.55f, 0.85f, 1f);
                _used.fontSize = 11;
                _star = new GUIStyle(GUI.skin.button);
                _star.fontSize = 14;
                _picked = new GUIStyle(_row);
                _picked.normal.textColor = new Color(1f, 0.83f, 0.3f);
            }
            // Collected automatically only on the first draw; after that, only the refresh button
            // collects again.
            if (_game == null) Collect();

            // The immediate-mode GUI runs Body once for the layout pass and again for later
            // events; GUILayout needs every pass to emit the same controls.
            bool lay = Event.current.type == EventType.Layout;
            if (lay)
            {
                // Applied only in the layout pass, so the layout and the paint
                // pass of one frame see the same panels.
                _pick = _nextPick;
                _showDesk = _desk;
            }

            GUILayout.BeginHorizontal();
            GUILayout.Label("Пошук:", GUILayout.Width(52f));
            _search = GUILayout.TextField(_search ?? "");
            if (GUILayout.Button("×", GUILayout.Width(RowH))) _search = "";
            GUILayout.EndHorizontal();
            for (int row = 0; row < 2; row++)
            {
                GUILayout.BeginHorizontal();
                // Row 0 draws indices 0 to 5 and row 1 draws indices 6 to 11.
                for (int i = row * 6; i < Mathf.Min(Groups.Length, row * 6 + 6); i++)
                {
                    // Only a true result is assigned, so clicking the active group leaves it
                    // active.
                    if (GUILayout.Toggle(_group == Groups[i], Groups[i], "Button")) _group = Groups[i];
                }
                GUILayout.EndHorizontal();
            }
            GUILayout.BeginHorizontal();
            _chosenOnly = GUILayout.Toggle(_chosenOnly, " лише обрані ★ (" + _chosen.Count + ")", "Button");
            if (GUILayout.Button("■ Тиша", GUILayout.Width(80f)))
            {
                StopAll();
                _note = "Тиша.";
            }
            if (GUILayout.Button("Оновити список", GUILayout.Width(120f))) Collect();
            _desk = GUILayout.Toggle(_desk, "Пульт", "Button", GUILayout.Width(64f));
            // The folder button is only active when the bank can be written.
            GUI.enabled = AudioBank.CanWrite;
            if (GUILayout.Button("Тека", GUILayout.Width(52f)))
                Application.OpenURL(new Uri(AudioBank.WhereFiles).AbsoluteUri);
            GUI.enabled = true;
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.Label("Тривалість ×" + _stretch.ToString("0.00"), GUILayout.Width(120f));
            // Snapped to twentieths. Example: a raw 1.337 gives round(26.74) / 20 = 1.35.
            _stretch = Mathf.Round(GUILayout.HorizontalSlider(_stretch, 0.5f, 3f) * 20f) / 20f;
            if (GUILayout.Button("1×", GUILayout.Width(34f))) _stretch = 1f;
            _skipQuiet = GUILayout.Toggle(_skipQuiet, " ◀ без тихого початку", GUILayout.Width(170f));
            GUILayout.EndHorizontal();

            // One filter pass per frame: the layout pass asks for the row count
            // and the geometry, the paint pass only what is on screen.
            if (lay || _list == null) _list = Shown();
            List<Snd> items = _list;
            int heard = Audio.Heard("library");
            GUILayout.Label("Звуків: " + items.Count + (_all != null && items.Count != _all.Count ? " із " + _all.Count : "")
                + (heard > 0 ? " · грає: " + heard : "") + "   (клік по назві: налаштувати)");

            // The height minus 300 for the fixed controls, minus the editor and desk heights when
            // they are shown, and never less than 104 (four rows). Example: 700 with the editor
            // open gives 188.
            float listH = Mathf.Max(104f, height - 300f - (_pick != null ? EditorH : 0f) - (_showDesk ? DeskH : 0f));
            _scroll = GUILayout.BeginScrollView(_scroll, GUILayout.Height(listH));

            // The table is drawn by hand, only the rows in view; the rows above
            // and below are stood in for by empty space.
            if (lay)
            {
                // Two rows of margin above the view and four extra rows in total. Example: scroll
                // y 530 gives floor(20.4) − 2 = 18; listH 188 gives ceil(7.2) + 4 = 12 more, so
                // the last index is 30, capped at the count.
                _first = Mathf.Max(0, Mathf.FloorToInt(_scroll.y / RowH) - 2);
                _last = Mathf.Min(items.Count, _first + Mathf.CeilToInt(listH / RowH) + 4);
            }
            // Clamped so that an index from the layout pass can never run past the list's end.
            int first = Mathf.Min(_first, items.Count);
            int last = Mathf.Min(_last, items.Count);
            // The empty space gives the scroll view its full height, so the scroll position keeps
            // matching row indices.
            GUILayout.Space(first * RowH); // the rows above the visible ones

            for (int i = first; i < last; i++)
            {
                Snd s = items[i];
                // Reserves one full-width row in the layout; the buttons are then placed inside it
                // at absolute positions.
                Rect r = GUILayoutUtility.GetRect(10f, RowH, GUILayout.ExpandWidth(true));
                float x = r.x;
                float y = r.y + 2f;
                const float h = RowH - 4f;

                if (GUI.Button(new Rect(x, y, 30f, h), "▶")) Play(s);
                x += 32f;
                if (GUI.Button(new Rect(x, y, 30f, h), "◀")) PlayBack(s);
                x += 34f;
                bool chosen = _chosen.Contains(s.Name);
                // Tints the star gold or grey; the colour is set back to white afterwards so that
                // the controls after it are not tinted.
                GUI.color = chosen ? new Color(1f, 0.83f, 0.3f) : new Color(0.6f, 0.6f, 0.6f);
                if (GUI.Button(new Rect(x, y, 30f, h), chosen ? "★" : "☆", _star))
                {
                    if (chosen) _chosen.Remove(s.Name); else _chosen.Add(s.Name);
                    // Written at once on every toggle.
                    SaveChosen();
                }
                GUI.color = Color.white;
                x += 36f;
                // Example: Length 1.234 with 3 variants shows "1.2 с ×3".
                string len = s.Length > 0f ? s.Length.ToString("0.0") + " с" : "";
                if (s.Variants > 1) len += " ×" + s.Variants;
                if (GUI.Button(new Rect(x, r.y + 3f, 210f, h), s.Name, s == _pick ? _picked : _row)) Pick(s);
                x += 214f;
                GUI.Label(new Rect(x, r.y + 3f, 62f, h), len, _row);
                x += 64f;
                // Sounds that a bank entry uses list those entries; any other sound shows its
                // group.
                bool inBanker = s.InBank != null;
                GUI.Label(new Rect(x, r.y + 3f, Mathf.Max(20f, r.xMax - x), h),
                    inBanker ? "у каталозі: " + s.InBank : s.Group, inBanker ? _used : _row);
            }

            // Space for the rows below the view.
            GUILayout.Space(Mathf.Max(0, items.Count - last) * RowH);
            GUILayout.EndScrollView();

            // Both panels follow _pick and _showDesk as they were set in this frame's layout pass.
            if (_pick != null) Editor();
            if (_showDesk) Desk();

            GUILayout.Label(_note);
        }

        /// <summary>
        /// One row of the table. Game sounds keep the same objects across rebuilds; file and bank
        /// rows are created anew on each Rebuild.
        /// </summary>
        private sealed class Snd
        {
            public string Name;
            /// <summary>
            /// Used for sorting, searching and grouping.
            /// </summary>
            public string Lower;
            public string Group;
            public GameObject Prefab;
            /// <summary>
            /// Number of clips, counting empty ZSFX entries; 0 when the sound has none.
            /// </summary>
            public int Variants;
            public AudioClip[] Clips;
            /// <summary>
            /// Seconds of the longest clip; 0 when there is none.
            /// </summary>
            public float Length;
            public string InBank; // the bank entries this sound's tokens are part of
        }
    }
}
