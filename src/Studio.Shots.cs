/*
 * Runs studio commands and the capture jobs behind them. Run splits a command line, takes out the
 * "slow=" setting and picks either an immediate action, whose answer is logged at once, or a
 * coroutine job. It then steps that job itself, catching errors at each step, and afterwards puts
 * back the time scale and clears _busy. Burst grabs screen frames into one tiled sheet, and Shot
 * renders the shoulder raven through a camera rig. TestState records the world keys, the player's
 * RavenWatch entries, his inventory, his raven ownership and his position, then restores them in
 * Back and lists what it had to undo.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace WeldaVex
{
    internal static partial class Studio
    {
        /// <summary>
        /// A per-body record: its readonly maps and list exist from construction so they are never
        /// null, and its string fields start empty rather than null.
        /// </summary>
        class Body
        {
            public string Who;
            public Character C;
            public Transform Head, FootL;
            public bool Seen;
            public int Swaps;
            public float OffScreen, OnScreen, Blocked;
            public float SizeSum, SizeN;
            public BodyCheck Pose;
            public Rig Cams;
            public Texture2D[] Sheets;
            public int Cols, Rows;
            public int Shot;
            public readonly Dictionary<Renderer, int> Mats = new Dictionary<Renderer, int>();
            public readonly Dictionary<Renderer, int> Changed = new Dictionary<Renderer, int>();
            public string SwapStep = "";
            public string ClipWas = "";
            public float JoltShotAt = -9f;
            public float IdleShotAt = -99f;
            public readonly List<float> ShotAt = new List<float>();
            public float MomentWas;
            public int Dropped;
        }

        // What a test may change, taken before it and put back after it: the story's world keys, the
        // player's own saved entries, his bag, which ravens he owned, and where he stood.
        sealed class TestState
        {
            readonly string _story;
            readonly Vector3 _at;
            readonly Quaternion _turn;
            readonly bool _hadHugin;
            readonly bool _hadMunin;
            readonly List<string> _keys = new List<string>();
            readonly Dictionary<string, string> _ours = new Dictionary<string, string>();
            readonly ZPackage _bag = new ZPackage();
            internal readonly List<string> Changed = new List<string>();

            /// <summary>
            /// Story keys are matched by prefix or by name. "rws_..." counts at once; for any other
            /// key, only the part before the first space is looked up in every Loc's StoryKeys, so
            /// a key like "foo 12" is matched as "foo".
            /// </summary>
            static bool Ours(string k)
            {
                if (k.StartsWith("rws_")) { return true; }
                string name = Name(k);
                foreach (Loc loc in Locs.All)
                {
                    if (Array.IndexOf(loc.StoryKeys, name) >= 0) { return true; }
                }
                return false;
            }

            /// <summary>
            /// Takes the snapshot at construction, so it must be built before the test starts
            /// changing anything. The global keys are kept whole, with any value after the space,
            /// so Back can set them again exactly.
            /// </summary>
            internal TestState(Player p)
            {
                foreach (string k in ZoneSystem.instance.GetGlobalKeys())
                {
                    if (Ours(k)) { _keys.Add(k); }
                }
                // TryGetValue leaves _story null when the entry is absent, and Back uses that null
                // to mean "remove the entry".
                p.m_customData.TryGetValue("RavenWatch_story", out _story);
                foreach (KeyValuePair<string, string> e in p.m_customData)
                {
                    if (e.Key.StartsWith("RavenWatch_", StringComparison.Ordinal)) { _ours[e.Key] = e.Value; }
                }
                // The inventory is serialized into a package, and Back later compares it byte for
                // byte with a fresh save.
                p.GetInventory().Save(_bag);
                _hadHugin = Trial.HadKind(p, false);
                _hadMunin = Trial.HadKind(p, true);
                _at = ((Component)p).transform.position;
                _turn = ((Component)p).transform.rotation;
            }

            /// <summary>
            /// Cuts a key at its first space: "foo 12" gives "foo", while a key with no space comes
            /// back unchanged.
            /// </summary>
            static string Name(string k)
            {
                int space = k.IndexOf(' ');
                return space >= 0 ? k.Substring(0, space) : k;
            }

            /// <summary>
            /// Restores the world keys first, and this happens even when there is no player.
            /// Everything after the null check needs the player, and the steps after it are listed
            /// in Changed.
            /// </summary>
            internal void Back(Player p)
            {
                HashSet<string> had = new HashSet<string>(_keys);
                // The key list is copied before the loop because RemoveGlobalKey changes the live
                // set. A new key is removed by its name part, and the snapshot then sets every
                // saved key back with its old value.
                foreach (string k in new List<string>(ZoneSystem.instance.GetGlobalKeys()))
                {
                    if (Ours(k) && !had.Contains(k)) { ZoneSystem.instance.RemoveGlobalKey(Name(k)); }
                }
                foreach (string k in _keys) { ZoneSystem.instance.SetGlobalKey(k); }
                if (p == null) { return; }

                // The story entry is put back before Story.Reset, so the reset starts from the
                // saved story.
                if (_story == null) { p.m_customData.Remove("RavenWatch_story"); }
                else { p.m_customData["RavenWatch_story"] = _story; }
                Story.Reset();

                // Only ravens that were gained during the test are taken away. A raven that was
                // owned before and lost during the test is not given back here.
                if (!_hadHugin && Trial.HadKind(p, false))
                {
                    StoryOwn.Unown(p, false);
                    Changed.Add("Hugin it was given");
                }
                if (!_hadMunin && Trial.HadKind(p, true))
                {
                    StoryOwn.Unown(p, true);
                    Changed.Add("Munin it was given");
                }

                // Works over a copy of the keys because entries are removed while looping. New
                // entries are deleted and changed values are reset. RavenWatch_story is left out
                // of the report because it was already restored above.
                foreach (string k in new List<string>(p.m_customData.Keys))
                {
                    if (!k.StartsWith("RavenWatch_", StringComparison.Ordinal)) { continue; }
                    string was;
                    if (!_ours.TryGetValue(k, out was))
                    {
                        p.m_customData.Remove(k);
                        if (k != "RavenWatch_story") { Changed.Add(k + " (new)"); }
                    }
                    else if (p.m_customData[k] != was)
                    {
                        p.m_customData[k] = was;
                        if (k != "RavenWatch_story") { Changed.Add(k); }
                    }
                }
                // Entries the test deleted are written back and reported as "(gone)".
                foreach (KeyValuePair<string, string> e in _ours)
                {
                    if (!p.m_customData.ContainsKey(e.Key))
                    {
                        p.m_customData[e.Key] = e.Value;
                        Changed.Add(e.Key + " (gone)");
                    }
                }

                ZPackage now = new ZPackage();
                p.GetInventory().Save(now);
                // The two packages are compared through their Base64 text, which is equal only
                // when the bytes are equal. If they match, the inventory is left alone.
                if (Convert.ToBase64String(now.GetArray()) != Convert.ToBase64String(_bag.GetArray()))
                {
                    // Everything is unequipped before loading, so no equipment from the test stays
                    // applied.
                    p.UnequipAllItems();
                    // Save left the package's read position at its end, so it is rewound first, or
                    // Load would read nothing.
                    _bag.SetPos(0);
                    p.GetInventory().Load(_bag);
                    // The loaded items still carry their old equipped flag. Each flag is cleared
                    // and the item is equipped again so the player really wears it. The loop runs
                    // over a copy of the item list.
                    foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(p.GetInventory().GetAllItems()))
                    {
                        if (item.m_equipped)
                        {
                            item.m_equipped = false;
                            p.EquipItem(item, false);
                        }
                    }
                    Changed.Add("the bag");
                }

                // He is sent back only if he drifted more than 3 m horizontally. A refusal from
                // Story.Tp is the only failure reported here.
                if (Utils.DistanceXZ(((Component)p).transform.position, _at) > 3f && !Story.Tp(p, _at, _turn))
                {
                    Changed.Add("NOT taken back where he stood: the game refused the portal");
                }
            }
        }

        sealed class StepRow
        {
            public int Index;
            public string Line;
            public string Came;
            public float T0;
            public float T1 = -1f;
        }

        // One studio command line: "slow=" sets the time scale the run is played at, the rest names the
        // command and its arguments.
        internal static IEnumerator Run(string line)
        {
            // Words are split on spaces and tabs, ignoring runs of them. Every "slow=" token is
            // taken out before the command words are counted, so the positions of the arguments
            // ignore it.
            string[] words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            float slow = 1f;
            List<string> kept = new List<string>();
            foreach (string w in words)
            {
                if (w.StartsWith("slow=", StringComparison.OrdinalIgnoreCase))
                {
                    float v;
                    // A value that will not parse leaves slow at 1. A good one is clamped to
                    // 0.05..1, so "slow=0.25" gives a quarter speed and "slow=3" gives 1. When
                    // there are several, the last good one wins.
                    if (float.TryParse(w.Substring(5), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) { slow = Mathf.Clamp(v, 0.05f, 1f); }
                }
                else { kept.Add(w); }
            }
            string cmd = kept.Count > 0 ? kept[0].ToLowerInvariant() : "";
            // Because && stops early, "air" is removed only for ypose and yplay. Remove drops only
            // its first occurrence, and after that the remaining words shift left, which keeps
            // their argument positions.
            bool air = (cmd == "ypose" || cmd == "yplay") && kept.Remove("air");
            words = kept.ToArray();

            IEnumerator job = null;
            try
            {
                Directory.CreateDirectory(Out);
                Prune();
                // Commands that return a job set job. The others log their answer now and leave
                // job null, so nothing is stepped for them.
                switch (cmd)
                {
                    case "shot":
                        job = Shot(Arg(words, 1, "shot"));
                        break;
                    case "burst":
                        job = Burst(Arg(words, 1, "burst"), Num(words, 2, 2f), Num(words, 3, 8f));
                        break;
                    case "scene":
                        job = Scene(Arg(words, 1, "scene"), Arg(words, 2, ""), Num(words, 3, 2f), (int)Num(words, 4, 0f));
                        break;
                    case "pose":
                        job = SitSheet(Arg(words, 1, "pose"), Arg(words, 2, ""), Arg(words, 3, "h"), (int)Num(words, 4, 6f), Arg(words, 5, "side,front,top"), false, 0f);
                        break;
                    case "play":
                        job = SitSheet(Arg(words, 1, "play"), Arg(words, 2, ""), Arg(words, 3, "h"), 0, Arg(words, 5, "side,front"), true, Num(words, 4, 8f));
                        break;
                    case "look":
                        job = Shot(Arg(words, 1, "look"), Arg(words, 2, "h"), Arg(words, 3, "side,front,top"));
                        break;
                    case "wait":
                        job = EventSheet(Arg(words, 1, "wait"), Arg(words, 2, "any"), Arg(words, 3, "h"), Num(words, 4, 2.5f), Num(words, 5, 8f), Arg(words, 6, "side,front"), Num(words, 7, 240f));
                        break;
                    case "fly":
                        // The fly job is given the slow factor itself, and slow is then reset to 1
                        // so that Run does not change Time.timeScale for it as well.
                        job = FlightSheet(Arg(words, 1, "fly"), Arg(words, 2, "h"), Num(words, 3, 8f), Num(words, 4, 6f), Arg(words, 5, "side,front"), Num(words, 6, 240f), slow);
                        slow = 1f;
                        break;
                    case "film":
                        job = LiveSheet(Arg(words, 1, "film"), Arg(words, 2, "h"), Num(words, 3, 4f), Num(words, 4, 6f), Arg(words, 5, "side,front"));
                        break;
                    case "ylook":
                        job = HeroLook(Arg(words, 1, "ylook"), Arg(words, 2, "front,side,back,three"));
                        break;
                    case "ypose":
                        job = HeroPose(Arg(words, 1, "ypose"), Arg(words, 2, ""), (int)Num(words, 3, 6f), Arg(words, 4, "front,side"), false, 0f, air);
                        break;
                    case "yplay":
                        job = HeroPose(Arg(words, 1, "yplay"), Arg(words, 2, ""), 0, Arg(words, 4, "front,side"), true, Num(words, 3, 8f), air);
                        break;
                    case "yfilm":
                        job = HeroFilm(Arg(words, 1, "yfilm"), Num(words, 2, 4f), Num(words, 3, 6f), Arg(words, 4, "front,side"), null);
                        break;
                    case "ywait":
                        job = HeroWait(Arg(words, 1, "ywait"), Arg(words, 2, "any"), Num(words, 3, 3f), Num(words, 4, 8f), Arg(words, 5, "front,side"), Num(words, 6, 240f));
                        break;
                    case "gift":
                        Log(line, Gift(Arg(words, 1, ""), Num(words, 2, 0f)));
                        break;
                    case "moment":
                        Log(line, MomentNow(Arg(words, 1, "m"), Arg(words, 2, ""), Num(words, 3, 5f)));
                        break;
                    case "raven":
                        Log(line, (Commands.Run(Rest(line)) ?? "").Replace('\n', ' '));
                        break;
                    case "con":
                        Log(line, Console(Rest(line)));
                        break;
                    case "fate":
                        Log(line, FateShowNow(Arg(words, 1, "h")));
                        break;
                    case "ytakeoff":
                        job = HeroTakeoff(Arg(words, 1, "ytakeoff"), Num(words, 2, 2.6f), Num(words, 3, 10f), Arg(words, 4, "side,front,three"));
                        break;
                    case "armor":
                        Log(line, Armour(Arg(words, 1, "none")));
                        break;
                    case "armors":
                        Log(line, Armours());
                        break;
                    case "react":
                        Log(line, PlayerReact.Studio(Arg(words, 1, "ear"), Arg(words, 2, "h").StartsWith("m")));
                        break;
                    case "arm":
                        Log(line, ArmPerch.Studio(Arg(words, 1, "up"), Arg(words, 2, "h").StartsWith("m")));
                        break;
                    case "yreload":
                        BodyClips.Load();
                        Log(line, "player clips read again: " + BodyClips.Clips.Count);
                        break;
                    case "set":
                        Log(line, Field(Arg(words, 1, ""), Arg(words, 2, null)));
                        break;
                    case "get":
                        Log(line, Field(Arg(words, 1, ""), null));
                        break;
                    case "wear":
                        Log(line, Outfits.StudioWear(Arg(words, 1, "h").StartsWith("m"), Arg(words, 2, "back"), Arg(words, 3, "-")));
                        break;
                    case "fits":
                        Log(line, Outfits.StudioFits());
                        break;
                    case "photo":
                        job = Photo(Arg(words, 1, ""), Num(words, 2, float.NaN), Num(words, 3, float.NaN), Num(words, 4, float.NaN));
                        break;
                    case "reload":
                        SitTemplates.Load();
                        Log(line, "templates read again: " + SitTemplates.All.Count);
                        break;
                    case "nlook":
                        job = NpcSheet(Arg(words, 1, "nlook"), Arg(words, 2, "near"), Arg(words, 3, "front,side,back"));
                        break;
                    case "nprobe":
                        job = BodyTrace(Arg(words, 1, "nprobe"), Arg(words, 2, "near"), Num(words, 3, 2f));
                        break;
                    case "nskin":
                        job = SkinReport(Arg(words, 1, "nskin"), Arg(words, 2, "near"));
                        break;
                    case "nattach":
                        Log(line, NpcAttach(Arg(words, 1, "")));
                        break;
                    case "hover":
                        Log(line, Hover());
                        break;
                    case "nfilm":
                        job = PoseSheets(Arg(words, 1, "nfilm"), Arg(words, 2, "near"), Num(words, 3, 4f), Num(words, 4, 2f), Arg(words, 5, "front,side"));
                        break;
                    default:
                        Log(line, "unknown command");
                        break;
                }
            }
            catch (Exception e)
            {
                Log(line, "failed: " + e.Message);
                job = null;
            }

            float scaleWas = Time.timeScale;
            // The scale is lowered only when there is a job. The restore below is keyed on slow
            // alone, but it writes back the value read just before, so it does no harm when
            // nothing was changed.
            if (job != null && slow < 1f) { Time.timeScale = slow; }
            if (job != null)
            {
                // The job is stepped by hand because a yield cannot sit inside a try that has a
                // catch. Only MoveNext is guarded, and job.Current is handed on outside the try.
                while (true)
                {
                    bool more;
                    try { more = job.MoveNext(); }
                    catch (Exception e)
                    {
                        Log(line, "failed: " + e.Message + " (where: the game's log, «Studio:»)");
                        // The full exception, with its stack, goes to the plugin's log only when
                        // the plugin instance exists. The studio log gets just the message.
                        if (Plugin.Instance != null) { Plugin.Instance.Log("Studio: «" + line + "» failed: " + e); }
                        break;
                    }
                    if (!more)
                    {
                        Log(line, "done");
                        break;
                    }
                    yield return job.Current;
                }
                // Dispose runs any finally blocks the job still has pending, such as Shot's
                // clean-up. Errors from it are swallowed so the restore steps below still run.
                IDisposable disposable = job as IDisposable;
                if (disposable != null)
                {
                    try { disposable.Dispose(); }
                    catch { }
                }
            }
            if (slow < 1f) { Time.timeScale = scaleWas; }
            _busy = false;
        }

        // The screen as it is, a number of frames over a number of seconds, laid out four to a row.
        static IEnumerator Burst(string name, float seconds, float fps)
        {
            // The frame count is seconds times fps, rounded and clamped to 1..BodyFrames. The
            // defaults, 2 s at 8 fps, give 16 frames, which makes 4 rows of 4.
            int count = Mathf.Clamp(Mathf.RoundToInt(seconds * fps), 1, BodyFrames);
            List<Texture2D> frames = new List<Texture2D>();
            for (int i = 0; i < count; i++)
            {
                // The capture waits for the end of the frame so that the screen is fully drawn.
                yield return new WaitForEndOfFrame();
                Texture2D shot = ScreenCapture.CaptureScreenshotAsTexture();
                frames.Add(Shrink(shot, 640));
                // Shrink may hand back the same texture, and in that case the original must not be
                // destroyed because it is now the stored frame.
                if (frames[frames.Count - 1] != shot) { UnityEngine.Object.Destroy(shot); }
                // An fps below 1 is treated as 1, so frames are spaced at most one second apart
                // and the division never uses zero.
                yield return new WaitForSeconds(1f / Mathf.Max(1f, fps));
            }
            int cols = 4;
            // The cell size comes from the first frame, so all frames are laid out as if they were
            // that size.
            int w = frames[0].width;
            int h = frames[0].height;
            // This is ceiling division: 9 frames make 3 rows. Cells with no frame keep the dark
            // fill.
            int rows = (count + cols - 1) / cols;
            Texture2D sheet = new Texture2D(w * cols, h * rows, TextureFormat.RGB24, false);
            Fill(sheet, new Color32(20, 20, 20, 255));
            for (int i = 0; i < count; i++)
            {
                // Texture rows count up from the bottom, so the row index is flipped to put frame
                // 0 at the top left. With 4 rows, frame 5 goes to column 1 at y = (4-1-1)*h = 2h,
                // which is the second row from the top.
                Blit(frames[i], sheet, i % cols * w, (rows - 1 - i / cols) * h);
                UnityEngine.Object.Destroy(frames[i]);
            }
            Save(name, sheet);
            UnityEngine.Object.Destroy(sheet);
            Note(name, count + " frames of the screen, " + fps.ToString("0.#", CultureInfo.InvariantCulture) + " a second, left to right, top to bottom");
        }

        // The raven on the shoulder as it sits now, from the named views.
        static IEnumerator Shot(string name, string which = "h", string views = "side,front,top")
        {
            // Any value starting with "m" picks Munin, and anything else picks Hugin.
            bool munin = which.StartsWith("m");
            GameObject model = Shoulder.LocalModel(munin);
            Player p = Player.m_localPlayer;
            // This check comes before the rig and the sheet are made, so leaving here has nothing
            // to clean up.
            if (model == null || p == null)
            {
                Note(name, "no such raven on your shoulder");
                yield break;
            }
            Rig rig = Make(views, Cell);
            // The sheet is one cell high, with one cell-wide column for each camera in the rig, in
            // the order of rig.Views.
            Texture2D sheet = new Texture2D(Cell * rig.Cams.Count, Cell, TextureFormat.RGB24, false);
            // The finally block destroys the sheet and drops the rig even when the job fails or is
            // disposed partway through.
            try
            {
                // Places the model and shoots only after the frame has finished drawing.
                yield return new WaitForEndOfFrame();
                Place(rig, model, p, munin);
                Shoot(rig, new[] { sheet }, 0, rig.Cams.Count, 1);
                Save(name, sheet);
                Note(name, "the raven as it sits now; columns: " + string.Join(", ", rig.Views.ToArray()) + "\nfit on what you wear: " + ShoulderFit.Info(p));
            }
            finally
            {
                UnityEngine.Object.Destroy(sheet);
                Drop(rig);
            }
        }
    }
}
