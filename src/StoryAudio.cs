/*
 * Turns space-split script words into calls on Audio under one of three owners: "scene" for scene
 * steps, "panel" for panel lines and "air" for lines heard from other players, so each owner's
 * changes stay apart. Do is the shared dispatcher for music, bed, mix, mute, unmute and ear, while
 * sound steps go through SoundStep. A trailing "all" is stripped by Bare, the rest runs locally,
 * and the line is then forwarded over the routed RPC. Heard parses incoming lines, drops its own
 * session's, and replays them as "air". Two static flags remember what a scene sent, so SceneEnd
 * sends "end" only when other players have something to stop. Steps must run to register the step
 * kinds, and RegisterRpcs needs ZRoutedRpc.instance to exist.
 */
using System;
using System.Globalization;
using UnityEngine;

// Звуки й музика з бібліотеки (AudioBank): сцени, панелі та мережа ходять ОДНИМ шляхом (Do);
// кожен план (scene/panel/air) — свій власник в Audio: власні кроки не зачіпають чужих.
namespace WeldaVex
{
    internal static class StoryAudio
    {
        // -------- RPC --------

        private const string Rpc = "RavenWatch_Audio";

        internal static void RegisterRpcs()
        {
            // Any exception from parsing or playing a received line is caught and logged here, so
            // a bad line does not escape the RPC callback.
            ZRoutedRpc.instance.Register<string>(Rpc, (from, line) =>
            {
                if (from == ZDOMan.GetSessionID())
                {
                    return; // свої рядки стріляє сцена локально (Step/SceneEnd)
                }
                try
                {
                    Heard(line);
                }
                catch (Exception e)
                {
                    Story.Log("audio: " + e.Message);
                }
            });
        }

        /// <summary>
        /// Parses with the invariant culture so "0.5" reads the same whatever the player's locale;
        /// unparsable text gives def, e.g. F("x", 1) is 1.
        /// </summary>
        private static float F(string s, float def)
        {
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : def;
        }

        /// <summary>
        /// An option's value is the word right after its keyword: ["bed","rain","vol","0.3"] with
        /// "vol" gives 0.3, while a missing keyword or a keyword in the last position gives def.
        /// </summary>
        private static float After(string[] w, string word, float def)
        {
            int i = Array.IndexOf(w, word);
            return i >= 0 && i + 1 < w.Length ? F(w[i + 1], def) : def;
        }

        private static bool Has(string[] w, string word)
        {
            return Array.IndexOf(w, word) >= 0;
        }

        // Перше число від from, оминаючи значення опцій; не знайшли — def
        private static float Fade(string[] w, int from, float def)
        {
            // Example: w = ["music","theme","vol","0.5","3"] from index 2 skips "vol" together
            // with "0.5", then reads 3; "90" would clamp to 60. Non-numeric words such as "once"
            // or a place name are simply passed over.
            for (int i = from; i < w.Length; i++)
            {
                if (w[i] == "keep" || w[i] == "vol" || w[i] == "range" || w[i] == "pitch")
                {
                    i++; // значення опції — не «с»
                    continue;
                }
                if (float.TryParse(w[i], NumberStyles.Float, CultureInfo.InvariantCulture, out float f))
                {
                    return Mathf.Clamp(f, 0, 60);
                }
            }
            return def;
        }

        /// <summary>
        /// Any word other than ambient, music or voice, including "world" or a misspelling, maps to
        /// World; lines arriving over the network reach here without the mix Check.
        /// </summary>
        private static AudioMix MixOf(string word)
        {
            switch (word)
            {
                case "ambient":
                    return AudioMix.Ambient;
                case "music":
                    return AudioMix.Music;
                case "voice":
                    return AudioMix.Voice;
                default:
                    return AudioMix.World; // sfx
            }
        }

        // ОДИН шлях для трьох планів (scene/panel/air): кожен — свій власник в Audio.
        internal static void Do(string owner, string[] w, bool setup)
        {
            // Every command needs a second word; shorter lines do nothing.
            if (w.Length < 2)
            {
                return;
            }
            // In setup mode every change is instant with fade 0; otherwise the fade defaults to
            // Audio.MusicFade.
            float defT = setup ? 0f : Audio.MusicFade;

            switch (w[0])
            {
                case "music":
                    // Only "game" goes to MusicOff; "off" instead reaches Audio.Music with a null
                    // name.
                    if (w[1] == "game")
                    {
                        Audio.MusicOff(owner, setup ? 0 : Fade(w, 2, Audio.MusicFade));
                    }
                    else
                    {
                        // "music theme 2 keep 30" gives fade 2, volume 1, keep 30; volume is
                        // clamped to 0..1 and keep to 0..600. A false result means the name was
                        // not found.
                        bool hit = Audio.Music(owner, AudioLayer.Scene, w[1] == "off" ? null : w[1],
                            setup ? 0 : Fade(w, 2, defT),
                            0f,
                            Mathf.Clamp01(After(w, "vol", 1)), Has(w, "once"),
                            Mathf.Clamp(After(w, "keep", 0), 0, 600));
                        if (!hit)
                        {
                            Note("music: нема такої музики «" + w[1] + "»");
                        }
                    }
                    break;

                case "bed":
                    if (w[1] == "off")
                    {
                        // "bed off rain 2" stops the named bed with fade 2; "bed off 2" passes a
                        // null name with fade 2, because a number or "all" in the third slot is
                        // not treated as a name.
                        Audio.BedOff(owner, w.Length > 2 && !IsNum(w[2]) && w[2] != "all" ? w[2] : null,
                            setup ? 0 : Fade(w, 2, defT));
                    }
                    else if (!BedNow(owner, w, setup ? 0 : Fade(w, 2, defT)))
                    {
                        Note("bed: нема такого звуку «" + w[1] + "»");
                    }
                    break;

                case "mix":
                    if (w[1] == "reset")
                    {
                        // Reset puts all four mix groups back to 1 with one shared fade.
                        foreach (AudioMix m in new[] { AudioMix.World, AudioMix.Ambient, AudioMix.Music, AudioMix.Voice })
                        {
                            Audio.Mix(owner, m, 1, setup ? 0 : Fade(w, 2, defT));
                        }
                    }
                    else
                    {
                        // "mix music 0.4 2" sets level 0.4 with fade 2; the fade scan starts at
                        // index 3 so the level is not read as the fade. The level itself is not
                        // clamped here.
                        Audio.Mix(owner, MixOf(w[1]), w.Length > 2 ? F(w[2], 1) : 1, setup ? 0 : Fade(w, 3, defT));
                    }
                    break;

                case "mute":
                    Audio.Mute(owner, w[1]);
                    break;

                case "unmute":
                    // "all" becomes a null pattern; mute passes its pattern unchanged.
                    Audio.Unmute(owner, w[1] == "all" ? null : w[1]);
                    break;

                case "ear":
                    // Only "camera" gives true; "player" or any other word gives false. The
                    // default fade here is 1, not MusicFade.
                    Audio.Ear(owner, w[1] == "camera", setup ? 0 : Fade(w, 2, 1));
                    break;
            }
        }

        // bed НАЗВА [місце] [с] [vol V] [range R] [pitch P] [2d] [wet] [follow] — без місця звук 2D.
        private static bool BedNow(string owner, string[] w, float fade)
        {
            float vol = Mathf.Clamp01(After(w, "vol", 1));
            Player lp = Player.m_localPlayer;
            string place = BedPlaceOf(w);
            Vector3 where = Vector3.zero;
            // A place is used only if there is both a place word and a local player; "player"
            // keeps the head-height spot, while other names go to StoryWhere.Find, and a failed
            // lookup clears place so the bed plays flat.
            if (place != null && lp != null)
            {
                where = lp.transform.position + Vector3.up * 1.4f;
                if (place != "player" && !StoryWhere.Find(place, out where))
                {
                    Note("bed: нема місця «" + place + "» — грає без місця");
                    place = null;
                }
            }
            else
            {
                place = null;
            }
            // The sound is flat whenever no place survived or "2d" is given; Follow is resolved
            // only for a surviving place plus "follow". Range and pitch default to 0.
            var ask = new SoundAsk
            {
                Range = Mathf.Max(0, After(w, "range", 0)), Pitch = Mathf.Max(0, After(w, "pitch", 0)),
                Flat = place == null || Has(w, "2d"), Wet = Has(w, "wet"), Owner = owner,
                Follow = place != null && Has(w, "follow") ? StoryScenes.FollowOf(place) : null
            };
            return Audio.Bed(owner, w[1], vol, fade, ask, where);
        }

        // bed НАЗВА [місце] [с] …: місце — слово, що НЕ є число й НЕ опція; «2d»/«wet»/«follow» —
        // опції (а не місця), «all» — мережевий шлюз
        internal static string BedPlaceOf(string[] w)
        {
            // "bed rain camp 3" gives "camp"; "bed rain 3" and "bed rain vol 0.5" give null. "all"
            // is in BedWords so the network marker is never taken as a place.
            if (w.Length < 3 || w[1] == "off" || IsNum(w[2]) || Array.IndexOf(BedWords, w[2]) >= 0)
            {
                return null;
            }
            return w[2];
        }

        private static bool IsNum(string s)
        {
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out _);
        }

        private static void Heard(string line)
        {
            var zn = ZNet.instance;
            // Received lines are ignored on a dedicated server or when ZNet or AudioMan is
            // missing.
            if (zn == null || zn.IsDedicated() || AudioMan.instance == null)
            {
                return;
            }
            string[] w = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0)
            {
                return;
            }
            if (w[0] == "end")
            {
                // A received "end" fades the "air" owner with BrokenFade or EndFade depending on
                // the second word.
                bool broke = w.Length > 1 && w[1] == "broken"; // сцену обірвано
                Audio.End("air", broke ? Audio.BrokenFade : Audio.EndFade, broke);
                return;
            }
            // «stop X S» — в ефірі затихає лише назване; «all» — усі звуки
            if (w[0] == "stop" && w.Length > 2)
            {
                Audio.StopSounds("air", w[1] != "all" ? w[1] : null, Mathf.Clamp(F(w[2], .5f), 0, 60));
                return;
            }
            // «snd NAME x y z vol range pitch wet [місце]» — звук сцени іншого гравця;
            // далеко від гравця — не чути.
            if (w[0] == "snd")
            {
                Player lp = Player.m_localPlayer;
                // "snd" needs at least nine words (name, x, y, z, volume, range, pitch, wet flag);
                // an optional tenth names the place to follow. Sounds farther than
                // StoryScenes.Seen from the local player are dropped.
                if (lp == null || w.Length < 9)
                {
                    return;
                }
                var where = new Vector3(F(w[2], 0), F(w[3], 0), F(w[4], 0));
                if (Vector3.Distance(lp.transform.position, where) > StoryScenes.Seen)
                {
                    return;
                }
                Audio.Sound(w[1], where, new SoundAsk
                {
                    Volume = Mathf.Clamp(F(w[5], 1), 0, 2), Range = Mathf.Max(0, F(w[6], 0)),
                    Pitch = Mathf.Clamp(F(w[7], 0), 0, 4), Wet = w[8] == "1", Owner = "air",
                    Follow = w.Length > 9 ? StoryScenes.FollowOf(w[9]) : null
                });
                return;
            }
            // "ear" is not in this list, so received ear lines are ignored. Each accepted line
            // first calls AirLease with AirTerm, then runs under the "air" owner.
            if (w.Length > 1 && (w[0] == "music" || w[0] == "bed" || w[0] == "mix"
                                 || w[0] == "mute" || w[0] == "unmute"))
            {
                Audio.AirLease(AirTerm);
                Do("air", w, false); // ефір — свій власник: чуже не чіпає
            }
        }

        private static void Send(string line)
        {
            // Without a routed RPC instance the line is not sent; receivers drop copies from their
            // own session.
            if (ZRoutedRpc.instance != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, line);
            }
        }

        // «all» наприкінці — мережевий шлюз, не опція кроку: знімаємо перед розбором.
        // Без «all» — масив як був.
        private static string[] Bare(string[] w, out bool all)
        {
            // Assumes at least one word. ["music","theme","2","all"] becomes ["music","theme","2"]
            // with all true; without "all" the same array object comes back.
            all = w[w.Length - 1] == "all";
            if (!all)
            {
                return w;
            }
            var r = new string[w.Length - 1];
            Array.Copy(w, r, r.Length);
            return r;
        }

        // Крок сцени: з «all» наприкінці рядок іде й іншим гравцям (крім ear).
        private static void Step(Player p, StoryScenes.Step st)
        {
            bool all;
            string[] w = Bare(st.W, out all);
            Do("scene", w, false);
            // Ear steps are never forwarded. Setting _sentAll makes SceneEnd tell other players to
            // end their "air" sounds.
            if (all && w[0] != "ear")
            {
                Send(string.Join(" ", w));
                _sentAll = true;
            }
        }

        /// <summary>
        /// Setup strips "all" and plays with zero fades, and never sends anything to other players.
        /// </summary>
        private static void SetupStep(Player p, StoryScenes.Step st) { bool all; Do("scene", Bare(st.W, out all), true); }

        // sound НАЗВА [місце] …: місце — третє слово, якщо воно не опція; «stop» місця не має
        internal static string PlaceOf(string[] w)
        {
            // "sound horn gate vol 2" gives "gate"; "sound horn vol 2" gives null because "vol" is
            // in SoundWords.
            if (w.Length < 3 || w[1] == "stop" || Array.IndexOf(SoundWords, w[2]) >= 0)
            {
                return null;
            }
            return w[2];
        }

        private static void SoundStep(Player p, StoryScenes.Step st)
        {
            string[] w = st.W;
            StoryScenes.SceneDef cur = StoryScenes.Current;
            if (w[1] == "stop")
            {
                // With no name, everything under "scene" stops with fade .5. The stop is forwarded
                // only after this scene sent a sound, and always in the three-word form that Heard
                // requires.
                string onlyStop = w.Length > 2 ? w[2] : "all";
                float fade = w.Length > 3 ? Mathf.Clamp(F(w[3], .5f), 0, 60) : .5f;
                Audio.StopSounds("scene", onlyStop != "all" ? onlyStop : null, fade);
                if (_sentSound)
                {
                    Send("stop " + onlyStop + " " + N(fade)); // чуючим — те саме, в ефірі
                }
                return;
            }
            // Starts at head height above the player; a failed place lookup resets to that spot
            // and clears where, so Follow below gets null.
            Vector3 pos = p.transform.position + Vector3.up * 1.4f;
            string where = PlaceOf(w);
            if (where != null && where != "player" && !StoryWhere.Find(where, out pos))
            {
                Note("sound: нема місця «" + where + "» — грає біля гравця");
                pos = p.transform.position + Vector3.up * 1.4f;
                where = null;
            }
            var ask = new SoundAsk
            {
                Volume = Mathf.Clamp(After(w, "vol", 1), 0, 2), Range = Mathf.Max(0, After(w, "range", 0)),
                Pitch = Mathf.Max(0, After(w, "pitch", 0)), Flat = Has(w, "2d"), Wet = Has(w, "wet"),
                Owner = "scene", Follow = Has(w, "follow") ? StoryScenes.FollowOf(where) : null
            };
            if (!Audio.Sound(w[1], pos, ask))
            {
                Note("sound: «" + w[1] + "» — нема такого звуку в грі");
                return;
            }
            // A sound is kept local when flat by option, flat in its bank entry, or when the
            // current scene is Alone; otherwise _sentSound marks that receivers have scene sounds.
            if (ask.Flat || AudioBank.Find(w[1]).Flat || cur != null && cur.Alone)
            {
                return; // 2D-звук або сцена наодинці — лише для себе
            }
            _sentSound = true;
            // The fields follow the order Heard reads them: pos (10.123, 5, -3.5), volume 1, no
            // range, pitch or wet gives "snd horn 10.12 5 -3.5 1 0 0 0". The place is appended
            // only when following a named place.
            Send("snd " + w[1] + " " + N(pos.x) + " " + N(pos.y) + " " + N(pos.z) + " "
                 + N(ask.Volume) + " " + N(ask.Range) + " " + N(ask.Pitch) + " " + (ask.Wet ? "1" : "0")
                 + (ask.Follow != null && where != null && where != "player" ? " " + where : ""));
        }

        /// <summary>
        /// "0.##" with the invariant culture keeps at most two decimals and uses a dot: 0.5 gives
        /// "0.5", 2 gives "2".
        /// </summary>
        private static string N(float v) { return v.ToString("0.##", CultureInfo.InvariantCulture); }

        internal static void Steps()
        {
            // The helper registers a step that is never busy and has no Check; only unmute uses
            // it.
            Action<string, int, string> global = (word, min, usage) => StoryScenes.Register(word,
                new StoryScenes.StepKind(StoryScenes.StepSeen.Own)
                {
                    Min = min, Usage = usage,
                    Begin = Step, Setup = SetupStep, Busy = (p, st) => false
                });
            StoryScenes.Register("music", new StoryScenes.StepKind(StoryScenes.StepSeen.Own)
            {
                Min = 1, Usage = "music <назва> [с] [once] [keep N] [vol V] [wait] [all] · music off|game [с] [all]",
                Begin = Step, Setup = SetupStep,
                Busy = (p, st) => Has(st.W, "wait") && Audio.MusicWaiting
            });
            StoryScenes.Register("bed", new StoryScenes.StepKind(StoryScenes.StepSeen.Own)
            {
                PlaceOf = BedPlaceOf, Min = 1,
                Usage = "bed <назва> [місце|player|npc.x|bird] [с] [vol V] [range R] [pitch P] [2d] [wet] [follow] [all] · bed off [назва] [с] [all]",
                Begin = Step, Setup = SetupStep, Busy = (p, st) => false
            });
            StoryScenes.Register("mix", new StoryScenes.StepKind(StoryScenes.StepSeen.Own)
            {
                Min = 1, Usage = "mix world|ambient|music|voice <0..1> [с] [all] · mix reset [с] [all]",
                Begin = Step, Setup = SetupStep, Busy = (p, st) => false,
                Check = st =>
                    Array.IndexOf(new[] { "world", "ambient", "music", "voice", "reset" }, st.W[1]) >= 0
                        ? (st.W[1] == "reset" || st.W.Length >= 3 && IsNum(st.W[2]) ? null : "mix " + st.W[1] + ": скільки? 0..1")
                        : "mix: невідоме «" + st.W[1] + "»"
            });
            StoryScenes.Register("mute", new StoryScenes.StepKind(StoryScenes.StepSeen.Own)
            {
                Min = 1, Usage = "mute <шаблон: a, a*, *a, *a*> [all]",
                Begin = Step, Setup = SetupStep, Busy = (p, st) => false,
                Check = st => st.W[1].Trim('*').IndexOf('*') >= 0
                    ? "mute: зірочка лише на краях (a, a*, *a, *a*)" : null
            });
            global("unmute", 1, "unmute <шаблон>|all [all]");
            StoryScenes.Register("ear", new StoryScenes.StepKind(StoryScenes.StepSeen.Own)
            {
                Min = 1, Usage = "ear camera|player [с]",
                Begin = Step, Setup = SetupStep, Busy = (p, st) => false,
                Check = st => st.W[1] != "camera" && st.W[1] != "player" ? "ear camera|player" : null
            });
            // Sound is Shared and has no Setup; with "wait", and not a stop, it stays busy while
            // that sound still plays under the "scene" owner.
            StoryScenes.Register("sound", new StoryScenes.StepKind(StoryScenes.StepSeen.Shared)
            {
                PlaceOf = PlaceOf, Min = 1,
                Usage = "sound <назва|sfx_…> [місце|player|npc.x|bird] [vol V] [range R] [pitch P] [2d] [wet] [follow] [wait] · sound stop <назва>|all [с]",
                Begin = SoundStep,
                Busy = (p, st) => Has(st.W, "wait") && st.W[1] != "stop" && Audio.SoundOn("scene", st.W[1])
            });
        }

        private static void Note(string s)
        {
            StoryScenes.Note(s);
        }

        internal static void Prepare(StoryScenes.SceneDef s)
        {
            // Each named music, bed or sound is prepared ahead; the flag is true for music and
            // bed, false for sound.
            foreach (StoryScenes.Step st in s.Steps)
            {
                if (st.W.Length > 1 && (st.W[0] == "music" || st.W[0] == "bed" || st.W[0] == "sound"))
                {
                    AudioBank.Prepare(st.W[1], st.W[0] != "sound");
                }
            }
        }

        // Завершення сцени: свій план стишає й гасить сам (Audio.End); іншим гравцям — рядок «end».
        internal static void SceneEnd(bool broken)
        {
            Audio.End("scene", broken ? Audio.BrokenFade : Audio.EndFade, broken);
            // Sends "end" if any "all" line went out, or "end broken" on a broken end after a
            // forwarded sound; a normal end after only sounds sends nothing. Both flags reset for
            // the next scene.
            if (_sentAll || (broken && _sentSound))
            {
                Send(broken ? "end broken" : "end");
            }
            _sentAll = false;
            _sentSound = false;
        }

        // Рядок панелі: свій план; з all — ще й іншим гравцям.
        internal static void Panel(string line, bool all)
        {
            // Panel lines need two words, run under "panel", and are forwarded unchanged,
            // including any trailing words.
            string[] w = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length < 2)
            {
                return;
            }
            Do("panel", w, false); // свій план панелі
            if (all)
            {
                Send(line);
            }
        }

        internal static void PanelEnd(bool all)
        {
            // Ends the panel owner with a fixed fade of 1 and the broken flag; other players get
            // "end broken", which ends their "air" owner.
            Audio.End("panel", 1f, true);
            if (all)
            {
                Send("end broken");
            }
        }

        internal static void PanelSound(string name)
        {
            Player lp = Player.m_localPlayer;
            if (lp != null)
            {
                // Plays at head height with a default request apart from the owner; nothing
                // happens without a local player, and it is never forwarded.
                Audio.Sound(name, lp.transform.position + Vector3.up * 1.4f, new SoundAsk { Owner = "panel" });
            }
        }

        /// <summary>
        /// Passed to Audio.AirLease for each accepted network line.
        /// </summary>
        internal static float AirTerm = 600; // стеля ефірної гри
        private static bool _sentAll;        // сцена слала рядки з «all»

        /// <summary>
        /// Option words that are never places; "wait" appears only for sound and "all" only for
        /// bed.
        /// </summary>
        private static readonly string[] SoundWords = { "vol", "range", "pitch", "2d", "wet", "follow", "wait" };

        private static readonly string[] BedWords = { "vol", "range", "pitch", "2d", "wet", "follow", "all" };

        private static bool _sentSound; // сцена слала звуки іншим гравцям
    }
}
