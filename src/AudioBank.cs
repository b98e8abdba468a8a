using System;
using System.Collections;
using System.Globalization;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using HarmonyLib;
using Splatform;
using UnityEngine;
using UnityEngine.Networking;

namespace WeldaVex
{
    // ── The sound tab.
    //
    // Each line of the sound files is one name followed by its tokens:
    //
    //   name       a track of the game's music, or the sounds of a game prefab
    //              (its ZSFX, else its AudioSources that have a clip);
    //   game:…     a track of the game's music only;
    //   file:…     an ogg, mp3 or wav lying in the sound folder next to the
    //              story files or next to the mod (file:uh.wav);
    //   prefab/kind  the effect list of that kind on one of the prefab's
    //              components (for an item, on its shared data).
    //
    //   vol= pitch= range= 2d wet — how it is modified.
    //
    // The first playable token is the one used. A token not found is looked
    // for again after RetryEvery seconds. Save and Remove write the lines back;
    // the words in Reserved can never be taken as a name.
    internal static class AudioBank
    {
        internal const string Kind = "sounds";

        // how a shot takes reverb: its own / by distance / none at all
        internal const int RoomOwn = 0;
        internal const int RoomByDistance = 1;
        internal const int RoomNone = 2;

        // a file above this size is kept compressed
        private const long LongFile = 1048576L;

        internal sealed class Entry
        {
            public string[] Tokens = new string[0];
            public float Vol = 1f;
            public float Pitch;
            public float Range;
            public bool Flat;
            public bool Wet;
            // the line back the way it is read: what the editor shows and writes
            internal string Words()
            {
                StringBuilder line = new StringBuilder(string.Join(" ", Tokens));
                // Vol is written only when it differs from 1 by more than 0.001, and pitch and
                // range only when above zero, so a line read back gives the same Entry.
                if (Mathf.Abs(Vol - 1f) > 0.001f) line.Append(" vol=").Append(N(Vol));
                if (Pitch > 0f) line.Append(" pitch=").Append(N(Pitch));
                if (Range > 0f) line.Append(" range=").Append(N(Range));
                if (Flat) line.Append(" 2d");
                if (Wet) line.Append(" wet");
                return line.ToString();
            }
        }

        internal sealed class Shot
        {
            public AudioClip[] Clips;
            public AudioSource Like;
            public float MinVol;
            public float MaxVol;
            public float MinPitch;
            public float MaxPitch;
            public float FadeIn;
            public float FadeOut;
            public float MinDelay;
            public float MaxDelay;
            public float MinPan;
            public float MaxPan;
            public float ReverbAt;
            public bool RandomPan;
            public int Room;
            /// <summary>
            /// -1 means the sound is not faded out on its own after it starts.
            /// </summary>
            public float FadeAfter = -1f;
        }

        private static string N(float v) { return v.ToString("0.##", CultureInfo.InvariantCulture); }

        private static Dictionary<string, Entry> _all;
        private static readonly Dictionary<string, List<Shot>> Shots = new Dictionary<string, List<Shot>>();
        private static readonly Dictionary<string, float> Missing = new Dictionary<string, float>();
        // how long a token that was not found is left alone before the next look
        internal static float RetryEvery = 30f;
        private static readonly Dictionary<string, FileClip> Files = new Dictionary<string, FileClip>();
        private static readonly HashSet<string> Told = new HashSet<string>();
        private static readonly string[] Reserved = new[] { "off", "game", "stop", "all" };

        private sealed class FileClip
        {
            public AudioClip Clip;
            public bool Done;
        }

        // The sound files are read again when the cards are — «Перечитати»,
        // Reload: added, deleted or changed, take effect with it.
        internal static void Again()
        {
            // Reread first, then Unload, so the cached shots, misses and clips of tokens that may
            // have changed are dropped together with the lines.
            Reread();
            Unload();
        }

        private static void Reread()
        {
            _all = null;
            Told.Clear();
        }

        internal static void LogOnce(string key, string text)
        {
            if (Told.Add(key) && Plugin.Instance != null) Plugin.Instance.Log("Audio: " + text);
        }

        private static Dictionary<string, Entry> All()
        {
            // Built lazily on first use and kept until Reread clears it; every line with fewer
            // than two words (a name with no tokens) is skipped.
            if (_all != null) return _all;
            _all = new Dictionary<string, Entry>();
            foreach (KeyValuePair<string, string> file in StoryFiles.All(Kind, null, false))
                foreach (KeyValuePair<int, string> line in StoryFiles.Lines(file.Value))
                {
                    // The first word is the name, the rest are tokens or options; a word with '='
                    // that is not a known option is logged and dropped, never kept as a token.
                    string[] words = line.Value.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length < 2) continue;
                    Entry entry = new Entry();
                    List<string> got = new List<string>();
                    for (int i = 1; i < words.Length; i++)
                    {
                        string w = words[i];
                        if (w == "2d") entry.Flat = true;
                        else if (w == "wet") entry.Wet = true;
                        else if (w.StartsWith("vol=", StringComparison.Ordinal)) entry.Vol = Errands.F(w.Substring(4), 1f);
                        else if (w.StartsWith("pitch=", StringComparison.Ordinal)) entry.Pitch = Errands.F(w.Substring(6), 0f);
                        else if (w.StartsWith("range=", StringComparison.Ordinal)) entry.Range = Errands.F(w.Substring(6), 0f);
                        else if (w.IndexOf('=') >= 0)
                            LogOnce("option " + words[0] + w, "«" + words[0] + "»: no option «" + w + "» (vol= pitch= range= 2d wet): left out");
                        else got.Add(w);
                    }
                    entry.Tokens = got.ToArray();
                    // A name written twice keeps the later line, in the order StoryFiles.All
                    // yields the files, and is logged once.
                    if (_all.ContainsKey(words[0]))
                        LogOnce("twice " + words[0], "«" + words[0] + "» is written twice in the sound files: the last one counts");
                    _all[words[0]] = entry;
                }
            return _all;
        }

        internal static IEnumerable<string> Names() { return All().Keys; }
        internal static bool Has(string name) { return !string.IsNullOrEmpty(name) && All().ContainsKey(name); }
        internal static Entry Find(string name)
        {
            Entry entry;
            if (All().TryGetValue(name, out entry)) return entry;
            // An unknown name is not an error: it is tried as a single token, so a bare game track
            // or prefab name plays without a line of its own.
            return new Entry { Tokens = new[] { name } };
        }

        internal static bool IsTrack(string name) { return IsTrack(Find(name)); }
        internal static bool IsTrack(Entry e)
        {
            foreach (string token in e.Tokens)
                if (token.StartsWith("file:", StringComparison.Ordinal) || Audio.GameTrack(GameName(token)) != null) return true;
            return false;
        }

        // does the sound still sound while the card says go on to the next one?
        internal static bool IsLoop(Entry e)
        {
            foreach (string token in e.Tokens)
                // a file counts even while it is still being read
                if (token.StartsWith("file:", StringComparison.Ordinal)
                    || Audio.GameTrack(GameName(token)) != null
                    || (!token.StartsWith("game:", StringComparison.Ordinal) && TokenShots(token) != null)) return true;
            return false;
        }

        private static string GameName(string token)
        {
            return token.StartsWith("game:", StringComparison.Ordinal) ? token.Substring(5) : token;
        }

        // The clip of the first playable token (a game track: one of its clips
        // at random). -1: no token is playable; 0: a file is still reading — ask again.
        internal static int Clip(Entry e, out AudioClip clip, out float vol)
        {
            clip = null;
            vol = e.Vol;
            foreach (string token in e.Tokens)
            {
                if (token.StartsWith("file:", StringComparison.Ordinal))
                {
                    FileClip f = Load(token.Substring(5), true);
                    // A file token stops the search even while loading: returning 0 keeps a later
                    // token from playing first and then being swapped.
                    if (!f.Done) return 0;
                    if (f.Clip == null) continue;
                    clip = f.Clip;
                    return 1;
                }
                MusicMan.NamedMusic track = Audio.GameTrack(GameName(token));
                if (track != null)
                {
                    // With several clips per track one is picked each time; Random.Range with ints
                    // excludes the upper bound, so the index stays within the array.
                    clip = track.m_clips[UnityEngine.Random.Range(0, track.m_clips.Length)];
                    // The track's own volume scales the entry's, e.g. vol=0.5 on a track at 0.8
                    // gives 0.4.
                    vol *= track.m_volume;
                    return 1;
                }
                List<Shot> shots = token.StartsWith("game:", StringComparison.Ordinal) ? null : TokenShots(token);
                if (shots != null)
                    foreach (Shot shot in shots)
                    {
                        // The first shot with any clip is taken: its first listed clip, else the
                        // clip of its AudioSource.
                        AudioClip any = shot.Clips != null && shot.Clips.Length > 0 ? shot.Clips[0]
                            : (shot.Like != null ? shot.Like.clip : null);
                        if (any == null) continue;
                        clip = any;
                        // A MaxVol of zero or less is treated as unset and leaves the volume as it
                        // is.
                        if (shot.MaxVol > 0f) vol *= shot.MaxVol;
                        return 1;
                    }
            }
            return -1;
        }

        // The shots of the first playable token; null with loading set means a
        // file is still being read — ask again.
        internal static List<Shot> ShotsOf(Entry e, out bool loading)
        {
            loading = false;
            foreach (string token in e.Tokens)
            {
                if (token.StartsWith("file:", StringComparison.Ordinal))
                {
                    FileClip f = Load(token.Substring(5), false);
                    if (!f.Done) { loading = true; return null; }
                    if (f.Clip == null) continue;
                    List<Shot> one = new List<Shot>();
                    // A file played as a shot has no source to copy, so only its clip and distance
                    // reverb are set.
                    one.Add(new Shot { Clips = new[] { f.Clip }, Room = RoomByDistance });
                    return one;
                }
                if (!token.StartsWith("game:", StringComparison.Ordinal))
                {
                    List<Shot> shots = TokenShots(token);
                    if (shots != null) return shots;
                }
            }
            return null;
        }

        private static List<Shot> TokenShots(string token)
        {
            List<Shot> cached;
            if (Shots.TryGetValue(token, out cached))
            {
                bool whole = true;
                // A cached list is kept only while every shot still has its AudioSource; a
                // destroyed Unity object compares equal to null.
                foreach (Shot shot in cached) if (shot.Like == null) whole = false;
                if (whole) return cached;
                // a source went away (e.g. a scene change): read it again
                Shots.Remove(token);
            }
            float retry;
            // A miss is remembered until RetryEvery seconds of unscaled time have passed, so a
            // paused game still counts time.
            if (Missing.TryGetValue(token, out retry) && Time.unscaledTime < retry) return null;
            // «prefab/kind» is an effect list of a ZNetScene prefab; any other
            // name is a prefab whose own sounds are taken
            List<Shot> made = token.IndexOf('/') > 0 ? OfOwner(token) : OfPrefab(RavenFx.Prefab(token));
            // An empty list counts as a miss as well, so it is never cached as found.
            if (made == null || made.Count == 0) { Missing[token] = Time.unscaledTime + RetryEvery; return null; }
            Missing.Remove(token);
            Shots[token] = made;
            return made;
        }

        private static Shot Of(ZSFX z)
        {
            return new Shot
            {
                Clips = z.m_audioClips, Like = z.GetComponent<AudioSource>(),
                MinVol = z.m_minVol, MaxVol = z.m_maxVol, MinPitch = z.m_minPitch, MaxPitch = z.m_maxPitch,
                FadeIn = z.m_fadeInDuration, FadeOut = z.m_fadeOutDuration,
                // -1: no fade-out on awake
                FadeAfter = z.m_fadeOutOnAwake ? z.m_fadeOutDelay : -1f,
                MinDelay = z.m_minDelay, MaxDelay = z.m_maxDelay,
                RandomPan = z.m_randomPan, MinPan = z.m_minPan, MaxPan = z.m_maxPan,
                Room = z.m_distanceReverb ? RoomByDistance : RoomNone,
                ReverbAt = z.m_useCustomReverbDistance ? z.m_customReverbDistance : 0f
            };
        }

        // every ZSFX of a prefab, clipless ones included; without any, its
        // AudioSources that have a clip. A networked prefab is not taken.
        private static List<Shot> OfPrefab(GameObject prefab)
        {
            // Networked prefabs are refused here, so a lookup never goes through one.
            if (prefab == null || prefab.GetComponent<ZNetView>() != null) return null;
            List<Shot> shots = new List<Shot>();
            foreach (ZSFX z in prefab.GetComponentsInChildren<ZSFX>(true)) shots.Add(Of(z));
            if (shots.Count == 0)
                foreach (AudioSource a in prefab.GetComponentsInChildren<AudioSource>(true))
                    if (a.clip != null) shots.Add(new Shot { Like = a, MinVol = a.volume, MaxVol = a.volume, MinPitch = a.pitch, MaxPitch = a.pitch });
            return shots;
        }

        // «prefab/kind»: the first component of the prefab that has an effect
        // list of that kind with sounds in it
        private static List<Shot> OfOwner(string what)
        {
            int slash = what.IndexOf('/');
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(what.Substring(0, slash)) : null;
            if (prefab == null) return null;
            string kind = what.Substring(slash + 1);
            foreach (Component c in prefab.GetComponents<Component>())
            {
                if (c == null) continue;
                ItemDrop drop = c as ItemDrop;
                // an item's effect lists are on its shared data
                object part = drop != null ? (object)drop.m_itemData.m_shared : c;
                List<Shot> made = OfList(part, kind);
                if (made != null) return made;
            }
            return null;
        }

        // one sound slot of a thing: an EffectList reached by field name, in
        // one of the spellings the game uses
        private static List<Shot> OfList(object owner, string kind)
        {
            // The four spellings are tried in order and the first with enabled sounds wins, e.g.
            // kind "hit" tries m_hitSound, m_hitEffects, m_hitedEffects, m_hitEffect.
            string[] names = new[] { "m_" + kind + "Sound", "m_" + kind + "Effects", "m_" + kind + "edEffects", "m_" + kind + "Effect" };
            foreach (string name in names)
            {
                FieldInfo field = owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                EffectList effects = field != null ? field.GetValue(owner) as EffectList : null;
                if (effects == null || effects.m_effectPrefabs == null) continue;
                List<Shot> made = new List<Shot>();
                foreach (EffectList.EffectData data in effects.m_effectPrefabs)
                {
                    if (!data.m_enabled || data.m_prefab == null) continue;
                    List<Shot> some = OfPrefab(data.m_prefab);
                    if (some != null) made.AddRange(some);
                }
                if (made.Count > 0) return made;
            }
            return null;
        }

        // ── files next to the cards
        // starts reading every file token of the name ahead of its use
        internal static void Prepare(string name, bool longOne)
        {
            foreach (string token in Find(name).Tokens)
                if (token.StartsWith("file:", StringComparison.Ordinal)) Load(token.Substring(5), longOne);
        }

        // each file is read once and kept until Unload
        private static FileClip Load(string file, bool longOne)
        {
            FileClip found;
            // The entry is stored before reading starts, so a second call while it loads gets the
            // same not-yet-done object instead of starting a second read.
            if (Files.TryGetValue(file, out found)) return found;
            FileClip made = new FileClip();
            Files[file] = made;
            // where it lies: Source/sounds, then sounds next to the mod
            string where = Locate(file);
            // A missing file is marked done with no clip, so callers move on to the next token
            // instead of waiting.
            if (where == null) { made.Done = true; LogOnce("file " + file, "no file «" + file + "» (assets/story/sounds, plugins/sounds)"); return made; }
            string uri;
            try
            {
                uri = new Uri(where).AbsoluteUri;
                // a big file is kept compressed
                longOne |= new FileInfo(where).Length > LongFile;
            }
            catch (Exception e) { made.Done = true; LogOnce("file " + file, "«" + where + "»: " + e.Message); return made; }
            Audio.Host(Read(made, where, uri, longOne));
            return made;
        }

        // the sound files sit next to the cards (Source live, Source/sounds), the
        // mod's own bundle copy is the other place (plugins/sounds); a name is one
        // file name, never a path into the mod
        private static string Locate(string file)
        {
            // Anything other than a bare file name (empty, or with a folder part) is refused, so a
            // token can never reach outside the two folders.
            if (file.Length == 0 || file != Path.GetFileName(file)) return null;
            List<string> folders = new List<string>();
            if (StoryFiles.Source != null) folders.Add(Path.Combine(StoryFiles.Source, Kind));
            string mod = Path.GetDirectoryName(typeof(AudioBank).Assembly.Location);
            if (!string.IsNullOrEmpty(mod)) folders.Add(Path.Combine(mod, Kind));
            foreach (string folder in folders)
            {
                string at = Path.Combine(folder, file);
                if (File.Exists(at)) return at;
            }
            return null;
        }

        private static AudioType TypeOf(string path)
        {
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".mp3": return AudioType.MPEG;
                case ".wav": return AudioType.WAV;
                // Any extension other than mp3 or wav is read as Ogg Vorbis.
                default: return AudioType.OGGVORBIS;
            }
        }

        private static IEnumerator Read(FileClip f, string path, string uri, bool longOne)
        {
            using (UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(uri, TypeOf(path)))
            {
                DownloadHandlerAudioClip handler = (DownloadHandlerAudioClip)request.downloadHandler;
                handler.compressed = longOne;
                yield return request.SendWebRequest();
                if (request.result != UnityWebRequest.Result.Success) LogOnce("file " + path, "«" + path + "» could not be read: " + request.error);
                else
                {
                    f.Clip = handler.audioClip;
                    if (f.Clip != null) f.Clip.name = Path.GetFileNameWithoutExtension(path);
                }
                // Done is set even on failure, so waiters see a finished load with a null clip.
                f.Done = true;
                // a clip whose file was unloaded while it was read belongs to nobody now
                if (f.Clip != null && !Files.ContainsValue(f)) { UnityEngine.Object.Destroy(f.Clip); f.Clip = null; }
            }
        }

        // drops the read files and everything looked up so far
        internal static void Unload()
        {
            foreach (FileClip f in Files.Values) if (f.Clip != null) UnityEngine.Object.Destroy(f.Clip);
            Files.Clear();
            Shots.Clear();
            Missing.Clear();
        }

        // ── writing the sound files
        private static string Folder()
        {
            return StoryFiles.Source != null ? Path.Combine(StoryFiles.Source, Kind) : null;
        }

        internal static bool CanWrite { get { return Folder() != null; } }

        internal static string WhereFiles { get { return Folder(); } }

        // every sound file lying in the two folders, as a «file:» token
        internal static List<string> FilesThere()
        {
            List<string> found = new List<string>();
            List<string> folders = new List<string>();
            if (Folder() != null) folders.Add(Folder());
            string mod = Path.GetDirectoryName(typeof(AudioBank).Assembly.Location);
            if (!string.IsNullOrEmpty(mod)) folders.Add(Path.Combine(mod, Kind));
            foreach (string folder in folders)
            {
                if (!Directory.Exists(folder)) continue;
                foreach (string path in Directory.GetFiles(folder))
                {
                    string ext = Path.GetExtension(path).ToLowerInvariant();
                    string token = "file:" + Path.GetFileName(path);
                    // A name found in the story folder hides the same name in the mod folder,
                    // matching the order Locate looks in.
                    if ((ext == ".ogg" || ext == ".wav" || ext == ".mp3") && !found.Contains(token)) found.Add(token);
                }
            }
            return found;
        }

        // null when written, else why not
        internal static string Save(string name, Entry e)
        {
            string why = NameWhy(name);
            if (why != null) return why;
            if (e.Tokens.Length == 0) return "Нема що грати: напиши хоч один звук.";
            foreach (string token in e.Tokens)
                if (token.IndexOf('=') >= 0 || token.IndexOf('#') >= 0) return "«" + token + "» не може бути звуком.";
            return Rewrite(name, name + " " + e.Words());
        }

        internal static string Remove(string name) { return Rewrite(name, null); }

        private static string NameWhy(string name)
        {
            if (string.IsNullOrEmpty(name)) return "Дай звуку назву.";
            foreach (char c in name)
                if ((c < 'a' || c > 'z') && (c < 'A' || c > 'Z') && (c < '0' || c > '9') && c != '_')
                    return "У назві лише латинські літери, цифри й «_».";
            // Names are checked against the word list case-sensitively, but sfx_ in any case is
            // refused.
            if (name.StartsWith("sfx_", StringComparison.OrdinalIgnoreCase)) return "Назва на «sfx_» затулила б звук гри: дай іншу.";
            if (Array.IndexOf(Reserved, name) >= 0) return "«" + name + "» — слово сцени, дай іншу назву.";
            return null;
        }

        // replaces (or with a null line removes) the name's line where it is
        // written, keeping its comment; a new name goes to the end of story.txt
        private static string Rewrite(string name, string line)
        {
            string folder = Folder();
            if (folder == null || !Directory.Exists(folder)) return "Писати можна лише там, де лежить тека assets/story/sounds.";
            try
            {
                string[] files = Directory.GetFiles(folder, "*.txt");
                // Files are searched in ordinal order, so when a name is in several files the
                // first by name is the one rewritten or removed.
                Array.Sort(files, StringComparer.Ordinal);
                foreach (string path in files)
                {
                    string text = File.ReadAllText(path, Encoding.UTF8);
                    // The file's own line ending is kept; the \r is stripped before splitting so
                    // only \n divides lines.
                    string eol = text.Contains("\r\n") ? "\r\n" : "\n";
                    List<string> lines = new List<string>(text.Replace("\r", "").Split('\n'));
                    for (int i = 0; i < lines.Count; i++)
                    {
                        string words = StoryWords(lines[i]);
                        if (words.Length == 0 || words[0] == '#') continue;
                        // Only the first line with the name is changed; a duplicate later in the
                        // files is left as it is.
                        if (words.Split(new[] { ' ', '\t' }, 2)[0] != name) continue;
                        if (line == null) lines.RemoveAt(i);
                        else
                        {
                            // A trailing comment is kept after two spaces; a '#' not preceded by a
                            // space is taken as part of the line.
                            int comment = lines[i].IndexOf(" #", StringComparison.Ordinal);
                            lines[i] = comment >= 0 ? line + "  " + lines[i].Substring(comment).TrimStart() : line;
                        }
                        File.WriteAllText(path, string.Join(eol, lines.ToArray()), new UTF8Encoding(false));
                        // Reread after writing, so the next lookup reads the changed lines.
                        Reread();
                        return null;
                    }
                }
                if (line == null) return "У файлах нема «" + name + "».";
                string story = Path.Combine(folder, "story.txt");
                string old = File.Exists(story) ? File.ReadAllText(story, Encoding.UTF8) : "";
                string end = old.Contains("\r\n") ? "\r\n" : "\n";
                // A newline is added first when story.txt does not end with one, so the new line
                // never joins the last.
                File.WriteAllText(story, old + (old.Length > 0 && !old.EndsWith("\n", StringComparison.Ordinal) ? end : "") + line + end, new UTF8Encoding(false));
                Reread();
                return null;
            }
            catch (Exception e)
            {
                LogOnce("write " + e.Message, "the sound files could not be written: " + e.Message);
                return "Не записав: " + e.Message;
            }
        }

        private static string StoryWords(string raw) { return StoryFiles.Bare(raw); }

        // the list of the game's sound names kept for the story checker
        private static string GameListFile()
        {
            string folder = Folder();
            return folder != null ? Path.GetFullPath(Path.Combine(folder, "../../../tools/game_sounds.txt")) : null;
        }

        internal static bool GameListThere
        {
            get
            {
                string path = GameListFile();
                // With no story folder there is nothing to write, so the list counts as present.
                return path == null || File.Exists(path);
            }
        }

        internal static void WriteGameList(IEnumerable<string> sounds, IEnumerable<string> tracks)
        {
            string path = GameListFile();
            if (path == null || !Directory.Exists(Path.GetDirectoryName(path))) return;
            try
            {
                List<string> lines = new List<string>();
                foreach (string sound in sounds) lines.Add("sfx " + sound);
                foreach (string track in tracks) lines.Add("track " + track);
                // Sorted so the file changes only when the names do.
                lines.Sort(StringComparer.Ordinal);
                File.WriteAllText(path, "# written by the game (the sound tab): what storycheck holds the sound names to\n" + string.Join("\n", lines.ToArray()) + "\n", new UTF8Encoding(false));
            }
            catch (Exception e)
            {
                LogOnce("list " + e.Message, "tools/game_sounds.txt could not be written: " + e.Message);
            }
        }
    }
}
