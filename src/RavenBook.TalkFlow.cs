using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace WeldaVex
{
    internal static partial class RavenBook
    {
        private sealed partial class TalkFlow : MonoBehaviour
        {
            private readonly List<Item> _items = new List<Item>();

            // Lays out the turn's parts, measures the height each one has with the others
            // there too, then starts them all shut so they swell in one after another.
            private void Build(TalkTurn t)
            {
                var ls = t.Rows ?? new List<TalkRow>();
                if (t.Rel == null)
                    t.Rel = _keptRel; // no picture on this one: keep wearing last one's
                else
                    _keptRel = t.Rel;
                RelPaper(t.Rel);
                TMP_Text hint = null; // the hover tip, while its rows still hand it out
                // The rows below are built before the hint line exists. They get this closure
                // instead of the text, so they read whatever hint holds when the pointer arrives,
                // and null until the end of Build.
                Func<TMP_Text> hintv = () => hint;

                // Each row goes to the list of its kind.
                var ch0 = new List<int>(); // the ordinary answers
                var story = new List<int>(); // the story rows
                var tMind = new List<int>();
                var tShow = new List<int>();
                var sUst = new List<int>();
                var scrap = new List<int>();
                for (int j = 0; j < ls.Count; j++)
                    if (ls[j].Scrap) scrap.Add(j);
                    else if (ls[j].Story) story.Add(j);
                    else if (ls[j].Ring == 1) tMind.Add(j);
                    else if (ls[j].Ring == 2) tShow.Add(j);
                    else if (ls[j].Ring == 5) sUst.Add(j);
                    else ch0.Add(j);

                var dy = 0f; // when the line being put in now swells in

                if (!string.IsNullOrEmpty(t.You))
                {
                    var it = Add(_talkSaid);
                    T(it.R, "<size=80%><b>" + Lang.T("ТИ") + "</b></size>   «" + t.You + "»",
                        15f, PSoft, F.Italic, TextAlignmentOptions.TopLeft).textWrappingMode = TextWrappingModes.Normal;
                    // What you chose is what is spoken on: out before he answers.
                    When(it, 0f, InFor);
                    // The next line's start time begins after your own line has finished swelling
                    // in.
                    dy = InFor;
                }

                // The last ordinary line not said to the raven: with the menu, the answers
                // drop under it.
                var meLast = t.Lines.FindLastIndex(x => x.Kind == 0 && !x.ToRaven);
                var dropped = false;
                var from = t.Lines.Exists(x => x.Kind == 2 || x.Kind == 4) ? _talkWho : null;
                for (int i = 0; i < t.Lines.Count; i++)
                {
                    var l = t.Lines[i];
                    if (i > 0) // the breath between two lines: by how long the first one was
                    {
                        int ch = t.Lines[i - 1].Text.Length;
                        dy += l.Kind == 2 || l.Kind == 3
                            ? Mathf.Clamp(ch * CutPerChar, CutMin, CutMax)
                            : Mathf.Clamp(ch * PerChar, GapMin, 2f);
                    }
                    var it = Add(_talkSaid);
                    // This pairing needs a raven line, at least one raven answer, and a next line
                    // that is addressed to the raven. Otherwise the line is handled as a plain
                    // raven line.
                    if (l.Kind == 2 && sUst.Count > 0 && i + 1 < t.Lines.Count && t.Lines[i + 1].ToRaven)
                    {
                        // His line and the line said to him, one thing: his frame, then what
                        // was said to him and the answers you can give him back.
                        var v = t.Lines[i + 1];
                        var rf = TalkRavenFrame(it.R, l);
                        var said = TalkRavenBlock(rf, l, true);
                        var row = Rect("After", rf);
                        VBox(row, 6, TextAnchor.UpperLeft, 0, 0, 0, 0);
                        TalkBlock(row, v.Text, _talkWho);
                        T(row, Lang.T("твоя відповідь ворону"), 13f, RavenBook.TMind, F.Italic, TextAlignmentOptions.TopLeft);
                        var box = Rect("Answers", row);
                        VBox(box, 0, TextAnchor.UpperLeft, 0, 0, 0, 0);
                        var inked = l.Munin ? RavenBook.C("#4e3312") : RavenBook.C("#24384f");
                        for (int k = 0; k < sUst.Count; k++)
                            TalkLine(box, ls[sUst[k]], sUst[k], k < sUst.Count - 1, 17f, inked, false, hintv);
                        // Hidden until the swap, so the measured height covers only the frame and
                        // the dots. The swap then animates the item up to its full height.
                        row.gameObject.SetActive(false);
                        When(it, dy, InFor);
                        var one = l.Text; var two = v.Text;
                        // The swap is due once the swell and the dots have had their time. Update
                        // also waits for the item to be Done, so a late swell pushes the swap
                        // back.
                        it.SwapAt = Now + S(dy + Dots);
                        it.Swap = () =>
                        {
                            said.text = "«" + one + "»";
                            row.gameObject.SetActive(true);
                            NpcTalk.LineShown(two);
                        };
                        dy += Dots;
                        // Emptied here so the rows are not built a second time below, and so the
                        // unmatched-answers log only fires when no frame took them.
                        sUst.Clear(); // his picks after all, too: one row, not a second one
                        // Together with continue, this skips the next line, which is already shown
                        // inside this frame.
                        i++; // the line said to him, already spoken for
                        continue;
                    }
                    else if (l.Kind == 2)
                    {
                        // His answer, from the raven: the dots first, then his words are put
                        // where they stood.
                        var came = TalkRavenBlock(it.R, l, false);
                        When(it, dy, InFor); // the same swell as every line, no slide
                        var one = l.Text;
                        it.SwapAt = Now + S(dy + Dots); // the dots go up, then his words
                        it.Swap = () => came.text = "«" + one + "»";
                        dy += Dots;
                    }
                    else if (l.Kind == 3)
                    {
                        TalkAside(it.R, l); // a remark right among the words: no frame, a pause
                        When(it, dy, 0.5f);
                    }
                    else if (l.Kind == 1)
                    {
                        // Your words the raven repeats to you, before he answers.
                        T(it.R, "«" + l.Text + "»", 15f, PSoft, F.Italic, TextAlignmentOptions.TopLeft).textWrappingMode = TextWrappingModes.Normal;
                        When(it, dy, InFor);
                    }
                    else
                    {
                        TalkBlock(it.R, l.Text, l.Kind == 4 ? l.Name : from);
                        if (l.Kind == 4)
                            // A named speaker's words thicken once and are not spoken on.
                            When(it, dy, InFor);
                        else
                        {
                            // The line said on, when it starts being shown.
                            var spoken = l.Text;
                            it.Shown = () => NpcTalk.LineShown(spoken);
                            // And with the menu, the ordinary answers drop under it.
                            if (t.Menu && i == meLast && ch0.Count > 0)
                            {
                                dropped = true;
                                var box = Rect("Answers", it.R);
                                VBox(box, 0, TextAnchor.UpperLeft, 8, 8, 0, 4);
                                for (int k = 0; k < ch0.Count; k++)
                                {
                                    TalkLine(box, ls[ch0[k]], ch0[k], k < ch0.Count - 1, 17f, RavenBook.PInk, false, hintv);
                                }
                            }
                            When(it, dy, InFor);
                        }
                    }
                }

                if (TalkNotes.Count > 0) // quest and black-note lines
                {
                    var it = Add(_talkSaid);
                    var n = Rect("Notes", it.R);
                    VBox(n, 2f, TextAnchor.UpperLeft, 8, 8, 2, 4);
                    foreach (var kv in TalkNotes)
                        T(n, kv.Key, 15f, kv.Value ? RavenBook.TUp : RavenBook.TDown, F.Italic, TextAlignmentOptions.TopLeft)
                            .textWrappingMode = TextWrappingModes.Normal;
                    // The notes are emptied once they are shown, so the next turn does not show
                    // them again.
                    TalkNotes.Clear();
                    // Starts one swell-length after the last line's start, so the notes come once
                    // the words are in.
                    When(it, dy + InFor, InFor);
                }

                // The answers below the talk, each one swelling in a little after the last.
                // When the menu dropped the ordinary ones under a line, they are not repeated.
                var aly = 0.35f; // when the first one below swells in
                {
                    if (!dropped)
                        for (int i = 0; i < ch0.Count; i++)
                        {
                            var it = Add(_talkLow);
                            TalkLine(it.R, ls[ch0[i]], ch0[i], i < ch0.Count - 1, 17f, PInk, false, hintv);
                            When(it, aly, AnsFor);
                            aly += AnsEvery;
                        }
                    if (story.Count > 0) // the stuff you did: said when Hugin says your story
                    {
                        var it = Add(_talkLow);
                        TalkStory(it.R, ls, story, hintv);
                        When(it, aly, AnsFor);
                        aly += AnsEvery;
                    }
                    if (t.Scrap != null)
                    {
                        var it = Add(_talkLow);
                        TalkPinned(it.R, t.Scrap, ls, scrap, hintv);
                        When(it, aly, AnsFor);
                        aly += AnsEvery;
                    }
                    if (tMind.Count > 0)
                    {
                        var it = Add(_talkLow);
                        TalkMind(it.R, ls, tMind, hintv);
                        When(it, aly, AnsFor); aly += AnsEvery;
                    }
                    if (tShow.Count > 0)
                    {
                        var it = Add(_talkLow);
                        // The item just added is already a child of the lower area, so a count
                        // above one means something sits above it.
                        if (dropped || _talkLow.childCount > 1) Divider(it.R, Lang.T("твоє"));
                        TalkChips(it.R, ls, tShow, hintv);
                        When(it, aly, AnsFor);
                        aly += AnsEvery;
                    }
                    if (sUst.Count > 0)
                        // Answers to the raven with no line of his to go under: only logged.
                        Npcs.Log("talk: answers to the raven with no raven's frame for them (" + sUst.Count + ")");
                }

                // The hint line is only made when at least one row has a tip. It shows at once
                // with no swell, so there is never a moment when a tip has nowhere to go.
                if (ls.Exists(r => !string.IsNullOrEmpty(r.Tip))) // the hover hint line, for the last
                {
                    var it = Add(_talkLow);
                    hint = T(it.R, "", TalkHang, PSoft, F.Italic, TextAlignmentOptions.TopLeft);
                    hint.gameObject.AddComponent<LayoutElement>().minHeight = 20f;
                    When(it, 0f, 0f);
                }

                LayoutRebuilder.ForceRebuildLayoutImmediate(_talkScroll);
                // which height each one will have once the others are there too
                foreach (var it in _items)
                {
                    // Every item is measured while all of them still have full height. After that
                    // each one is collapsed to zero, so the swell grows back to the height it has
                    // among the others.
                    it.To = LayoutUtility.GetPreferredHeight(it.R);
                    it.From = 0;
                    it.Le.preferredHeight = 0;
                    it.Cg.alpha = 0;
                    // Rows can't be clicked until their swell finishes; the Done branch in Update
                    // turns raycasts back on.
                    it.Cg.blocksRaycasts = false;
                }
                var sum = 0f;
                foreach (var it in _items) sum += it.To;
                var total = LayoutUtility.GetPreferredHeight(_talkScroll);
                // Shrinks the column to fit 1046 units. For example, a preferred height of 1569
                // gives a fit of about 0.667, and anything up to 1046 stays at 1.
                var fit = total > 1046f ? 1046f / total : 1f;
                _talkScroll.localScale = Vector3.one * fit;
                // The margins follow the words' own width, shrunk or not.
                if (t.Rel != null)
                    RelMargins(_talkPaper, t.Rel, 40f + TalkW * fit + 8f);
                // Runs one tick at once so items whose start time is zero get their first frame
                // now instead of one frame later with zero height.
                Update(); // and right away: swells in and dots lit start now
            }

            private void Update()
            {
                var now = Now;
                var more = false;
                foreach (var it in _items)
                {
                    if (it.R == null) continue;
                    // a dot's turn: ... goes, his line comes
                    if (it.SwapAt >= 0f && now >= it.SwapAt && it.Done)
                    {
                        it.SwapAt = -1f;
                        var was = Height(it);
                        it.Swap?.Invoke();
                        it.Le.preferredHeight = -1;
                        LayoutRebuilder.ForceRebuildLayoutImmediate(it.R);
                        it.From = was;
                        it.To = LayoutUtility.GetPreferredHeight(it.R);
                        it.Le.preferredHeight = was;
                        // Grow is false, so the alpha stays at 1 during this resize. Only the
                        // height moves.
                        it.At = now; it.Dur = S(0.2f); it.Done = false; it.Grow = false;
                        it.Mask.enabled = true; // so its swell does not show outside the sheet
                    }
                    if (it.SwapAt >= 0f) more = true;
                    if (it.Done) continue;
                    more = true;
                    if (now < it.At) continue;
                    // Shown is cleared before it is called, so it fires only once, on the first
                    // frame the item's start time has passed.
                    if (it.Shown != null) { var f = it.Shown; it.Shown = null; f(); }
                    // A duration of zero or less jumps straight to the end.
                    var u = it.Dur <= 0 ? 1f : Mathf.Clamp01((now - it.At) / it.Dur);
                    // Smoothstep easing: at u = 0.25 the value k is about 0.156, at 0.5 it is 0.5,
                    // and at 1 it is 1.
                    var k = u * u * (3 - 2 * u);
                    it.Le.preferredHeight = Mathf.Lerp(it.From, it.To, k);
                    it.Cg.alpha = it.Out ? 1 - k : (it.Grow ? k : 1f);
                    if (u >= 1f)
                    {
                        it.Done = true;
                        // A preferred height of -1 hands the size back to the layout. The mask is
                        // only needed while the height is still animating.
                        if (!it.Out) { it.Le.preferredHeight = -1; it.Cg.alpha = 1f; it.Cg.blocksRaycasts = true; it.Mask.enabled = false; }
                    }
                }
                if (_next != null && now >= _buildAt)
                {
                    // The pause is over: the old lines go and the next turn is built.
                    var next = _next; _next = null;
                    // Returns right after building, so this frame's rebuild and disable checks run
                    // against the new items, not the cleared ones.
                    Clear();
                    Build(next);
                    return;
                }
                if (more && _talkScroll != null) LayoutRebuilder.MarkLayoutForRebuild(_talkScroll);
                // The component turns itself off when nothing is animating or waiting. Something
                // else must enable it again.
                if (!more && _next == null) enabled = false;
            }

            private sealed class Item
            {
                public RectTransform R;
                public LayoutElement Le;
                public CanvasGroup Cg;
                public RectMask2D Mask;
                /// <summary>
                /// A SwapAt of -1 means no swap is pending.
                /// </summary>
                public float At, Dur, From, To = -1;
                public bool Out, Done, Grow;
                public float SwapAt = -1;
                public Action Swap;
                public Action Shown;
            }
        }

        // The alert's pane over a blurred copy of what is behind the talk, faded in and out.
        internal sealed class TalkAlertLook : MonoBehaviour
        {
            internal CanvasGroup Group;
            internal TMP_Text Words;
            internal RectTransform Box;
            internal RectTransform Frame;
            internal RawImage Soft;
            internal string Next; // the other words, put in while this one is still up
            internal bool Gone; // mod turned off: faded, and then torn down

            private bool _ready;
            private RenderTexture _pic;
            private Texture2D _shot;
            private void Start() => StartCoroutine(Take());

            private IEnumerator Take()
            {
                // Reading the screen is only valid once the frame has been drawn, which is why
                // this waits for the end of the frame.
                yield return new WaitForEndOfFrame(); // after the scene is drawn, not in the middle of it
                var was = RenderTexture.active;
                try { if (!Gone) Lay(); }
                catch (Exception e) { Debug.LogWarning("[RavenWatch] the talk's blur: " + e.Message); }
                // The render target is restored even when Lay throws. Ready is set in any case, so
                // the fade in Update still runs.
                RenderTexture.active = was;
                _ready = true;
            }

            // The pane sized and placed over the talk's sheet, then what is behind it blurred.
            private void Lay()
            {
                var r = _talkPaper; if (r == null) return;
                var c = new Vector3[4];
                r.GetWorldCorners(c);
                // the pane's own shrink, and the sheet's against it
                var scale = Mathf.Max(0.0001f, Box.lossyScale.x);
                var f = r.lossyScale.x / scale;
                // The captured rectangle is clamped to the screen. If it ends up smaller than 8
                // pixels on either side, no blur is made and the frame stays hidden.
                var x = Mathf.Max(0f, c[0].x);
                var y = Mathf.Max(0f, c[0].y);
                var w = Mathf.Min(c[2].x, Screen.width) - x;
                var h = Mathf.Min(c[2].y, Screen.height) - y;
                if (w < 8 || h < 8) return;
                Box.sizeDelta = new Vector2(w / scale - 56 * f, Box.sizeDelta.y);
                Box.position = new Vector3(x + w * .5f, y + h * .5f, 0);
                Blur(x, y, w, h, scale);
            }

            private void Blur(float x, float y, float w, float h, float scale)
            {
                var shot = new Texture2D(Mathf.RoundToInt(w), Mathf.RoundToInt(h), TextureFormat.RGB24, false);
                // A null target makes ReadPixels read the screen itself, not whatever texture was
                // active.
                RenderTexture.active = null;
                shot.ReadPixels(new Rect(x, y, shot.width, shot.height), 0, 0, false);
                shot.Apply(false);
                shot.filterMode = FilterMode.Bilinear;
                shot.wrapMode = TextureWrapMode.Clamp;
                _shot = shot;

                // Halved down to about a sixth of each side: the halvings are the blur.
                var tw = Mathf.Max(8, Mathf.RoundToInt(w / 6));
                var th = Mathf.Max(8, Mathf.RoundToInt(h / 6));
                var a = Temp(shot.width / 2, shot.height / 2);
                Graphics.Blit(shot, a);
                // The capture is freed as soon as it has been copied. _shot only holds it so
                // OnDestroy can free it if something throws in between.
                UnityEngine.Object.Destroy(shot);
                _shot = null;
                while (a.width > tw)
                {
                    var to = Temp(Mathf.Max(tw, a.width / 2), Mathf.Max(th, a.height / 2));
                    Graphics.Blit(a, to);
                    RenderTexture.ReleaseTemporary(a);
                    a = to;
                }
                // and doubled back up, while still less than half the pane's width
                while (a.width * 2 < w)
                {
                    var to = Temp(a.width * 2, a.height * 2);
                    Graphics.Blit(a, to);
                    RenderTexture.ReleaseTemporary(a);
                    a = to;
                }
                _pic = new RenderTexture(a.width, a.height, 0);
                _pic.filterMode = FilterMode.Bilinear;
                Graphics.Blit(a, _pic);
                RenderTexture.ReleaseTemporary(a);

                // The frame covers the captured part of the screen, in the pane's own scale.
                Frame.anchorMin = Frame.anchorMax = Frame.pivot = Vector2.zero;
                Frame.position = new Vector3(x, y, 0);
                Frame.sizeDelta = new Vector2(w / scale, h / scale);
                Soft.texture = _pic;
                Frame.gameObject.SetActive(true);
                Frame.SetAsFirstSibling();
            }

            /// <summary>
            /// Every temporary texture is at least 8 by 8 with bilinear filtering. Each caller must
            /// release it.
            /// </summary>
            private static RenderTexture Temp(int w, int h)
            { var t = RenderTexture.GetTemporary(Mathf.Max(8, w), Mathf.Max(8, h), 0); t.filterMode = FilterMode.Bilinear; return t; }

            private void OnDestroy()
            {
                if (_pic != null) { _pic.Release(); UnityEngine.Object.Destroy(_pic); }
                if (_shot != null) UnityEngine.Object.Destroy(_shot);
            }

            void Update()
            {
                if (!_ready) return;
                // A full fade from 0 to 1 takes 0.35 s of unscaled time, so it still runs while
                // the game is paused.
                float dt = Time.unscaledDeltaTime / 0.35f;
                if (Gone || Next != null || Time.unscaledTime >= _alertUntil)
                {
                    Group.alpha = Mathf.MoveTowards(Group.alpha, 0f, dt);
                    // New words are put in only at full transparency, so the swap is never
                    // visible. The next frames then fade back in.
                    if (Group.alpha > 0f) return;
                    // The static reference is cleared only if it still points to this alert, so a
                    // newer alert is left alone.
                    if (Gone) { if (_alert == this) _alert = null; Destroy(gameObject); }
                    else if (Next != null)
                    {
                        Words.text = AlertQuote(Next);
                        Next = null;
                        // the same frame as the text: the lines do not wait for the next build
                        LayoutRebuilder.ForceRebuildLayoutImmediate(Box);
                    }
                }
                else Group.alpha = Mathf.MoveTowards(Group.alpha, 1f, dt);
            }
        }

        // A row's tip, put into the hint line while the pointer is on the row.
        internal sealed class TalkTipLater : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
        {
            internal Func<TMP_Text> Hint;
            internal string Text;
            public void OnPointerEnter(PointerEventData e)
            { var h = Hint?.Invoke(); if (h != null) h.text = Text; }
            public void OnPointerExit(PointerEventData e)
            { var h = Hint?.Invoke(); if (h != null && h.text == Text) h.text = ""; }
        }
        internal sealed class ShowWhilePointed : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
        {
            internal GameObject Box;
            public void OnPointerEnter(PointerEventData e)
            {
                // Moved last so it draws above its siblings, and laid out at once so it never
                // shows for one frame at a stale size.
                if (Box != null) { Box.SetActive(true); Box.transform.SetAsLastSibling(); LayoutRebuilder.ForceRebuildLayoutImmediate((RectTransform)Box.transform); }
            }
            public void OnPointerExit(PointerEventData e)
            {
                if (Box != null) Box.SetActive(false);
            }
        }
        internal sealed class TalkKeys : MonoBehaviour
        {
            // The talk ticks every frame, and Escape closes it while it is open.
            void Update()
            {
                NpcTalk.Tick();
                if (_talkRoot != null && Input.GetKeyDown(KeyCode.Escape))
                    TalkClose();
            }
        }
        // Each ring's look, for the column the raven shows while you talk.
        internal sealed class TalkKnot
        {
            public bool Cut;
            public string Word = "", Deed = "", Does = ""; // told of you / of your bequest / its work
        }

        // How the NPC stands: two scores and the words for them, and the rings.
        internal sealed class TalkRel
        {
            public string Tip;                            // on hover
            public float Now = 50f, ToYou = 50f;          // both axes are 0–100
            public string NowWord = "", YouWord = "";     // those scores, in words
            public readonly List<TalkKnot> Knots = new List<TalkKnot>();
        }
    }
}
