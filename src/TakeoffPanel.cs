/*
 * Restyles the game's NPC chat bubbles for this mod's ravens through a Harmony patch on
 * Chat.SetNpcText. It also keeps a five-key take-off pose per raven bone and interpolates it with
 * a clamped Catmull-Rom curve. TakeoffKeys holds shared static state: Pose, Duration and Active.
 * TakeoffPanel edits that state, Save and Load persist it as text, and Rig applies it to a model's
 * transforms. Each frame the panel's Update advances playback, and LateUpdate pushes the preview
 * phase and raven choice to FlightStage. Body draws the IMGUI editor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace WeldaVex
{
    /// <summary>
    /// Under Harmony's conventions, Prefix runs before SetNpcText and can skip it by returning
    /// false, and Postfix runs after it. The int __state is handed from Prefix to Postfix: 0 means
    /// not restyled, 1 means Hugin and 2 means Munin.
    /// </summary>
    [HarmonyPatch(typeof(Chat), "SetNpcText")]
    internal static class Style
    {
        /// <summary>
        /// Resolved once by reflection. When it is null, HasNpcText reports true and Postfix does
        /// nothing.
        /// </summary>
        private static readonly MethodInfo FindNpcText =
            AccessTools.Method(typeof(Chat), "FindNpcText");

        internal const string HuginTitle = "#FFC94A";
        internal const string HuginText = "#FFE6BF";
        internal const string MuninTitle = "#C8102E";
        /// <summary>
        /// Colour multiplier for Munin bubble images; a channel of 0.8 becomes 0.44.
        /// </summary>
        private const float MuninShade = 0.55f;

        /// <summary>
        /// When RavenSpeech is enabled it answers the question. Otherwise, a missing reflected
        /// method or chat instance counts as "has text", and only a real lookup returning null
        /// gives false.
        /// </summary>
        internal static bool HasNpcText(GameObject talker)
        {
            if (RavenSpeech.Enabled) return RavenSpeech.Has(talker);
            if (FindNpcText == null || Chat.instance == null) return true;
            object balloon = FindNpcText.Invoke(Chat.instance, new object[] { talker });
            return balloon != null;
        }

        /// <summary>
        /// Returning true lets the game's SetNpcText run with the rewritten topic and text;
        /// returning false suppresses it.
        /// </summary>
        private static bool Prefix(GameObject talker, Vector3 offset, float cullDistance,
            float ttl, ref string topic, ref string text, out int __state)
        {
            __state = 0;
            if (!Ours(talker, out bool munin)) return true;

            // RavenSpeech replaces the game's bubble entirely, and __state stays 0, so Postfix
            // leaves it alone.
            if (RavenSpeech.Enabled)
            {
                var raven = talker.GetComponent<Raven>();
                Raven.RavenText line = raven != null ? Plugin.CurrentText(raven) : null;
                // Guide lines get a fixed topic before being shown.
                if (line != null && Guide.IsGuide(line.m_key)) topic = "Провідник";
                RavenSpeech.Show(talker, offset, cullDistance, ttl, munin, topic, text,
                    talker.GetComponent<Raven>() != null);
                return false;
            }

            // Records which raven spoke so Postfix knows whether to darken the bubble.
            __state = munin ? 2 : 1;
            string color = munin ? MuninTitle : HuginTitle;
            if (!string.IsNullOrEmpty(topic))
                topic = "<color=" + color + ">" + topic + "</color>";
            // With empty text, only the topic has been recoloured.
            if (string.IsNullOrEmpty(text)) return true;
            // Orange tags already in the text take the raven's title colour. Only Hugin's whole
            // body is wrapped in the light text colour; Munin's body keeps the default colour and
            // instead gets a darkened bubble in Postfix.
            text = text.Replace("<color=orange>", "<color=" + color + ">");
            if (!munin) text = "<color=" + HuginText + ">" + text + "</color>";
            return true;
        }

        private static void Postfix(Chat __instance, GameObject talker, int __state)
        {
            // Only Munin bubbles are darkened.
            if (__state != 2 || FindNpcText == null) return;
            try
            {
                // Fetches the bubble that the original SetNpcText has just created for this
                // talker.
                var balloon = FindNpcText.Invoke(__instance, new object[] { talker }) as Chat.NpcText;
                if (balloon == null || balloon.m_gui == null) return;
                // Every image of the bubble is darkened and made slightly more opaque.
                foreach (Image image in balloon.m_gui.GetComponentsInChildren<Image>(true))
                {
                    // For example, (0.8, 0.6, 0.4, 0.95) becomes (0.44, 0.33, 0.22, 1.0), because
                    // alpha is raised by 0.1 but capped at 1.
                    Color c = image.color;
                    image.color = new Color(
                        c.r * MuninShade,
                        c.g * MuninShade,
                        c.b * MuninShade,
                        Mathf.Min(1f, c.a + 0.1f));
                }
            }
            catch (Exception ex)
            {
                // Failures are logged so that no exception escapes the patched chat method.
                if (Plugin.Instance != null)
                    Plugin.Instance.Log("Munin bubble style failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Decides whether a talker belongs to this mod and reports which raven it is. A null
        /// talker is never restyled.
        /// </summary>
        private static bool Ours(GameObject talker, out bool munin)
        {
            munin = false;
            if (talker == null) return false;
            var raven = talker.GetComponent<Raven>();
            if (raven != null)
            {
                Raven.RavenText line = Plugin.CurrentText(raven);
                // Only raven lines whose key starts with "WeldaVex_" are restyled; every
                // other raven line passes through unchanged. Talkers without a Raven component are
                // checked through Shared.IsCopy.
                if (line == null || line.m_key == null || !line.m_key.StartsWith("WeldaVex_"))
                    return false;
                // For ravens, the Munin flag comes from the component itself.
                munin = raven.m_isMunin;
                return true;
            }
            // Non-raven talkers are accepted only if Shared.IsCopy recognises them, and it also
            // supplies the Munin flag.
            return Shared.IsCopy(talker, out munin);
        }
    }

    /// <summary>
    /// Static state shared by TakeoffPanel, Rig, Save and Load. Pose is indexed by key and bone,
    /// and every consumer relies on the fixed BoneNames order.
    /// </summary>
    internal static class TakeoffKeys
    {
        /// <summary>
        /// Save writes this many pose rows, and Load demands exactly this many plus a header.
        /// </summary>
        internal const int Keys = 5;

        /// <summary>
        /// The index order is a contract. 0–2 is the left wing, 3–6 the body, 7–14 the left leg,
        /// 15–22 the right leg and 23–25 the right wing. A 23-bone file therefore fills 0–22 only
        /// and leaves the right wing at zero.
        /// </summary>
        internal static readonly string[] BoneNames = {
            "Wing1.l", "Wing2.l", "Wing3.l",
            "Spine",
            "Spine1",
            "Neck",
            "Tail",
            "Leg1.l", "Leg2.l", "Leg3.l",
            "Index1.l", "Mid1.l", "Ring1.l", "BackTalon1.l", "BackTalon2.l",
            "Leg1.r", "Leg2.r", "Leg3.r",
            "Index1.r", "Mid1.r", "Ring1.r", "BackTalon1.r", "BackTalon2.r",
            "Wing1.r", "Wing2.r", "Wing3.r"
        };

        /// <summary>
        /// Must line up one-to-one with BoneNames, because the panel shows BoneLabels[g] for Pose
        /// bone g.
        /// </summary>
        internal static readonly string[] BoneLabels = {
            "Крило — плече (ліве)", "Крило — лікоть (ліве)", "Крило — кисть (ліве)",
            "Тулуб",
            "Шия — основа",
            "Голова",
            "Хвіст",
            "Лапа ліва — стегно", "Лапа ліва — гомілка", "Лапа ліва — щиколотка",
            "Лапа ліва — палець 1", "Лапа ліва — палець 2", "Лапа ліва — палець 3",
            "Лапа ліва — задній кіготь 1", "Лапа ліва — задній кіготь 2",
            "Лапа права — стегно", "Лапа права — гомілка", "Лапа права — щиколотка",
            "Лапа права — палець 1", "Лапа права — палець 2", "Лапа права — палець 3",
            "Лапа права — задній кіготь 1", "Лапа права — задній кіготь 2",
            "Крило — плече (праве)", "Крило — лікоть (праве)", "Крило — кисть (праве)"
        };

        /// <summary>
        /// Euler offsets in degrees (x, y, z) per key and bone. Rig.Apply multiplies them onto the
        /// base rotation, so all zeros means no change.
        /// </summary>
        internal static readonly Vector3[,] Pose = new Vector3[Keys, BoneNames.Length];
        /// <summary>
        /// Seconds; Load and the panel slider both keep it within 0.3–2.
        /// </summary>
        internal static float Duration = 0.9f;
        /// <summary>
        /// Toggled in the panel and stored as the header flag; Reset clears it.
        /// </summary>
        internal static bool Active;

        internal static string FilePath
        {
            get
            {
                // Sits under BepInEx's config folder in a RavenWatch subfolder.
                return Path.Combine(Path.Combine(Paths.ConfigPath, "RavenWatch"), "takeoffkeys.txt");
            }
        }

        // A Catmull-Rom segment through the five authored key values. Clamping prevents an aggressive
        // overshoot between keys; at both ends the end key is repeated.
        internal static Vector3 At(float x, int bone)
        {
            // x is a phase in key units, 0 to 4. For x = 2.3, i1 = 2, i2 = 3, t = 0.3, i0 = 1 and
            // i3 = 4. For x = 4, i1 is capped at 3 and t becomes 1, so the result is exactly key
            // 4.
            x = Mathf.Clamp(x, 0f, Keys - 1f);
            int i1 = Mathf.Min((int)x, Keys - 2);
            int i2 = i1 + 1;
            float t = Mathf.Clamp01(x - i1);
            int i0 = Mathf.Max(i1 - 1, 0);
            int i3 = Mathf.Min(i2 + 1, Keys - 1);
            Vector3 a = Pose[i0, bone], b = Pose[i1, bone], c = Pose[i2, bone], d = Pose[i3, bone];
            return new Vector3(Curve(a.x, b.x, c.x, d.x, t),
                Curve(a.y, b.y, c.y, d.y, t), Curve(a.z, b.z, c.z, d.z, t));
        }

        /// <summary>
        /// Uniform Catmull-Rom between p1 and p2. With p0 = 0, p1 = 0, p2 = 10, p3 = 0 and t = 0.5,
        /// the terms give 0.5 × (5 + 10 − 3.75) = 5.625, which lies inside [0, 10] and is kept.
        /// </summary>
        private static float Curve(float p0, float p1, float p2, float p3, float t)
        {
            float t2 = t * t, t3 = t2 * t;
            float value = 0.5f * (2f * p1 + (-p0 + p2) * t
                + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2
                + (-p0 + 3f * p1 - 3f * p2 + p3) * t3);
            return Mathf.Clamp(value, Mathf.Min(p1, p2), Mathf.Max(p1, p2));
        }

        /// <summary>
        /// Zeros every key and disables custom keys, but leaves Duration unchanged and does not
        /// write the file.
        /// </summary>
        internal static void Reset()
        {
            Active = false;
            for (int p = 0; p < Keys; p++)
                for (int b = 0; b < BoneNames.Length; b++)
                    Pose[p, b] = Vector3.zero;
        }

        /// <summary>
        /// The format is a comment line, a header of "active duration", then five rows of three
        /// numbers per bone. Invariant culture keeps the decimal point independent of locale, and
        /// "0.#" rounds angles to one decimal.
        /// </summary>
        internal static void Save()
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            var text = new StringBuilder(
                "# RavenWatch shoulder take-off pose: 5 keys × bones × local pitch yaw roll in degrees\n");
            text.Append(Active ? "1" : "0").Append(' ')
                .Append(Duration.ToString("0.##", inv)).Append('\n');
            for (int p = 0; p < Keys; p++)
            {
                for (int b = 0; b < BoneNames.Length; b++)
                {
                    Vector3 v = Pose[p, b];
                    text.Append(v.x.ToString("0.#", inv)).Append(' ')
                        .Append(v.y.ToString("0.#", inv)).Append(' ')
                        .Append(v.z.ToString("0.#", inv));
                    if (b + 1 < BoneNames.Length) text.Append(' ');
                }
                text.Append('\n');
            }
            // Writes to a temporary file first and then swaps it in. File.Replace needs an
            // existing target, hence the Move branch. IO exceptions propagate to the caller.
            string directory = Path.GetDirectoryName(FilePath);
            Directory.CreateDirectory(directory);
            string tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, text.ToString(), new UTF8Encoding(false));
            if (File.Exists(FilePath)) File.Replace(tmp, FilePath, null);
            else File.Move(tmp, FilePath);
            if (Plugin.Instance != null) Plugin.Instance.Log("Take-off keys saved: " + FilePath);
        }

        internal static void Load()
        {
            // A missing file keeps the current in-memory pose.
            if (!File.Exists(FilePath)) return;
            try
            {
                CultureInfo inv = CultureInfo.InvariantCulture;
                var lines = new List<string>();
                foreach (string rawLine in File.ReadAllLines(FilePath))
                {
                    string line = rawLine.Trim();
                    // Blank lines and lines starting with '#' are skipped, which also drops Save's
                    // comment header.
                    if (line.Length > 0 && !line.StartsWith("#")) lines.Add(line);
                }
                // Requires one header line plus one row per key.
                if (lines.Count != Keys + 1)
                    throw new InvalidDataException("Expected a header and exactly five pose rows.");
                string[] header = lines[0].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (header.Length != 2 || (header[0] != "0" && header[0] != "1"))
                    throw new InvalidDataException("Invalid take-off header.");
                if (!float.TryParse(header[1], NumberStyles.Float, inv, out float duration)
                    || float.IsNaN(duration) || float.IsInfinity(duration))
                    throw new InvalidDataException("Invalid take-off duration.");
                string[] first = lines[1].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // The first pose row fixes the bone count for every row; only 23 or the full
                // BoneNames count is accepted.
                int bones = first.Length / 3;
                if (first.Length % 3 != 0 || (bones != 23 && bones != BoneNames.Length))
                    throw new InvalidDataException("Expected either 23 or " + BoneNames.Length + " bones in each pose row.");
                // Parses into a scratch array so that any failure leaves Pose, Active and Duration
                // untouched. Nothing is committed until every row is valid.
                var loaded = new Vector3[Keys, BoneNames.Length];
                for (int p = 0; p < Keys; p++)
                {
                    string[] values = lines[p + 1].Split(
                        new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (values.Length != bones * 3)
                        throw new InvalidDataException("Pose row " + (p + 1) + " has an unexpected number of values.");
                    for (int b = 0; b < bones; b++)
                    {
                        if (!float.TryParse(values[b * 3], NumberStyles.Float, inv, out float x)
                            || !float.TryParse(values[b * 3 + 1], NumberStyles.Float, inv, out float y)
                            || !float.TryParse(values[b * 3 + 2], NumberStyles.Float, inv, out float z)
                            || float.IsNaN(x) || float.IsInfinity(x) || float.IsNaN(y) || float.IsInfinity(y)
                            || float.IsNaN(z) || float.IsInfinity(z))
                            throw new InvalidDataException("Invalid pose value at key " + (p + 1)
                                + ", bone " + BoneNames[b] + ".");
                        // Angles are clamped to ±90°, the same range the panel's Row allows.
                        loaded[p, b] = new Vector3(
                            Mathf.Clamp(x, -90f, 90f), Mathf.Clamp(y, -90f, 90f), Mathf.Clamp(z, -90f, 90f));
                    }
                }
                for (int p = 0; p < Keys; p++)
                    for (int b = 0; b < BoneNames.Length; b++) Pose[p, b] = loaded[p, b];
                Active = header[0] == "1";
                // An out-of-range duration is clamped instead of rejected; for example, 5 becomes
                // 2.
                Duration = Mathf.Clamp(duration, 0.3f, 2f);
            }
            catch (InvalidDataException ex) { LogLoadError(ex); }
            catch (IOException ex) { LogLoadError(ex); }
            catch (UnauthorizedAccessException ex) { LogLoadError(ex); }
            catch (ArgumentException ex) { LogLoadError(ex); }
            catch (System.Security.SecurityException ex) { LogLoadError(ex); }
        }

        /// <summary>
        /// Uses the plugin log when available and Unity's error log otherwise.
        /// </summary>
        private static void LogLoadError(Exception ex)
        {
            string text = "Take-off keys unreadable: " + ex.Message;
            if (Plugin.Instance != null) Plugin.Instance.Log(text);
            else Debug.LogError(text);
        }

        /// <summary>
        /// Binds BoneNames to transforms under a model root and rotates them by the interpolated
        /// pose on top of captured base rotations.
        /// </summary>
        internal sealed class Rig
        {
            private readonly Transform[] _bones = new Transform[BoneNames.Length];
            private readonly Quaternion[] _base = new Quaternion[BoneNames.Length];
            private bool _captured;

            internal Rig(Transform root)
            {
                // Name lookup ignores case, and when names are duplicated the first transform
                // found is kept.
                var byName = new Dictionary<string, Transform>(System.StringComparer.OrdinalIgnoreCase);
                foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                    if (!byName.ContainsKey(t.name)) byName.Add(t.name, t);
                // Bones not found stay null; Apply skips them and HasBone reports false.
                for (int i = 0; i < BoneNames.Length; i++)
                    byName.TryGetValue(BoneNames[i], out _bones[i]);
            }

            internal bool HasBone(int index) { return index >= 0 && index < _bones.Length && _bones[index] != null; }

            /// <summary>
            /// Makes the next Apply re-read the current local rotations as the new base.
            /// </summary>
            internal void RecaptureBase()
            {
                _captured = false;
            }

            /// <summary>
            /// x is the key-space phase passed to At. With resetToBase, the offset starts from the
            /// captured base; otherwise it compounds on whatever rotation the bone holds at that
            /// moment.
            /// </summary>
            internal void Apply(float x, float weight, bool resetToBase)
            {
                // The base is captured lazily on the first Apply after construction or
                // RecaptureBase.
                if (!_captured)
                {
                    for (int i = 0; i < _bones.Length; i++)
                        if (_bones[i] != null) _base[i] = _bones[i].localRotation;
                    _captured = true;
                }
                weight = Mathf.Clamp01(weight);
                for (int i = 0; i < _bones.Length; i++)
                {
                    Transform bone = _bones[i];
                    if (bone == null) continue;
                    Quaternion source = resetToBase ? _base[i] : bone.localRotation;
                    if (resetToBase) bone.localRotation = _base[i];
                    // Weight scales the Euler offsets linearly; an offset of (20, 0, −10) at
                    // weight 0.5 becomes (10, 0, −5).
                    Vector3 e = At(x, i) * weight;
                    bone.localRotation = source * Quaternion.Euler(e.x, e.y, e.z);
                }
            }
        }
    }

    /// <summary>
    /// IMGUI editor for TakeoffKeys. Body must be called inside a GUILayout context. While the
    /// component is enabled, Update steps playback and LateUpdate keeps the FlightStage preview in
    /// sync.
    /// </summary>
    internal sealed class TakeoffPanel : MonoBehaviour
    {
        /// <summary>
        /// _group indexes Groups, _bone indexes BoneNames, and _key is the selected key from 0 to
        /// 4.
        /// </summary>
        private int _group, _bone, _key;
        private float _speed = 0.8f;
        private bool _play;
        private float _phase;
        private Vector2 _scroll;
        private bool _munin;
        private string _note = "";
        private static readonly string[] Groups =
            { "Ліве крило", "Праве крило", "Тулуб", "Ліва лапа", "Права лапа" };
        /// <summary>
        /// Maps each group to a BoneNames range: the right wing starts at 23, the body covers 3–6,
        /// and the legs cover 7–14 and 15–22.
        /// </summary>
        private static readonly int[] GroupStart = { 0, 23, 3, 7, 15 };
        private static readonly int[] GroupCount = { 3, 3, 4, 8, 8 };

        /// <summary>
        /// Disabling the component stops Update and LateUpdate, so the preview flag set here is not
        /// turned back on.
        /// </summary>
        internal void Closed()
        {
            enabled = false;
            _play = false;
            FlightStage.TakeoffPreview = false;
            FlightStage.Close();
        }

        void Update()
        {
            if (_play)
            {
                // Phase advances in key units, so a full loop of five keys takes Duration/_speed
                // seconds; with 0.9 and 0.8, that is 1.125 s. Unscaled time keeps it running while
                // the game is paused.
                _phase = Mathf.Repeat(_phase + Time.unscaledDeltaTime * _speed * TakeoffKeys.Keys
                    / Mathf.Max(0.3f, TakeoffKeys.Duration), TakeoffKeys.Keys);
                // _key follows the nearest key. A phase of 4.6 rounds to 5, and the modulo wraps
                // it to 0.
                _key = Mathf.Clamp(Mathf.RoundToInt(_phase) % TakeoffKeys.Keys,
                    0, TakeoffKeys.Keys - 1);
            }
        }

        void LateUpdate()
        {
            FlightStage.TakeoffPreview = true;
            // While playing, the preview shows the fractional phase; when paused, it shows the
            // selected key exactly.
            FlightStage.TakeoffPreviewPhase = _play ? _phase : _key;
            FlightStage.Show(_munin);
        }

        internal void Body()
        {
            GUILayout.BeginHorizontal();
            GUILayout.BeginVertical(GUILayout.Width(430f));
            GUILayout.BeginHorizontal();
            // Two toggles act as one radio choice between the ravens.
            if (GUILayout.Toggle(!_munin, "Хугін", "Button")) _munin = false;
            if (GUILayout.Toggle(_munin, "Мунін", "Button")) _munin = true;
            GUILayout.EndHorizontal();
            Rect view = GUILayoutUtility.GetRect(420f, 420f, GUILayout.Width(420f), GUILayout.Height(420f));
            if (FlightStage.Texture != null)
                GUI.DrawTexture(view, FlightStage.Texture, ScaleMode.ScaleToFit, false);
            else GUI.Label(view, FlightStage.Problem.Length > 0 ? FlightStage.Problem : "…");
            Event e = Event.current;
            // Dragging inside the preview turns the camera 0.6° of yaw and 0.4° of pitch per
            // pixel, with pitch held within ±80°. Use() consumes the event so other controls
            // ignore it.
            if (e.type == EventType.MouseDrag && view.Contains(e.mousePosition))
            {
                FlightStage.Yaw += e.delta.x * 0.6f;
                FlightStage.Pitch = Mathf.Clamp(FlightStage.Pitch + e.delta.y * 0.4f, -80f, 80f);
                e.Use();
            }
            if (e.type == EventType.ScrollWheel && view.Contains(e.mousePosition))
            {
                // Scrolling zooms, with the value kept between 0.5 and 4.
                FlightStage.Zoom = Mathf.Clamp(FlightStage.Zoom - e.delta.y * 0.05f, 0.5f, 4f);
                e.Use();
            }
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Спереду")) { FlightStage.Yaw = 0f; FlightStage.Pitch = 5f; }
            if (GUILayout.Button("Збоку")) { FlightStage.Yaw = 90f; FlightStage.Pitch = 5f; }
            if (GUILayout.Button("Ззаду")) { FlightStage.Yaw = 180f; FlightStage.Pitch = 5f; }
            if (GUILayout.Button("Згори")) FlightStage.Pitch = 80f;
            GUILayout.EndHorizontal();
            GUILayout.Label("Тягни картинку — крутити, коліщатко — ближче/далі.");
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(_play ? "⏸ Пауза" : "▶ Грати по колу", GUILayout.Width(180f)))
            {
                _play = !_play;
                // Playback restarts from the selected key.
                if (_play) _phase = _key;
            }
            _speed = GUILayout.HorizontalSlider(_speed, 0.2f, 1.5f, GUILayout.Width(150f));
            GUILayout.Label("×" + _speed.ToString("0.0"), GUILayout.Width(45f));
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label("Тривалість зльоту", GUILayout.Width(125f));
            float duration = GUILayout.HorizontalSlider(TakeoffKeys.Duration,
                0.3f, 2f, GUILayout.Width(170f));
            // Only changes above 0.01 count. They are snapped to 0.05 s steps, so 1.234 becomes
            // 1.25, and playback stops.
            if (Mathf.Abs(duration - TakeoffKeys.Duration) > 0.01f)
            {
                TakeoffKeys.Duration = Mathf.Round(duration * 20f) / 20f;
                _play = false;
            }
            GUILayout.Label(TakeoffKeys.Duration.ToString("0.00") + " с");
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();

            GUILayout.BeginVertical();
            // Flips Active in memory only; the choice reaches disk only through Save.
            TakeoffKeys.Active = GUILayout.Toggle(TakeoffKeys.Active,
                TakeoffKeys.Active
                    ? "У старті з плеча: МОЇ 5 КАДРІВ (натисни — вимкнути)"
                    : "У старті з плеча: вбудована анімація (натисни — мої кадри)");
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Зберегти"))
            {
                // Save's IO, access, security and argument errors are caught here and shown in the
                // panel.
                try { TakeoffKeys.Save();
                    _note = "Збережено в config/RavenWatch/takeoffkeys.txt."; }
                catch (IOException ex) { SaveFailed(ex); }
                catch (UnauthorizedAccessException ex) { SaveFailed(ex); }
                catch (System.Security.SecurityException ex) { SaveFailed(ex); }
                catch (ArgumentException ex) { SaveFailed(ex); }
            }
            if (GUILayout.Button("Скинути все"))
            {
                TakeoffKeys.Reset();
                _play = false;
                _note = "Кадри обнулено й вимкнено. Натисни «Зберегти», щоб записати це.";
            }
            GUILayout.EndHorizontal();
            GUILayout.Label(_note.Length > 0 ? _note : "У грі кадри проходяться один раз під час зльоту; у прев'ю — по колу.");
            GUILayout.Label("Кадр зльоту:");
            GUILayout.BeginHorizontal();
            for (int i = 0; i < TakeoffKeys.Keys; i++)
                if (GUILayout.Toggle(_key == i && !_play, (i + 1).ToString(), "Button"))
                {
                    if (_key != i || _play) { _key = i; _phase = i; _play = false; }
                }
            if (GUILayout.Button("Тест X кістки", GUILayout.Width(120f)))
            {
                // Writes a sine wave on X for the selected bone only: about 0, 20.9, 12.9, −12.9
                // and −20.9° across the five keys. Y and Z are kept.
                for (int i = 0; i < TakeoffKeys.Keys; i++)
                {
                    Vector3 v = TakeoffKeys.Pose[i, _bone];
                    v.x = Mathf.Sin(i * Mathf.PI * 2f / TakeoffKeys.Keys) * 22f;
                    TakeoffKeys.Pose[i, _bone] = v;
                }
                _play = false;
                _phase = _key;
                _note = "Тестові кути X записано для вибраної кістки в усі 5 кадрів.";
            }
            GUILayout.EndHorizontal();
            GUILayout.Label("Кістки:");
            GUILayout.BeginHorizontal();
            for (int g = 0; g < Groups.Length; g++)
                if (GUILayout.Toggle(_group == g, Groups[g], "Button") && _group != g)
                {
                    _group = g;
                    _bone = GroupStart[g];
                    _play = false;
                }
            GUILayout.EndHorizontal();
            _scroll = GUILayout.BeginScrollView(_scroll, GUILayout.Height(300f));
            // Lists only the bones of the current group, using absolute BoneNames indexes.
            for (int i = 0; i < GroupCount[_group]; i++)
            {
                int g = GroupStart[_group] + i;
                if (GUILayout.Toggle(_bone == g, TakeoffKeys.BoneLabels[g], "Button") && _bone != g)
                {
                    _bone = g;
                    _play = false;
                }
            }
            // When no preview model exists, no hint about bone presence is shown.
            ShoulderLife life = FlightStage.Life;
            if (life != null)
                GUILayout.Label(life.HasTakeoffBone(_bone)
                    ? "Кістку знайдено у моделі прев'ю."
                    : "У моделі прев'ю такої кістки немає; її значення не застосовуються.");
            // A key counts as set once its offset length exceeds 0.1°, which is a squared
            // magnitude of 0.01.
            bool hasPose = false;
            for (int p = 0; p < TakeoffKeys.Keys; p++)
                if (TakeoffKeys.Pose[p, _bone].sqrMagnitude > 0.01f) { hasPose = true; break; }
            if (!hasPose)
                GUILayout.Label("У цієї кістки всі кадри нульові: вибір 1–5 нічого не змінить. "
                    + "Задай кути або натисни «Тест X кістки».");
            GUILayout.Space(6f);
            // Edits the selected key of the selected bone; any actual change pauses playback.
            Vector3 v2 = TakeoffKeys.Pose[_key, _bone];
            v2.x = Row("нахил уперед-назад", v2.x);
            v2.y = Row("поворот вгору-вниз", v2.y);
            v2.z = Row("поворот уздовж кістки", v2.z);
            if (TakeoffKeys.Pose[_key, _bone] != v2) _play = false;
            TakeoffKeys.Pose[_key, _bone] = v2;
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Копія з попереднього кадру"))
            {
                // Wraps around, so key 0 copies from key 4. All bones are copied, not just the
                // selected one.
                int previous = (_key + TakeoffKeys.Keys - 1) % TakeoffKeys.Keys;
                for (int b = 0; b < TakeoffKeys.BoneNames.Length; b++)
                    TakeoffKeys.Pose[_key, b] = TakeoffKeys.Pose[previous, b];
                _play = false;
            }
            if (GUILayout.Button("Скинути вибрану кістку"))
            {
                // Zeros the selected bone in every key.
                for (int p = 0; p < TakeoffKeys.Keys; p++) TakeoffKeys.Pose[p, _bone] = Vector3.zero;
                _play = false;
            }
            GUILayout.EndHorizontal();
            GUILayout.EndScrollView();
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// The step buttons apply around the slider, then the value is rounded to a whole degree
        /// and clamped. For example, 88 plus 5 gives 93, which is stored as 90.
        /// </summary>
        private static float Row(string name, float value)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(name, GUILayout.Width(155f));
            if (GUILayout.Button("−5", GUILayout.Width(30f))) value -= 5f;
            if (GUILayout.Button("−", GUILayout.Width(24f))) value -= 1f;
            value = GUILayout.HorizontalSlider(value, -90f, 90f, GUILayout.Width(130f));
            if (GUILayout.Button("+", GUILayout.Width(24f))) value += 1f;
            if (GUILayout.Button("+5", GUILayout.Width(30f))) value += 5f;
            value = Mathf.Clamp(Mathf.Round(value), -90f, 90f);
            GUILayout.Label(value.ToString("0") + "°", GUILayout.Width(40f));
            GUILayout.EndHorizontal();
            return value;
        }

        /// <summary>
        /// Shows the error in the panel and logs it, falling back to Unity's error log.
        /// </summary>
        private void SaveFailed(Exception ex)
        {
            _note = "Помилка збереження: " + ex.Message;
            if (Plugin.Instance != null) Plugin.Instance.Log(_note); else Debug.LogError(_note);
        }
    }
}
