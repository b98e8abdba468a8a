/*
 * Loads, parses, writes and saves player animation clips and animation state rules, both kept in a
 * line-based text format. Load rebuilds the shared Clips dictionary in a fixed order: first the
 * built-in texts, then embedded resources when there is no separate clips folder, then the .txt
 * files in Dir. Each source is stored by name, so a later source replaces an earlier clip with the
 * same name. Rules come from the built-in text unless rules.txt exists. Parse turns text into a
 * PAnimClip and Write turns it back, with numbers in the invariant culture so the two round-trip.
 * Save, Delete and Revert manage the clip files and put a timestamped copy in player_anims_backup
 * before overwriting or removing one.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace WeldaVex
{
    internal static partial class BodyClips
    {
        /// <summary>
        /// Whole-body and movement channel names. Parse clamps move values to ±5 (metres) instead
        /// of ±360, and DefaultMode gives both of these channels the Turn mode.
        /// </summary>
        internal const string Body = "body";
        internal const string Move = "move";
        /// <summary>
        /// Channel names starting with '@' count as targets for IsTarget, and JoinGap weighs their
        /// differences 100 times.
        /// </summary>
        internal const string LookAt = "@Look";
        internal const string PropAt = "@Prop";
        internal const string PropTurn = "@Prop.r";

        /// <summary>
        /// Mode indices into ModeWords. A "mode" row in a clip can't pick index 0 (Turn), because
        /// Parse skips any index that is 0 or lower.
        /// </summary>
        internal const int Turn = 0;
        internal const int Frame = 1;
        internal const int Aim = 2;

        /// <summary>
        /// ParseRules clamps a rule's slot to 0..4, so no rule can be placed in PreviewSlot.
        /// </summary>
        internal const int Slots = 6;
        internal const int PreviewSlot = 5;
        internal const int SettleSlot = 4;

        internal const string NetKey = "RavenWatch_PAnim";
        internal const string TagKey = "RavenWatch_PAnimTags";
        private const string RpcAsk = "RavenWatch_PAnimAsk";
        private const string RpcClip = "RavenWatch_PAnimClip";
        private const string OwnPrefix = "RavenWatch.clips.";

        /// <summary>
        /// MaxBones caps distinct channels per clip and MaxKeys caps distinct key times. MaxSounds
        /// caps only "event" rows, not "mark" rows.
        /// </summary>
        internal const float JoinNear = 3f;
        internal const int MaxBones = 40;
        internal const int MaxKeys = 200;
        internal const int MaxSounds = 32;
        internal const int ListenSlot = 3;

        internal static readonly Limb[] Limbs;

        internal static float LookMost;
        internal static float LookNeck;

        internal static float EasedFade;

        internal static float MissFrom;
        internal static float PoleFor; internal static float PoleAway;
        internal static float PoleSame;
        internal static float PlantAway; internal static float PlantMost;
        internal static float BentEnough;

        internal static readonly string[] ModeWords;
        private static readonly string[] ModeNamesSrc;
        /// <summary>
        /// Maps a bone name to the next bone in its chain. DefaultMode treats a bone with no entry
        /// as a Frame bone.
        /// </summary>
        private static readonly Dictionary<string, string> Next;
        /// <summary>
        /// Built on first use by Rank and never rebuilt afterwards.
        /// </summary>
        private static Dictionary<string, int> _rank;

        internal static float MinHold;
        internal static float EndFade;
        internal static float Smoothing;

        /// <summary>
        /// Value names that a "drive" row must use (checked by IsValue) and that WriteRules lists
        /// in the rules file header.
        /// </summary>
        internal static readonly string[] Values;
        private static readonly string[] ValueNamesSrc;
        private static readonly string[] GroupNamesSrc;
        /// <summary>
        /// Bone names in display order. Rank numbers them one after another across all groups.
        /// </summary>
        internal static readonly string[][] Groups;

        /// <summary>
        /// Every loaded clip and every part slice, keyed by name.
        /// </summary>
        internal static readonly Dictionary<string, PAnimClip> Clips;
        internal static readonly List<PAnimRule> Rules;
        /// <summary>
        /// Built-in clip texts. Each is parsed with a null name, so its own "clip" row names it,
        /// and BuiltinText finds one by that leading row.
        /// </summary>
        private static readonly string[] Builtin;
        private static readonly string BuiltinRules;

        internal static float ListenChance;
        internal static float ListenEvery;
        private static float _listenAt;
        private static readonly HashSet<string> Asked;
        private static float _next;
        private static readonly Dictionary<Player, string> Seen;
        internal static bool NeedsHeight;
        internal static bool AllNeedTag;

        internal static bool IsTarget(string channel)
        {
            // The length check makes an empty channel name false instead of throwing.
            return channel.Length > 0 && channel[0] == '@';
        }

        // Two lengths of one clip (hug.compact / hug.open) count as the same clip.
        internal static bool SameClip(string a, string b)
        {
            // Only the text before the first dot is compared, and only when that dot is not the
            // first character. For example, "hug.compact" and "hug.open" both reduce to "hug".
            // ".x" is compared whole.
            if (a == null || b == null) return false;
            int i = a.IndexOf('.');
            int j = b.IndexOf('.');
            return (i > 0 ? a.Substring(0, i) : a) == (j > 0 ? b.Substring(0, j) : b);
        }

        internal static string[] ModeNames { get { return Lang.Arr(ModeNamesSrc); } }
        /// <summary>
        /// Returns null for a bone with no entry in Next.
        /// </summary>
        internal static string NextOf(string bone)
        {
            string n;
            return Next.TryGetValue(bone, out n) ? n : null;
        }

        internal static int DefaultMode(string bone)
        {
            // Because && binds tighter than ||, a bone is Aim only if it has a next bone and its
            // name contains Arm, Leg or Foot. For example, "LeftArm" with a next bone gets Aim,
            // while "Head" gets Frame.
            if (bone == Body || bone == Move) return Turn;
            return NextOf(bone) == null || !bone.Contains("Arm") && !bone.Contains("Leg") && !bone.Contains("Foot")
                ? Frame : Aim;
        }
        // direction from its up/aside angles (degrees): up and to the right side
        internal static Vector3 Pointing(float up, float aside)
        {
            // The result is a unit vector. Up 0 and aside 0 give (0,0,1); up 90 gives (0,1,0);
            // aside 90 gives (1,0,0).
            float a = up * Mathf.Deg2Rad, b = aside * Mathf.Deg2Rad;
            return new Vector3(Mathf.Sin(b) * Mathf.Cos(a), Mathf.Sin(a), Mathf.Cos(b) * Mathf.Cos(a));
        }

        internal static int Rank(string bone)
        {
            // A name that appears in several groups keeps its last index. Any bone not in Groups
            // gets 1000, so it sorts after all listed bones.
            if (_rank == null)
            {
                _rank = new Dictionary<string, int>();
                int i = 0;
                foreach (var g in Groups)
                    foreach (var n in g) _rank[n] = i++;
            }
            int r;
            return _rank.TryGetValue(bone, out r) ? r : 1000;
        }
        internal static string[] ValueNames { get { return Lang.Arr(ValueNamesSrc); } }
        internal static bool IsValue(string v) { return Array.IndexOf(Values, v) >= 0; }

        internal static string[] GroupNames { get { return Lang.Arr(GroupNamesSrc); } }

        internal static Transform SkeletonBone(Component p, Transform visual, string name)
        {
            // Looks first through the body model's bone list, compared by the name of
            // BodyBuild.Real's result. If that finds nothing, it falls back to a breadth-first
            // child search under visual. Returns null when neither finds the bone.
            var v = p != null ? p.GetComponent<VisEquipment>() : null;
            if (v != null && v.m_bodyModel != null && v.m_bodyModel.bones != null)
                foreach (var b in v.m_bodyModel.bones)
                {
                    var t = BodyBuild.Real(b);
                    if (t != null && t.name == name) return t;
                }
            return visual != null ? Utils.FindChild(visual, name, Utils.IterativeSearchType.BreadthFirst) : null;
        }

        internal static Vector3 RestFace(Humanoid h, Transform bone)
        {
            var v = h != null ? h.GetComponent<VisEquipment>() : null;
            var m = v != null ? v.m_bodyModel : null;
            // Answers Vector3.forward for a missing bone before any transform is touched.
            if (bone == null) return Vector3.forward;
            if (m != null && m.bones != null && m.sharedMesh != null)
            {
                // Each bind pose maps the mesh's local space into a bone's space at bind time. The
                // character's forward is first brought into the mesh's space and then through the
                // matching pose, which gives the facing in the bone's rest frame, unaffected by
                // its current animation.
                var pp = m.sharedMesh.bindposes;
                for (int i = 0; i < m.bones.Length && i < pp.Length; i++)
                    if (m.bones[i] != null
                        && (m.bones[i] == bone || BodyBuild.Real(m.bones[i]) == bone))
                        return pp[i].MultiplyVector(m.transform.InverseTransformDirection(
                            h.transform.forward)).normalized;
            }
            // With no mesh or no matching bone, it uses the bone's current local space instead.
            return bone.InverseTransformDirection(h.transform.forward);
        }

        // A paired bone's twin, by the bones' own names (null when there's no twin).
        internal static string Mirror(string bone)
        {
            // The match is ordinal and case-sensitive. For example, "LeftHand" gives "RightHand"
            // and "RightFoot" gives "LeftFoot", while "leftHand" gives null.
            if (bone.StartsWith("Left", StringComparison.Ordinal)) return "Right" + bone.Substring(4);
            if (bone.StartsWith("Right", StringComparison.Ordinal)) return "Left" + bone.Substring(5);
            return null;
        }

        internal static string Dir
        {
            get
            {
                // When a story source is set, its "clips" subfolder is used. Otherwise the folder
                // is config/RavenWatch/player_anims.
                if (StoryFiles.Source != null)
                    return Path.Combine(StoryFiles.Source, "clips");
                return Path.Combine(ConfigRoot, "player_anims");
            }
        }

        private static bool OwnFolder
        {
            // True only when Dir is not the config folder and that folder exists. In that case
            // Load skips embedded resources, Save refuses network clips, and Save keeps backups
            // and comment lines.
            get { return Dir != Path.Combine(ConfigRoot, "player_anims") && Directory.Exists(Dir); }
        }

        internal static string ConfigRoot
        {
            get { return Path.Combine(Paths.ConfigPath, "RavenWatch"); }
        }

        private static string RulesFile { get { return Path.Combine(Path.Combine(ConfigRoot, "player_anims"), "rules.txt"); } }

        internal static void Load()
        {
            // Built-ins go in first, so any same-named clip read later replaces them.
            Clips.Clear();
            foreach (var b in Builtin)
            {
                var c = Parse(b, null);
                if (c != null) Add(c);
            }
            Rules.Clear();
            Rules.AddRange(ParseRules(BuiltinRules));
            // This runs outside the try, but ReadOwnFiles catches errors for each resource on its
            // own.
            if (!OwnFolder) ReadOwnFiles();
            try {
                var sd = Path.Combine(ConfigRoot, "player_anims");
                if (Dir != sd && Directory.Exists(sd))
                {
                    // Counts clip files left in the config folder while Dir points elsewhere. Only
                    // a log line comes of it, because those files are not read.
                    int left = 0;
                    foreach (var f in Directory.GetFiles(sd, "*.txt"))
                        if (Path.GetFileName(f) != "rules.txt")
                            left++;
                    if (left > 0 && Plugin.Instance != null)
                        Plugin.Instance.Log("Player animations: " + left + " clip file(s) in config/RavenWatch/player_anims are NOT read here: the clips are read from " + Dir + " (one copy) — move what you need there, then delete them");
                }
                if (File.Exists(RulesFile))
                {
                    // An existing rules.txt replaces the built-in rules as a whole; it does not
                    // add to them.
                    Rules.Clear();
                    Rules.AddRange(ParseRules(File.ReadAllText(RulesFile, Encoding.UTF8)));
                }
                var d = Dir;
                // If the folder is missing, the built-ins and embedded clips are all that stay
                // loaded.
                if (!Directory.Exists(d)) return;
                foreach (var f in Directory.GetFiles(d, "*.txt"))
                {
                    if (Path.GetFileName(f) == "rules.txt") continue;
                    // The file name is passed as the clip name, so a "clip" row inside the file
                    // cannot rename it. Because the catch is outside the loop, an exception on one
                    // file stops the files after it.
                    var c = Parse(File.ReadAllText(f, Encoding.UTF8), Path.GetFileNameWithoutExtension(f));
                    if (c != null) { c.FromFile = true; Add(c); }
                }
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Player animations: reading failed: " + e.Message);
            }
        }
        private static void ReadOwnFiles()
        {
            var a = typeof(BodyClips).Assembly;
            foreach (var r in a.GetManifestResourceNames())
            {
                if (!r.StartsWith(OwnPrefix, StringComparison.Ordinal)) continue;
                try
                {
                    using (var s = a.GetManifestResourceStream(r))
                    using (var sr = new StreamReader(s, Encoding.UTF8))
                    {
                        // The clip name is the resource name without the prefix and without its
                        // last four characters.
                        var c = Parse(sr.ReadToEnd(), r.Substring(OwnPrefix.Length, r.Length - OwnPrefix.Length - 4));
                        if (c != null) Add(c);
                    }
                }
                catch (Exception e)
                {
                    if (Plugin.Instance != null) Plugin.Instance.Log("Player animations: " + r + ": " + e.Message);
                }
            }
        }
        private static void Add(PAnimClip c)
        {
            // Each part is also stored as its own clip under the slice's name. An existing entry
            // with the same name is replaced.
            Clips[c.Name] = c;
            foreach (var p in c.Parts)
            {
                var s = c.Slice(p);
                Clips[s.Name] = s;
            }
        }
        // The biggest pose difference between one clip's last pose and the next one's first,
        // and the channel it happens on.
        internal static float JoinGap(PAnimClip prev, PAnimClip next, out string channel)
        {
            // Returns 0 and an empty channel when the clips share no channel.
            float w = 0f; channel = "";
            foreach (var n in prev.Bones)
                if (next.Bones.Contains(n))
                {
                    // Compares prev a millisecond before its end (clamped to 0) against next at
                    // time 0. Move and target channels are multiplied by 100 so a metre-scale gap
                    // can be weighed against degree-scale rotations. For example, a 0.05 m move
                    // gap counts as 5, the same as a 5-degree turn.
                    float g = (prev.Value(n, Mathf.Max(0f, prev.Length - 0.001f))
                        - next.Value(n, 0f)).magnitude * (n == Move || IsTarget(n) ? 100f : 1f);
                    if (g > w) { w = g; channel = n; }
                }
            return w;
        }

        internal static PAnimClip Find(string name)
        {
            PAnimClip c;
            return name != null && Clips.TryGetValue(name, out c) ? c : null;
        }

        internal static PAnimClip Parse(string text, string name)
        {
            var c = new PAnimClip { Name = name };
            // Keys are indexed by their rounded time, so every row at the same time lands in one
            // PAnimKey.
            var keys = new Dictionary<float, PAnimKey>();
            var skipped = new HashSet<string>(); // the channel cap, warned about once per clip
            foreach (var raw in text.Split('\n'))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                var f = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                float t, x, y, z;
                int i;
                // A line is non-empty after trimming, so f always has at least one word here.
                switch (f[0])
                {
                    case "clip": // the book's own name — the file name stays as given
                        // A name passed in wins. The "clip" row names only texts parsed with a
                        // null name, such as built-ins.
                        if (f.Length > 1 && c.Name == null) c.Name = f[1];
                        break;
                    case "length":
                        if (f.Length <= 1 || !Num(f[1], out t)) continue;
                        c.Length = Mathf.Clamp(t, 0.05f, 60f);
                        break;
                    case "loop":
                        if (f.Length <= 1) continue;
                        c.Loop = f[1] != "0";
                        break;
                    case "pivot":
                        if (f.Length <= 1 || !Num(f[1], out t)) continue;
                        c.Pivot = Mathf.Clamp(t, -1f, 3f);
                        break;
                    case "base":
                        if (f.Length > 1) c.Frozen = f[1] == "frozen";
                        break;
                    case "strength":
                        if (f.Length <= 1 || !Num(f[1], out t)) continue;
                        c.Strength = Mathf.Clamp01(t);
                        break;
                    case "say":
                        // Takes the rest of the line after the keyword, so the spaces inside the
                        // text are kept.
                        c.Say = line.Substring(3).Trim();
                        break;
                    case "want":
                        c.Wants.Add(line.Substring(4).Trim());
                        break;
                    case "touch":
                        c.Touch = line.Substring(5).Trim();
                        break;
                    case "cloth":
                        if (f.Length <= 1) continue;
                        c.ClothOff = f[1] == "off";
                        break;
                    case "vary":
                        if (f.Length <= 1 || !Num(f[1], out t)) continue;
                        c.Vary = Mathf.Clamp01(t);
                        break;
                    case "inertia":
                        if (f.Length <= 1 || !Num(f[1], out t)) continue;
                        c.Inertia = Mathf.Clamp01(t);
                        break;
                    case "prop":
                        if (f.Length <= 1) continue;
                        c.Prop = f[1];
                        // Any hand word other than "l" becomes "r". Scale defaults to 1 and is
                        // clamped to 0.05..5.
                        c.PropHand = f.Length > 2 && f[2] == "l" ? "l" : "r";
                        c.PropScale = f.Length > 3 && Num(f[3], out t) ? Mathf.Clamp(t, 0.05f, 5f) : 1f;
                        break;
                    case "curve":
                        if (f.Length > 1) c.Eased = f[1] == "ease";
                        break;
                    case "end":
                        if (f.Length > 1) c.Stays = f[1] == "hold";
                        break;
                    case "carry":
                        if (f.Length > 1) c.Carried = f[1] == "yes";
                        break;
                    case "feet":
                        if (f.Length > 1) c.GroundFeet = f[1] == "ground";
                        break;
                    case "follow":
                        if (f.Length <= 2) continue;
                        c.Follow[f[1]] = f[2];
                        break;
                    case "fade":
                        if (f.Length <= 2 || !Num(f[1], out t) || !Num(f[2], out x)) continue;
                        // Negative fade times are raised to 0.
                        c.In = Mathf.Max(0f, t); c.Out = Mathf.Max(0f, x);
                        break;
                    case "mark":
                        if (f.Length <= 2 || !Num(f[1], out t)) continue;
                        c.Marks.Add(new PAnimEvent { T = Mathf.Max(0f, t), Sound = f[2] });
                        break;
                    case "part":
                        if (f.Length <= 3 || !Num(f[2], out t) || !Num(f[3], out x)) continue;
                        // A part with no fourth word gets the "hold" behaviour.
                        c.Parts.Add(new PAnimPart { Name = f[1], From = t, To = x, How = f.Length > 4 ? f[4] : "hold" });
                        break;
                    case "mode":
                        // Skipped when the word is not in ModeWords (IndexOf gives -1) or is its
                        // first entry.
                        if (f.Length <= 2 || (i = Array.IndexOf(ModeWords, f[2])) <= 0) continue;
                        c.Modes[f[1]] = i;
                        break;
                    case "drive":
                        // The drive row is accepted only when its value name is one of Values.
                        if (f.Length <= 3 || !IsValue(f[1]) || !Num(f[2], out t) || !Num(f[3], out x)) continue;
                        c.Drive = f[1];
                        c.DriveMin = t;
                        c.DriveMax = x;
                        break;
                    case "event":
                        // Events past MaxSounds are dropped without a warning. Volume defaults to
                        // 1 and is clamped to 0..3.
                        if (f.Length <= 2 || !Num(f[1], out t) || c.Events.Count >= MaxSounds) continue;
                        c.Events.Add(new PAnimEvent
                        {
                            T = Mathf.Max(0f, t), Sound = f[2],
                            Volume = Mathf.Clamp(f.Length > 3 && Num(f[3], out x) ? x : 1f, 0f, 3f)
                        });
                        break;
                    default:
                        // A bone channel row "time bone x y z" (degrees; move: metres).
                        if (f.Length < 5 || !Num(f[0], out t) || !Num(f[2], out x)
                            || !Num(f[3], out y) || !Num(f[4], out z)) continue;
                        // Rounding to milliseconds merges near times. For example, 0.5001 rounds
                        // to 500/1000 = 0.5 and joins the 0.5 key.
                        t = Mathf.Round(t * 1000f) / 1000f;
                        if (!c.Bones.Contains(f[1]) && c.Bones.Count >= MaxBones)
                        {
                            // HashSet.Add is true only the first time, so each left-out channel
                            // name is logged once per clip.
                            if (skipped.Add(f[1]) && Plugin.Instance != null)
                                Plugin.Instance.Log("Player animations: clip " + c.Name + ": over " + MaxBones + " channels, «" + f[1] + "» left out");
                            continue;
                        }
                        PAnimKey k;
                        if (!keys.TryGetValue(t, out k))
                        {
                            // Rows at a new time past MaxKeys are dropped silently. Rows at times
                            // that already exist are still taken.
                            if (c.Keys.Count >= MaxKeys) continue;
                            k = new PAnimKey { T = Mathf.Max(0f, t), Own = new HashSet<string>() };
                            keys[t] = k;
                            c.Keys.Add(k);
                        }
                        // Move offsets are limited to ±5, and all other channels to ±360.
                        float lim = f[1] == Move ? 5f : 360f;
                        k.V[f[1]] = new Vector3(Mathf.Clamp(x, -lim, lim), Mathf.Clamp(y, -lim, lim), Mathf.Clamp(z, -lim, lim));
                        if (k.Own != null) k.Own.Add(f[1]);
                        if (!c.Bones.Contains(f[1])) c.Bones.Add(f[1]);
                        break;
                }
            }
            // A text with no name from either the argument or a "clip" row yields null, and the
            // caller skips it.
            if (string.IsNullOrEmpty(c.Name)) return null;
            c.Sort();
            if (c.Eased) c.Fill();
            // Runs after Sort and Fill, so every key as it finally stands gets a zero for each
            // channel it didn't set. Later lookups can then index V by any bone.
            foreach (var key in c.Keys)
                foreach (var n in c.Bones)
                    if (!key.V.ContainsKey(n)) key.V[n] = new Vector3(0, 0, 0);
            return c;
        }

        // A clip back to the text format; the rows order themselves by time and bone
        // like a written file's.
        internal static string Write(PAnimClip c)
        {
            var sb = new StringBuilder();
            sb.Append(Lang.T("# RavenWatch: анімація персонажа. Рядки: час кістка x y z (градуси поверх анімації гри; move — метри)\n"));
            sb.Append("clip ").Append(c.Name).Append('\n');
            // All numbers go through N, so they are written with a dot and at most three decimals,
            // the form Num reads back.
            sb.Append("length ").Append(N(c.Length)).Append('\n');
            sb.Append("loop ").Append(c.Loop ? "1" : "0").Append('\n');
            sb.Append("pivot ").Append(N(c.Pivot)).Append('\n');
            // Flags and optional settings are written only when they differ from the plain case,
            // using the same words Parse checks for.
            if (c.Frozen) sb.Append("base frozen\n");
            if (c.Eased) sb.Append("curve ease\n");
            if (c.Stays) sb.Append("end hold\n");
            if (c.Carried) sb.Append("carry yes\n");
            if (c.GroundFeet) sb.Append("feet ground\n");
            foreach (var kv in c.Follow)
                sb.Append("follow ").Append(kv.Key).Append(' ').Append(kv.Value).Append('\n');
            if (c.Strength < 1f) sb.Append("strength ").Append(N(c.Strength)).Append('\n');
            if (c.Say.Length > 0) sb.Append("say ").Append(c.Say).Append('\n');
            foreach (var w in c.Wants) sb.Append("want ").Append(w).Append('\n');
            if (c.Touch.Length > 0) sb.Append("touch ").Append(c.Touch).Append('\n');
            if (c.ClothOff) sb.Append("cloth off\n");
            if (c.Vary > 0f) sb.Append("vary ").Append(N(c.Vary)).Append('\n');
            if (c.Inertia < 1f) sb.Append("inertia ").Append(N(c.Inertia)).Append('\n');
            if (c.Prop.Length > 0)
                sb.Append("prop ").Append(c.Prop).Append(' ').Append(c.PropHand)
                  .Append(c.PropScale != 1f ? " " + N(c.PropScale) : "").Append('\n');
            // A fade row is written when either In or Out is zero or more, and it carries the
            // FadeIn/FadeOut values.
            if (c.In >= 0f || c.Out >= 0f)
                sb.Append("fade ").Append(N(c.FadeIn)).Append(' ').Append(N(c.FadeOut)).Append('\n');
            foreach (var m in c.Marks)
                sb.Append("mark ").Append(N(m.T)).Append(' ').Append(m.Sound).Append('\n');
            foreach (var p in c.Parts)
                sb.Append("part ").Append(p.Name).Append(' ').Append(N(p.From)).Append(' ')
                  .Append(N(p.To)).Append(' ').Append(p.How).Append('\n');
            foreach (var md in c.Modes)
                sb.Append("mode ").Append(md.Key).Append(' ').Append(ModeWords[md.Value]).Append('\n');
            if (c.Drive != null)
                sb.Append("drive ").Append(c.Drive).Append(' ').Append(N(c.DriveMin)).Append(' ').Append(N(c.DriveMax)).Append('\n');
            foreach (var ev in c.Events)
                sb.Append("event ").Append(N(ev.T)).Append(' ').Append(ev.Sound).Append(' ').Append(N(ev.Volume)).Append('\n');
            // Every key gets a row for every channel, so a clip parsed back has the same channel
            // set on each key.
            foreach (var k in c.Keys)
                foreach (var n in c.Bones)
                {
                    // A channel missing from a key is written as zero.
                    var v = k.V.ContainsKey(n) ? k.V[n] : Vector3.zero;
                    sb.Append(N(k.T)).Append(' ').Append(n).Append(' ')
                      .Append(N(v.x)).Append(' ').Append(N(v.y)).Append(' ').Append(N(v.z)).Append('\n');
                }
            return sb.ToString();
        }

        // The clip as a C# string literal line for the built-in list.
        internal static string AsCode(PAnimClip c)
        {
            var raw = Write(c);
            var sb = new StringBuilder("            \"");
            foreach (var ln in raw.Split('\n'))
            {
                // Blank lines and '#' lines are left out, so only setting and channel rows go into
                // the literal.
                if (ln.Length == 0 || ln.StartsWith("#")) continue;
                // Backslashes are escaped before quotes. If quotes were escaped first, the
                // backslash added before each quote would be doubled again.
                sb.Append(ln.Replace("\\", "\\\\").Replace("\"", "\\\"")).Append("\\n");
            }
            return sb.Append("\",").ToString();
        }

        // "rule NAME slot N clip TEXT in S out S speed S [off] when CONDITION" lines
        internal static List<PAnimRule> ParseRules(string text)
        {
            var list = new List<PAnimRule>();
            foreach (var raw in text.Split('\n'))
            {
                var s = raw.Trim();
                if (!s.StartsWith("rule ")) continue;
                var r = new PAnimRule();
                int wi = s.IndexOf(" when ", StringComparison.Ordinal);
                // The condition is cut off first, so words inside it are never read as keywords.
                if (wi >= 0) { r.When = s.Substring(wi + 6).Trim(); s = s.Substring(0, wi); }
                var w = s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (w.Length > 1) r.Name = w[1];
                for (int i = 2; i < w.Length; i++)
                {
                    float t;
                    switch (w[i])
                    {
                        case "slot":
                            if (i + 1 >= w.Length) break;
                            // The following word is consumed even when it isn't a number, and a
                            // valid slot is clamped to 0..4.
                            if (int.TryParse(w[++i], out int v)) r.Slot = Mathf.Clamp(v, 0, 4);
                            break;
                        case "clip":
                            if (i + 1 < w.Length) r.Clip = w[++i];
                            break;
                        case "in":
                            // As with slot, the word after in, out or speed is used up whether or
                            // not it parses.
                            if (i + 1 < w.Length && Num(w[++i], out t)) r.FadeIn = t;
                            break;
                        case "out":
                            if (i + 1 < w.Length && Num(w[++i], out t)) r.FadeOut = t;
                            break;
                        case "speed":
                            if (i + 1 < w.Length && Num(w[++i], out t)) r.Speed = t;
                            break;
                        case "off":
                            r.On = false;
                            break;
                            // unknown words are skipped
                    }
                }
                list.Add(r);
            }
            return list;
        }

        internal static string WriteRules()
        {
            // Writes one header, then one line per rule in the form ParseRules reads back. "when"
            // comes last because ParseRules treats everything after it as the condition.
            var sb = new StringBuilder(Lang.T("# RavenWatch: стани анімацій персонажа. Перше правило шару, умова якого справджується, грає свій кліп.\n"));
            sb.Append(Lang.T("# Умови: ")).Append(string.Join(", ", Values))
              .Append(Lang.T(" з > < >= <= = !=, а також tag:назва і !tag:назва; між ними &\n"));
            foreach (var r in Rules)
                sb.Append("rule ").Append(r.Name)
                  .Append(" slot ").Append(r.Slot)
                  .Append(" clip ").Append(r.Clip)
                  .Append(" in ").Append(N(r.FadeIn))
                  .Append(" out ").Append(N(r.FadeOut))
                  .Append(" speed ").Append(N(r.Speed))
                  .Append(r.On ? "" : " off")
                  .Append(" when ").Append(r.When).Append('\n');
            return sb.ToString();
        }

        internal static string SaveRules()
        {
            try
            {
                // Rules always go to config/RavenWatch/player_anims/rules.txt, whatever Dir points
                // to, and are written as UTF-8 without a byte order mark.
                Directory.CreateDirectory(Path.GetDirectoryName(RulesFile));
                File.WriteAllText(RulesFile, WriteRules(), new UTF8Encoding(false));
                // Returns the path on success, or a Lang.F message with the exception text on
                // failure.
                return RulesFile;
            }
            catch (Exception e)
            {
                return Lang.F("не вдалося: {0}", e.Message);
            }
        }

        // Writes the clip's file; the player's own comment lines in an existing file
        // are kept below the written rows.
        internal static string Save(PAnimClip c)
        {
            // When the mod has its own clips folder, a clip received over the network is not
            // written to it.
            if (c.FromNet && OwnFolder)
                return Lang.T("це кліп іншого гравця: у файли моду його не записано");
            try
            {
                Directory.CreateDirectory(Dir);
                var path = ClipPath(c.Name);
                var notes = "";
                // Only in the mod's own folder is the old file backed up and its comment lines
                // kept. Lines beginning "# RavenWatch:" are not carried over.
                if (OwnFolder && File.Exists(path))
                {
                    KeepAside(path, c.Name);
                    foreach (var ln in File.ReadAllLines(path, Encoding.UTF8))
                        if (ln.TrimStart().StartsWith("#") && !ln.StartsWith("# RavenWatch:"))
                            notes += ln + "\n";
                }
                // Setting FromFile and clearing FromNet after the write makes a received clip
                // count as the player's own from here on. A name refused by ClipPath ends up in
                // the catch as a message.
                File.WriteAllText(path, Write(c) + notes, new UTF8Encoding(false));
                c.FromFile = true;
                c.FromNet = false;
                return path;
            }
            catch (Exception e)
            {
                return Lang.F("не вдалося: {0}", e.Message);
            }
        }

        // The clip's file in the clips folder; a name that would lead out of it is refused.
        private static string ClipPath(string name)
        {
            // Both sides are made absolute and stripped of trailing separators before they are
            // compared, ignoring case. For example, "../x" or "sub/x" gives a parent other than
            // the folder and throws.
            var dir = Path.GetFullPath(Dir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var path = Path.GetFullPath(Path.Combine(dir, name + ".txt"));
            var parent = Path.GetDirectoryName(path);
            if (parent == null || !string.Equals(parent.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                    dir, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("clip name: " + name);
            return path;
        }

        private static void KeepAside(string path, string name)
        {
            var dir = Path.Combine(ConfigRoot, "player_anims_backup");
            Directory.CreateDirectory(dir);
            // The timestamp has seconds only, and the copy overwrites, so two backups in the same
            // second keep only the later one.
            File.Copy(path, Path.Combine(dir, name + "_" + DateTime.Now.ToString("MMdd_HHmmss") + ".txt"), true);
        }

        internal static void Delete(PAnimClip c)
        {
            try
            {
                var path = ClipPath(c.Name);
                // The file is kept when it belongs to a network clip and the mod has its own
                // folder.
                if (File.Exists(path) && (!c.FromNet || !OwnFolder))
                {
                    KeepAside(path, c.Name);
                    File.Delete(path);
                }
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Player animations: delete " + c.Name + ": " + e.Message);
            }
            // The clip leaves Clips even when the file step failed or was skipped.
            Clips.Remove(c.Name);
        }

        private static string BuiltinText(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // The match is ordinal on the leading "clip NAME" row followed by a newline. A null or
            // empty name never matches.
            var head = "clip " + name + "\n";
            foreach (var b in Builtin)
                if (b.StartsWith(head, StringComparison.Ordinal)) return b;
            return null;
        }

        internal static bool HasBuiltin(string name)
        {
            return BuiltinText(name) != null;
        }

        // Puts the built-in version back: the player's file moves to the backup folder.
        internal static string Revert(string name)
        {
            var text = BuiltinText(name);
            if (text == null) return Lang.T("цей кліп не вбудований — нема до чого повертати");
            var kept = "";
            try
            {
                // The player's file is copied to the backup folder and then deleted, so the next
                // Load no longer overrides the built-in.
                var path = Path.Combine(Dir, name + ".txt");
                if (File.Exists(path))
                {
                    var dir = Path.Combine(ConfigRoot, "player_anims_backup");
                    Directory.CreateDirectory(dir);
                    var copy = Path.Combine(dir, name + "_" + DateTime.Now.ToString("MMdd_HHmmss") + ".txt");
                    File.Copy(path, copy, true);
                    File.Delete(path);
                    kept = Lang.F(" (твоя версія — у {0})", copy);
                }
            }
            catch (Exception e)
            {
                return Lang.F("не вдалося: {0}", e.Message);
            }
            // The built-in text is reparsed with a null name so its own "clip" row names it, and
            // it replaces the loaded entry straight away.
            var c = Parse(text, null);
            if (c != null) Clips[c.Name] = c;
            return Lang.F("«{0}» знову як у моді{1}", name, kept);
        }

        private static bool Num(string s, out float f)
        {
            // The invariant culture means "0.5" parses on any system locale, while "0,5" fails and
            // the row or value is skipped.
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out f);
        }

        internal static string N(float f)
        {
            // Rounds to three decimals and drops trailing zeros. For example, 1.23456 gives
            // "1.235", 2 gives "2" and 0.10 gives "0.1".
            return (Mathf.Round(f * 1000f) / 1000f).ToString("0.###", CultureInfo.InvariantCulture);
        }
    }
}
