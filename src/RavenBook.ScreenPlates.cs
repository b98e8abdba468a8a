/*
 * Builds and runs small screen-space UI pieces with Unity UI and TextMeshPro: a hover tip beside
 * sheet rows, a key and state watcher that closes an open sheet, reusable overlay plates, a
 * mouse-following hover line, and the timing side of a talk panel. Hover components only record
 * what to show; the owning objects do the layout and placement. A ScreenPlate must get Set or
 * SetLine before Place, and Place must run every frame, because its ScreenPlateLife hides it after
 * more than one frame without a Place. WinTip works the same way: WinTipHover sets its text
 * provider, and Tick, called by its owner each frame, fetches, sizes and positions it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace WeldaVex
{
    internal static partial class RavenBook
    {
        internal sealed partial class SheetTipLater : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
        {
            /// <summary>
            /// Fills the shared sheet tip, lifts it above its siblings, and places it beside the
            /// hovered row. It is then kept within 8 px of the bottom and right screen edges. The
            /// work stops early if the tip, the edge rect or Row is missing.
            /// </summary>
            public void OnPointerEnter(PointerEventData e)
            {
                if (_sheetTip == null || _sheetEdge == null || Row == null) return;
                if (Lit != null) Lit.color = LitOn;
                _sheetTipHead.text = Head ?? "";
                _sheetTipHead.gameObject.SetActive(!string.IsNullOrEmpty(Head));
                _sheetTipText.text = SheetTipLines(Text);
                _sheetTip.gameObject.SetActive(true);
                _sheetTip.SetAsLastSibling();
                // The layout must be rebuilt now so that the corners read below reflect the new
                // text's size; otherwise clamping would use the previous tip's size.
                LayoutRebuilder.ForceRebuildLayoutImmediate(_sheetTip);
                Vector3[] row = new Vector3[4], edge = new Vector3[4], tip = new Vector3[4];
                // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so edge[2]
                // is the sheet's top-right corner and row[1] is the row's top-left corner.
                Row.GetWorldCorners(row);
                _sheetEdge.GetWorldCorners(edge);
                // Offsets are multiplied by the tip's world scale so the gaps stay proportional
                // when the canvas is scaled.
                float scale = _sheetTip.lossyScale.x;
                _sheetTip.position = new Vector3(edge[2].x + TalkHang * scale, row[1].y + GiftGap * scale, 0f);
                _sheetTip.GetWorldCorners(tip);
                // Example: if the tip's bottom lands at y = -20, it is shifted up by 28 so its
                // bottom sits at 8.
                if (tip[0].y < 8f) _sheetTip.position += new Vector3(0f, 8f - tip[0].y, 0f);
                if (tip[2].x > Screen.width - 8f) _sheetTip.position += new Vector3(Screen.width - 8f - tip[2].x, 0f, 0f);
            }
            public void OnPointerExit(PointerEventData e)
            {
                // The highlight is reset even when the tip itself is already gone.
                if (Lit != null) Lit.color = LitOff;
                if (_sheetTip != null) _sheetTip.gameObject.SetActive(false);
            }
        }

        internal sealed class SheetKeys : MonoBehaviour
        {
            /// <summary>
            /// Fades in once: alpha climbs to 1, then the CanvasGroup component is destroyed and
            /// the field cleared so this branch stops running.
            /// </summary>
            internal CanvasGroup Fade;
            internal Func<bool> Stay;
            /// <summary>
            /// _opened is the scaled game time at Start; _nextStay throttles the Stay check.
            /// </summary>
            private float _opened, _nextStay;
            private void Start() { _opened = Time.time; }
            private void Update()
            {
                if (Fade != null)
                {
                    // The step is unscaledDeltaTime / SheetFade, so a fade from 0 takes SheetFade
                    // real seconds even when the game is paused or slowed.
                    Fade.alpha = Mathf.MoveTowards(Fade.alpha, 1f, Time.unscaledDeltaTime / SheetFade);
                    if (Fade.alpha >= 1f) { Destroy(Fade); Fade = null; }
                }
                // Escape is checked every frame, before the throttle, so it always closes the
                // sheet at once.
                if (Input.GetKeyDown(KeyCode.Escape)) { HideSheet(); return; }
                Player p = Player.m_localPlayer;
                // Only a hit newer than the moment the sheet opened closes it; earlier hits are
                // ignored.
                if (p == null || p.IsDead() || Senses.HurtByFoeAt > _opened) { HideSheet(); return; }
                if (Time.time < _nextStay) return;
                // Stay is polled at most once per 0.5 s of scaled time; a false result closes the
                // sheet.
                _nextStay = Time.time + 0.5f;
                if (Stay != null && !Stay()) HideSheet();
            }
        }

        internal sealed class ScreenPlate
        {
            private readonly string _name;
            private readonly int _order;
            private GameObject _root;
            private RectTransform _box, _rule;
            private TMP_Text _title, _desc;
            private string _t, _d, _line;
            private float _w, _s, _h;
            /// <summary>
            /// Starts far in the past so a fresh plate counts as unplaced until Place stamps a
            /// frame.
            /// </summary>
            internal int Shown = -10;

            /// <summary>
            /// Nothing is built here; Make runs lazily on the first Set or SetLine.
            /// </summary>
            internal ScreenPlate(string name, int order) { _name = name; _order = order; }

            /// <summary>
            /// Creates an overlay canvas at the given sorting order that survives scene loads, with
            /// a ScreenPlateLife pointing back at this plate. The box and its three children are
            /// anchored and pivoted at the top-left, so positions count right and down from the
            /// top-left corner. Raycasts are turned off on every Image, so the plate never blocks
            /// pointer input.
            /// </summary>
            private void Make()
            {
                EnsureGameFont();
                _root = new GameObject(_name, typeof(RectTransform));
                Canvas c = _root.AddComponent<Canvas>();
                c.renderMode = RenderMode.ScreenSpaceOverlay;
                c.sortingOrder = _order;
                UnityEngine.Object.DontDestroyOnLoad(_root);
                _root.AddComponent<ScreenPlateLife>().Plate = this;
                _box = Rect("Plate", _root.transform);
                _box.anchorMin = _box.anchorMax = _box.pivot = new Vector2(0f, 1f);
                TipPlate(_box, AlertCorner);
                _title = T(_box, "", 17f, TipTitle, F.Head, TextAlignmentOptions.TopLeft);
                _rule = Rect("Rule", _box);
                Image rule = _rule.gameObject.AddComponent<Image>();
                rule.color = A(Gold, 0.3f);
                rule.raycastTarget = false;
                _desc = T(_box, "", TalkHang, BookArt.TipInk, F.Body, TextAlignmentOptions.TopLeft);
                foreach (RectTransform r in new RectTransform[] { _title.rectTransform, _rule, _desc.rectTransform })
                    r.anchorMin = r.anchorMax = r.pivot = new Vector2(0f, 1f);
                foreach (Image i in _root.GetComponentsInChildren<Image>(true)) i.raycastTarget = false;
            }
            /// <summary>
            /// Lays out title, rule and description at width w and scale s, and returns the box
            /// height. Example with s = 1, a 20 px title and a 40 px description: height =
            /// AlertCorner + 20 + 5 + 6 + 40 + 11 = AlertCorner + 82. The rule is at most 140 px
            /// wide and at least 1 px tall.
            /// </summary>
            internal float Set(string title, string desc, float w, float s)
            {
                if (_root == null) Make();
                // The cache compares the raw strings, so Grammar.Fix runs only on a change; a
                // pending single-line state (_line set) forces a rebuild.
                if (_line == null && title == _t && desc == _d && w == _w && s == _s) return _h;
                // Clearing _line makes a later SetLine with the same text rebuild instead of
                // returning stale sizes.
                _t = title; _d = desc; _w = w; _s = s; _line = null;
                title = Grammar.Fix(title);
                desc = Grammar.Fix(desc);
                bool ht = !string.IsNullOrEmpty(title), hd = !string.IsNullOrEmpty(desc);
                float pad = TalkHang * s, wrap = w - 2 * pad, top = AlertCorner * s;
                _title.gameObject.SetActive(ht);
                _rule.gameObject.SetActive(ht && hd);
                _desc.gameObject.SetActive(hd);
                if (ht)
                {
                    _title.fontSize = 17f * s;
                    _title.text = title;
                    // Height is measured at the wrap width, so long titles grow downward rather
                    // than widening the box.
                    float th = _title.GetPreferredValues(title, wrap, 0f).y;
                    _title.rectTransform.anchoredPosition = new Vector2(pad, -top);
                    _title.rectTransform.sizeDelta = new Vector2(wrap, th);
                    top += th;
                    if (hd)
                    {
                        top += 5f * s;
                        _rule.anchoredPosition = new Vector2(pad, -top);
                        _rule.sizeDelta = new Vector2(Mathf.Min(wrap, 140f * s), Mathf.Max(1f, s));
                        top += 6f * s;
                    }
                }
                if (hd)
                {
                    _desc.fontSize = TalkHang * s;
                    _desc.text = desc;
                    float dh = _desc.GetPreferredValues(desc, wrap, 0f).y;
                    _desc.rectTransform.anchoredPosition = new Vector2(pad, -top);
                    _desc.rectTransform.sizeDelta = new Vector2(wrap, dh);
                    top += dh;
                }
                _h = top + 11f * s;
                _box.sizeDelta = new Vector2(w, _h);
                return _h;
            }
            /// <summary>
            /// Sizes the box to one text block's natural size. Example: s = 1 and a measured size
            /// of 100 x 18 give a height of ceil(18 + 14) = 32 and a width of ceil(102 + 2 *
            /// TalkHang).
            /// </summary>
            internal Vector2 SetLine(string text, float s)
            {
                if (_root == null) Make();
                if (text == _line && s == _s) return new Vector2(_w, _h);
                _line = text; _s = s;
                // Clearing the title and description cache makes the next Set rebuild even with
                // its old arguments.
                _t = _d = null;
                _title.gameObject.SetActive(false);
                _rule.gameObject.SetActive(false);
                _desc.gameObject.SetActive(true);
                float pad = TalkHang * s, top = 7f * s;
                _desc.fontSize = TalkHang * s;
                _desc.text = text;
                // No width is given, so the box takes the text's natural size instead of wrapping.
                Vector2 n = _desc.GetPreferredValues(text);
                _desc.rectTransform.anchoredPosition = new Vector2(pad, -top);
                _desc.rectTransform.sizeDelta = new Vector2(n.x + 2f, n.y);
                _w = Mathf.Ceil(n.x + 2f + 2 * pad);
                _h = Mathf.Ceil(n.y + 2f * top);
                _box.sizeDelta = new Vector2(_w, _h);
                return new Vector2(_w, _h);
            }
            /// <summary>
            /// Does nothing before the plate is built. y counts downward from the top and is
            /// negated to match the top-left anchor. Each call stamps the current frame, which
            /// keeps the plate alive for ScreenPlateLife.
            /// </summary>
            internal void Place(float x, float y)
            {
                if (_root == null) return;
                Vector2 at = new Vector2(x, -y);
                if (_box.anchoredPosition != at) _box.anchoredPosition = at;
                Shown = Time.frameCount;
                if (!_root.activeSelf) _root.SetActive(true);
            }
            internal void Hide()
            {
                if (_root != null && _root.activeSelf) _root.SetActive(false);
            }
        }

        /// <summary>Hides the plate once a frame has passed without it being placed.</summary>
        internal sealed class ScreenPlateLife : MonoBehaviour
        {
            internal ScreenPlate Plate;
            /// <summary>
            /// Example: placed on frame 100, the plate is still shown on frame 101 (a difference of
            /// 1) and hidden on frame 102.
            /// </summary>
            private void LateUpdate() { if (Plate != null && Time.frameCount - Plate.Shown > 1) Plate.Hide(); }
        }

        /// <summary>A hover line that follows the mouse over our own windows.</summary>
        internal sealed class WinTip
        {
            /// <summary>
            /// Maximum wrap width of the text; the box adds 28 px around it.
            /// </summary>
            private readonly float _width;
            private RectTransform _box;
            private TMP_Text _text;
            private Func<string> _fn;
            /// <summary>
            /// _asked is the provider whose text _said holds, and _askAt is when it is fetched
            /// again.
            /// </summary>
            private Func<string> _asked;
            private string _said = null;
            private float _askAt;

            internal WinTip(float width) { _width = width; }
            internal Func<string> Fn { get { return _fn; } set { _fn = value; } }

            /// <summary>
            /// The object must be a raycast target to receive pointer events, so a fully
            /// transparent Image is added when it has no Graphic. An existing hover component is
            /// reused, so attaching again replaces the text instead of stacking handlers.
            /// </summary>
            internal void Attach(GameObject g, Func<string> text)
            {
                Graphic own = g.GetComponent<Graphic>();
                if (own != null) own.raycastTarget = true;
                else g.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
                WinTipHover h = g.GetComponent<WinTipHover>();
                if (h == null) h = g.AddComponent<WinTipHover>();
                h.Tip = this;
                h.Text = text;
            }

            internal void Hide() { _fn = null; _asked = null; if (_box != null) _box.gameObject.SetActive(false); }

            /// <summary>
            /// Builds the box on first use under root, which must be a RectTransform. The text is
            /// fetched at most every 0.5 s of unscaled time, or at once when the provider changes,
            /// and is resized only when it differs. The box opens 18 px right of and below the
            /// mouse, and flips sides when that would leave the root.
            /// </summary>
            internal void Tick(Transform root, bool quiet)
            {
                if (_box == null)
                {
                    _box = Rect("Tip", root);
                    _box.anchorMin = _box.anchorMax = new Vector2(0.5f, 0.5f);
                    _box.pivot = new Vector2(0f, 1f);
                    TipPlate(_box, 8f);
                    foreach (Image bg in _box.GetComponentsInChildren<Image>(true)) bg.raycastTarget = false;
                    _text = T(_box, "", 15f, BookArt.TipInk, F.Body, TextAlignmentOptions.TopLeft);
                    Stretch(_text.rectTransform, Vector2.zero, Vector2.one,
                        new Vector2(TalkHang, GiftGap), new Vector2(-14f, -12f));
                    _text.richText = true;
                    _text.raycastTarget = false;
                }
                if (_fn == null || quiet)
                {
                    // Forgetting the last provider makes the next hover fetch its text
                    // immediately.
                    _asked = null;
                    if (_box.gameObject.activeSelf) _box.gameObject.SetActive(false);
                    return;
                }
                if (_fn != _asked || Time.unscaledTime >= _askAt)
                {
                    _asked = _fn;
                    _askAt = Time.unscaledTime + 0.5f;
                    // A throwing provider yields null, which hides the tip rather than breaking
                    // the tick.
                    try { _said = Grammar.Fix(_fn()); } catch { _said = null; }
                }
                if (string.IsNullOrEmpty(_said))
                {
                    if (_box.gameObject.activeSelf) _box.gameObject.SetActive(false);
                    return;
                }
                if (_text.text != _said)
                {
                    _text.text = _said;
                    Vector2 n = _text.GetPreferredValues(_said, _width, 0f);
                    float wd = Mathf.Min(_width, n.x) + 28f;
                    // Height is measured again at the final text width, because the text may wrap
                    // differently there than at the maximum width.
                    _box.sizeDelta = new Vector2(wd, _text.GetPreferredValues(_said, wd - 28f, 0f).y + 24f);
                }
                _box.gameObject.SetActive(true);
                _box.SetAsLastSibling();
                RectTransform up = (RectTransform)root;
                Vector2 p;
                // A null camera converts the mouse position as for an overlay canvas.
                RectTransformUtility.ScreenPointToLocalPointInRectangle(up, Input.mousePosition, null, out p);
                Vector2 half = up.rect.size / 2f, sz = _box.sizeDelta;
                float x = p.x + 18f, y = p.y - 18f;
                // Example: with a half-width of 960, the mouse at x = 800 and a box 200 wide, 818
                // + 200 > 952, so x becomes 800 - GiftGap - 200.
                if (x + sz.x > half.x - 8f) x = p.x - GiftGap - sz.x;
                if (y - sz.y < -half.y + 8f) y = p.y + GiftGap + sz.y; // below would leave the screen: go over it
                _box.anchoredPosition = new Vector2(x, y);
            }
        }

        internal sealed class WinTipHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
        {
            internal WinTip Tip;
            internal Func<string> Text;
            public void OnPointerEnter(PointerEventData e) { if (Tip != null) Tip.Fn = Text; }
            /// <summary>
            /// Exit and disable clear the provider only if it is still this object's, so entering a
            /// new target before leaving the old one is not undone.
            /// </summary>
            public void OnPointerExit(PointerEventData e) { if (Tip != null && Tip.Fn == Text) Tip.Fn = null; }
            private void OnDisable() { if (Tip != null && Tip.Fn == Text) Tip.Fn = null; }
        }

        /// <summary>A click on the talk hurries its lines along.</summary>
        internal sealed class TalkSkip : MonoBehaviour, IPointerClickHandler
        {
            /// <summary>
            /// A click does nothing when no talk flow exists.
            /// </summary>
            public void OnPointerClick(PointerEventData e) { if (_talkFlow != null) _talkFlow.Rush(); }
        }

        private sealed partial class TalkFlow : MonoBehaviour
        {
            private const float Lit = 0.14f;
            private const float OutFor = 0.3f, InFor = 0.25f;
            private const float AnsFor = 0.22f, AnsStart = 0.35f, AnsEvery = 0.09f, Dots = 0.7f;
            private const float GapMin = 0.6f, GapMax = 2f, PerChar = 0.022f;
            private const float CutMin = 0.8f, CutMax = 1.4f, CutPerChar = 0.015f;

            /// <summary>
            /// _next is the turn waiting to be built once the fade-out ends, at _buildAt; Folding
            /// is true while it waits.
            /// </summary>
            private TalkTurn _next;
            private TalkRel _keptRel;
            private float _buildAt;

            internal bool Folding { get { return _next != null; } }
            private static float Now { get { return Time.unscaledTime; } }
            /// <summary>
            /// In instant mode every delay and duration becomes zero.
            /// </summary>
            private static float S(float v) { return TalkInstant ? 0f : v; }

            /// <summary>
            /// A fresh turn, an empty panel or instant mode rebuilds at once. Otherwise each item
            /// is clipped and shrinks from its current height to 0 over OutFor, starting after Lit.
            /// The new turn is built after 0.14 + 0.3 = 0.44 s. Raycasts are blocked so the fading
            /// rows can't be clicked.
            /// </summary>
            internal void Next(TalkTurn t, bool fresh)
            {
                enabled = true;
                if (fresh || _items.Count == 0 || TalkInstant)
                {
                    Clear();
                    Build(t);
                    return;
                }
                _next = t;
                _buildAt = Now + Lit + OutFor;
                foreach (Item i in _items)
                {
                    i.Cg.blocksRaycasts = false;
                    i.Out = true; i.Grow = false;
                    i.Mask.enabled = true;
                    i.From = Height(i);
                    i.To = 0f;
                    i.At = Now + Lit; i.Dur = OutFor;
                    i.Done = false;
                    i.SwapAt = -1f;
                    i.Shown = null;
                }
            }

            /// <summary>
            /// Items already fading out are left alone; the others have pending swaps and starts
            /// pulled to now with zero duration.
            /// </summary>
            internal void Rush()
            {
                enabled = true;
                float now = Now;
                foreach (Item i in _items)
                {
                    if (i.Out) continue;
                    if (i.SwapAt > now) i.SwapAt = now;
                    if (!i.Done && i.At > now) { i.At = now; i.Dur = 0f; } // next frame lands them all
                }
                NpcTalk.IdleStir();
            }

            /// <summary>
            /// A preferredHeight of -1, as set in Add, means no height is forced, so the current
            /// rect height is used.
            /// </summary>
            private static float Height(Item i) { return i.Le.preferredHeight >= 0f ? i.Le.preferredHeight : i.R.rect.height; }

            private void Clear()
            {
                foreach (Item i in _items)
                    if (i.R != null) { i.R.SetParent(null, false); Destroy(i.R.gameObject); }
                _items.Clear();
                _talkFills.Clear();
                if (_talkPaper != null) Drop(_talkPaper, RelName);
                if (_talkRoot != null) Drop(_talkRoot.transform, "Why");
            }

            /// <summary>
            /// Removes every child with this name: after a child is detached, Find no longer
            /// returns it, so the loop ends once none remain.
            /// </summary>
            private static void Drop(Transform parent, string name)
            {
                for (Transform t = parent.Find(name); t != null; t = parent.Find(name))
                { t.SetParent(null, false); Destroy(t.gameObject); }
            }

            private Item Add(RectTransform parent)
            {
                RectTransform r = Rect("Item", parent);
                VBox(r, 0f, TextAnchor.UpperLeft, 0, 0, 0, 0);
                RectMask2D m = r.gameObject.AddComponent<RectMask2D>();
                // Negative right and top padding widens the clip area 28 px past those edges, so
                // only the left and bottom edges clip tightly.
                m.padding = new Vector4(0, 0, -28f, -28f);
                LayoutElement le = r.gameObject.AddComponent<LayoutElement>();
                le.preferredHeight = -1f; le.minHeight = 0f; le.flexibleHeight = 0f;
                CanvasGroup cg = r.gameObject.AddComponent<CanvasGroup>();
                Item i = new Item { R = r, Le = le, Cg = cg, Mask = m, Grow = true };
                _items.Add(i);
                return i;
            }

            /// <summary>
            /// Times are set relative to now, and are zeroed in instant mode.
            /// </summary>
            private static void When(Item i, float at, float dur) { i.At = Now + S(at); i.Dur = S(dur); }
        }

        internal sealed class TalkRow
        {
            public string Tip, Have;
            public int Ring;
            public bool Off, Story, Scrap;
            public string Text = "";
        }

        internal sealed class TalkScrap
        {
            public bool Promised;
            public string Item = "", Words = "", Pay = "", Left = "";
        }

        internal sealed class TalkSay
        {
            public int Kind;
            public bool Munin;
            public bool ToRaven;
            public string Text = "";
            public string Name = "";
        }

        private sealed class TalkTurn
        {
            public List<TalkSay> Lines;
            public List<TalkRow> Rows;
            public TalkRel Rel;
            public string You;
            public TalkScrap Scrap;
            public bool Menu;
        }
    }
}
