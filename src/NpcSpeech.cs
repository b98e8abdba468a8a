using System.Text.RegularExpressions;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// A person speaking: how long a line takes to say and to think over, the hand that goes with
    /// it, and, while the line lasts, turning to the one spoken to.
    /// </summary>
    internal sealed class NpcSpeech : MonoBehaviour
    {
        internal static float WordsPerSecond = 2.6f, MinSeconds = 1.2f;
        static readonly Regex Tags = new Regex("<[^>]*>");

        NpcActor _a;
        float _until;
        string _line = "";
        Character _to;

        void Awake() { _a = GetComponent<NpcActor>(); }

        static int Words(string text) => string.IsNullOrEmpty(text) ? 0 : Tags.Replace(text, "").Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries).Length;

        /// <summary>How long a line is said.</summary>
        internal static float Seconds(NpcActor a, string text) => Mathf.Max(MinSeconds, Words(text) / WordsPerSecond);

        /// <summary>The pause before the next line, a little longer after a long one.</summary>
        internal static float Think(string text) => 0.4f + Mathf.Min(1.2f, Words(text) * 0.05f);

        /// <summary>The hand that goes with a line: a shrug for a question, a point for a cry; "" for none.</summary>
        internal static string Hands(NpcActor a, string text)
        {
            string t = Tags.Replace(text ?? "", "").TrimEnd();
            return t.EndsWith("?") ? "shrug_small" : t.EndsWith("!") && Words(t) <= 6 ? "point_at" : "";
        }

        /// <summary>A line is heard: the speaker turns to the one spoken to while it lasts.</summary>
        internal static void Said(NpcActor a, string text, Character to = null)
        {
            NpcSpeech s = a != null ? a.Speech : null;
            if (s == null) return;
            s._line = text ?? "";
            s._to = to;
            s._until = Time.time + Seconds(a, text);
        }

        /// <summary>A line shown in the talk window, said to that player.</summary>
        internal static void Window(NpcActor a, string text, Player to) => Said(a, text, to);

        void Update()
        {
            if (Time.time >= _until || _to == null || _a == null || _a.Mind == null || !_a.Owned || _a.Mind.SeatedNow) return;
            _a.Mind.Face(_to.transform.position);
        }

        Transform _head;

        /// <summary>Each frame after the clips: while a line lasts, the head nods with the words.</summary>
        internal void Pose()
        {
            if (Time.time >= _until) return;
            if (_head == null) foreach (Transform t in GetComponentsInChildren<Transform>()) if (t.name == "Head") { _head = t; break; }
            if (_head != null) _head.localRotation *= Quaternion.Euler(Mathf.Sin(Time.time * 9f) * 3f, 0f, 0f);
        }

        internal string Now() => Time.time < _until ? "говорить: «" + _line + "»" : "мовчить";
    }
}
