using System;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WeldaVex
{
    // Give every text that widens this: it carries its own ceiling (the size it
    // is lettered at), checks against the measured width rather than a fixed
    // character count, changes its size only in quarter-pixel steps, and gives
    // nothing up when it has no wall to work inside.
    internal sealed class BookFit : MonoBehaviour
    {
        // The size it is lettered at; never grows past it.
        internal TMP_Text Text;
        /// <summary>
        /// Upper bound on the font size; LateUpdate resets to it before measuring, so the fit is
        /// always computed from the full size and never compounds on a shrunk one.
        /// </summary>
        internal float Max;
        // And the floor, when a word that cannot break is wider than the wall.
        internal float Min;

        private string _words;
        /// <summary>
        /// Starts at -1 so the first frame never matches a real width and always measures.
        /// </summary>
        private float _room = -1f;

        private void LateUpdate()
        {
            if (Text == null) { return; }

            // The width of the text's own rect is the wall; a text with no RectTransform would
            // throw here.
            float room = Text.transform.GetComponent<RectTransform>().rect.width;
            string words = Text.text;

            // Unchanged since last check, and the wall is the same: no work.
            if (words == _words && Mathf.Abs(room - _room) < 0.5f) { return; }
            // The cache is stored before the zero-width return, so a 0 px wall is skipped once and
            // rechecked as soon as it grows by half a pixel.
            _words = words;
            _room = room;

            // The wall is not cut yet.
            if (room <= 1f) { return; }

            // Measuring at Max gives the natural width; text width scales roughly linearly with
            // size, so room / width is the shrink factor.
            Text.fontSize = Max;
            float width = Text.GetPreferredValues(words, float.PositiveInfinity,
                float.PositiveInfinity).x;
            // Rounded down to quarter pixels so it stays inside; e.g. Max 20, room 150, width 200
            // gives 15, while room 151 gives 15.1 rounded down to 15.
            float fit = width > room
                ? Mathf.Max(Min, Mathf.Floor(Max * room / width * 4f) / 4f) : Max;
            // Assigning the same size still marks the text for a rebuild, so it is only written on
            // a real change.
            if (Mathf.Abs(Text.fontSize - fit) > 0.01f) { Text.fontSize = fit; }
        }
    }

    // A list stops scrolling while it fits, and keeps the scroll it has when it
    // does not.
    internal sealed class BookScrollGate : MonoBehaviour
    {
        internal ScrollRect Scroll;

        private void LateUpdate()
        {
            if (Scroll == null || Scroll.content == null || Scroll.viewport == null)
            { return; }

            // The 1 px slack keeps rounding noise from switching scrolling on and off.
            bool scrolls = Scroll.content.rect.height > Scroll.viewport.rect.height + 1f;
            if (Scroll.enabled != scrolls) { Scroll.enabled = scrolls; }
            // A list that has just stopped scrolling is put back to the top so it is not left
            // partly scrolled away.
            if (!scrolls && Scroll.content.anchoredPosition != Vector2.zero)
            { Scroll.content.anchoredPosition = Vector2.zero; }
        }
    }

    /// <summary>
    /// A progress bar that eases in over PaintSeconds from where the same Key last stood, then
    /// follows its value, reading it no more than every ReadEvery seconds.
    /// </summary>
    internal sealed class BookBar : MonoBehaviour
    {
        private const float PaintSeconds = 0.7f;
        private const float ReadEvery = 0.2f;

        // How far the bar had come, per bar; static so it outlives the bar.
        internal static readonly System.Collections.Generic.Dictionary<string, float>
            Last = new System.Collections.Generic.Dictionary<string, float>();
        /// <summary>
        /// The pixel width last drawn per Key, so Resume can place a new bar without waiting for a
        /// frame.
        /// </summary>
        internal static readonly System.Collections.Generic.Dictionary<string, float>
            LastWidth = new System.Collections.Generic.Dictionary<string, float>();

        internal Func<float> Value;
        internal Func<Sprite> Stroke;
        internal RectTransform Fill;
        internal Image FillImage;
        internal string Key;

        // With nothing left from before, start at the value instead of
        // climbing from zero.
        internal bool AtOnce;

        private float _shown;
        private float _from;
        private float _target;
        private float _born = -1f;
        private bool _started;
        /// <summary>
        /// -1 forces a read on the first frame after enabling.
        /// </summary>
        private float _readAt = -1f;
        private Sprite _stroke;

        // Show the bar where it was left, with no painting.
        internal void Resume()
        {
            float w;
            // Does nothing without a Key or a width already recorded for it.
            if (Key == null || Fill == null || !LastWidth.TryGetValue(Key, out w)) { return; }
            Fill.sizeDelta = new Vector2(w, Fill.sizeDelta.y);
            if (FillImage != null) { FillImage.enabled = w > 0f; }
        }

        private void OnEnable()
        {
            // Each enable starts a fresh climb and an immediate read.
            _started = false;
            _readAt = -1f;
        }

        private void Update()
        {
            Paint();
        }

        private void Read()
        {
            // The values are read at most every ReadEvery seconds; the painting
            // still moves every frame.
            if (_readAt >= 0f && Time.unscaledTime - _readAt < ReadEvery) { return; }
            _readAt = Time.unscaledTime;
            try
            {
                // Anything outside 0..1 is clamped; a throwing Value counts as empty.
                _target = Mathf.Clamp01(Value());
            }
            catch { _target = 0f; }

            if (Stroke != null)
            {
                try { _stroke = Stroke(); }
                catch { _stroke = null; }
            }
        }

        private void Paint()
        {
            if (Fill == null || Value == null) { return; }
            Read();
            float target = _target;

            // The painting starts from where the bar stood last time, not
            // from zero.
            if (!_started)
            {
                _started = true;
                _born = Time.unscaledTime;
                // Last holds the fraction, not the width, so a bar of another size still picks up
                // the right share.
                _from = Key != null && Last.TryGetValue(Key, out float earlier)
                    ? earlier : (AtOnce ? target : 0f);
            }

            // One clear climb, then it follows the value.
            float t = Time.unscaledTime - _born;
            if (t < PaintSeconds)
            {
                float u = t / PaintSeconds;
                // Cubic ease-out: fast at first, slowing into the target; u = 0.5 already covers
                // 87.5% of the way.
                _shown = Mathf.Lerp(_from, target, 1f - (1f - u) * (1f - u) * (1f - u));
            }
            else
            {
                // A wide gap closes quickly, a small one creeps.
                _shown = Mathf.MoveTowards(_shown, target,
                    Time.unscaledDeltaTime * Mathf.Max(0.25f,
                        Mathf.Abs(target - _shown) * 4f));
            }
            if (Key != null) { Last[Key] = _shown; }

            float trackWidth = transform.GetComponent<RectTransform>().rect.width;
            // Before layout gives the track a width nothing is drawn, though Last is already
            // updated.
            if (trackWidth <= 1f) { return; }
            // The full fill is 4 px wider than the track.
            float full = trackWidth + 4f;
            float shown = _shown * full;
            // Below 0.004 the fill is hidden, since the 28 px minimum would otherwise show a bar
            // for nothing.
            bool filled = _shown > 0.004f;

            if (FillImage != null && FillImage.enabled != filled)
            { FillImage.enabled = filled; }

            // A width change goes through the layout system, so only on change.
            // Half px steps, and never narrower than 28 px so the stroke still
            // shows.
            float target2 = Mathf.Round(Mathf.Max(shown, 28f) * 2f) / 2f;
            if (Mathf.Abs(Fill.sizeDelta.x - target2) > 0.25f)
            { Fill.sizeDelta = new Vector2(target2, Fill.sizeDelta.y); }
            // A hidden fill is stored as 0 so Resume keeps it hidden.
            if (Key != null) { LastWidth[Key] = filled ? target2 : 0f; }

            if (_stroke != null && FillImage != null && FillImage.sprite != _stroke)
            { FillImage.sprite = _stroke; }
        }
    }

    // Add a RavenWatch tab to the usage-sorted piece list, which is looked up
    // by name: its tag and label are appended to the list's own tables once
    // it is constructed.
    // Older copy; 003_WeldaVex/src/BreedTraits.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
    [HarmonyPatch]
    internal static class BuildTabPatch
    {
        /// <summary>
        /// Bit 30 is taken as a flag value of its own; the Array.IndexOf check keeps it from being
        /// added twice.
        /// </summary>
        private const Piece.UsageTagFlags Tag = (Piece.UsageTagFlags)(1 << 30);

        private static Type ListType
        { get { return AccessTools.TypeByName("ByUsagePieceList"); } }

        /// <summary>
        /// Without the list type the patch is skipped rather than failing.
        /// </summary>
        private static bool Prepare() { return ListType != null; }

        private static MethodBase TargetMethod()
        {
            return AccessTools.Constructor(ListType, new[] { typeof(string) });
        }

        private static void Postfix(object __instance)
        {
            try
            {
                FieldInfo tags = AccessTools.Field(ListType, "m_usageTags");
                FieldInfo names = AccessTools.Field(ListType, "m_usageTagDisplayNames");
                Piece.UsageTagFlags[] flags = tags != null
                    ? tags.GetValue(__instance) as Piece.UsageTagFlags[] : null;
                string[] labels = names != null
                    ? names.GetValue(__instance) as string[] : null;
                // The two tables are parallel by index; if the lengths differ, nothing is
                // appended, so tag and label cannot fall out of step.
                if (flags == null || labels == null || flags.Length != labels.Length
                    || Array.IndexOf(flags, Tag) >= 0) { return; }

                // Array.Resize builds new arrays, so they must be written back onto the instance.
                Array.Resize(ref flags, flags.Length + 1);
                Array.Resize(ref labels, labels.Length + 1);
                flags[flags.Length - 1] = Tag;
                labels[labels.Length - 1] = "RavenWatch";

                tags.SetValue(__instance, flags);
                names.SetValue(__instance, labels);
            }
            catch (Exception ex)
            {
                if (Plugin.Instance != null)
                { Plugin.Instance.Log("Build tab: " + ex.Message); }
            }
        }
    }
#endif
}
