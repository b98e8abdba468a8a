/*
 * Builds a wooden notice board inside the sheet. On top sits a count plate with a mood marker;
 * below it, a left column of pinned notes and a right paper whose tab strip sits above a page
 * window. Building it fills the shared static handles (_boardTabs, _boardH, _boardMask,
 * _boardFade, _boardBody, _boardCount) that later calls rely on, and BoardDraw does nothing until
 * the tab strip exists. BoardDraw clears and rebuilds the tabs and the page from the chosen tab's
 * page delegate, then BoardSettle measures the page and hands any height or scale change to the
 * ease. Tab clicks and BoardRefresh both redraw through BoardDraw, but only a tab click asks for a
 * fade.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WeldaVex
{
    internal static partial class RavenBook
    {
        // the board's body: the count plate on top, the notes in the left
        // column, the tabbed pager and its actions on the right
        private static void BoardBody(RectTransform all, Board b)
        {
            var body = Rect("Planks", all);
            Fixed(body.gameObject, BoardBodyW);
            // The planks take a fixed width and are a raycast target, so a click on bare wood
            // stops at the board rather than reaching whatever lies behind it.
            var img = body.gameObject.AddComponent<Image>();
            img.sprite = BookArt.BoardWood;
            img.raycastTarget = true;
            Outline(body, BookArt.FrameFine(2f, 2f), C("#24170c"));
            VBox(body, BoardDown, TextAnchor.UpperLeft, 24, 24, 30, 24);

            // The count plate is added first, so it sits above the grid in the body's vertical
            // stack.
            BoardPlate(body, b);

            var grid = Rect("Grid", body);
            HBox(grid, 20, TextAnchor.UpperLeft);
            var left = Rect("Left", grid);
            VBox(left, TalkHang, TextAnchor.UpperLeft);
            Fixed(left.gameObject, BoardLeftW);
            // n counts the notes so each gets its own torn look: 7 for the first note, 8 for the
            // second, and so on.
            int n = 0;
            foreach (var note in b.Notes)
            {
                var paper = BoardPaper(left, 7 + n, false);
                var title = T(paper, note.Title, BoardDown, BTitle, F.Head, TextAlignmentOptions.TopLeft);
                title.characterSpacing = ChipTitleH;
                foreach (var g in note.Groups) BoardGroupRows(paper, g);
                n++;
            }
            var right = Rect("Right", grid);
            VBox(right, ChipTitleH, TextAnchor.UpperLeft);
            Fixed(right.gameObject, BoardRightW);
            // The right paper uses look 3 and two corner pins; it holds the tab band and the page
            // window.
            var rp = BoardPaper(right, 3, true);
            var stack = Rect("TabBand", rp);
            VBox(stack, 0f, TextAnchor.UpperLeft);
            _boardTabs = Rect("Tabs", stack);
            HBox(_boardTabs, 4, TextAnchor.LowerLeft, 0, 0, 4);
            var rule = Rect("Rule", stack);
            // A rule three units high under the tabs separates them from the page.
            Fixed(rule.gameObject, height: 3);
            var ri = rule.gameObject.AddComponent<Image>();
            ri.color = BRule; ri.raycastTarget = false;
            var window = Rect("PageWindow", rp);
            // A preferredHeight of -1 leaves the window's height unset until the first
            // BoardSettle, which reads that negative value as a first measure and skips the ease.
            _boardH = window.gameObject.AddComponent<LayoutElement>();
            _boardH.minHeight = 0f; _boardH.preferredHeight = -1f; _boardH.flexibleHeight = 0f;
            // off by default: the clip is only wanted while a height ease runs
            _boardMask = window.gameObject.AddComponent<RectMask2D>();
            _boardMask.enabled = false;
            _boardFade = window.gameObject.AddComponent<CanvasGroup>();
            _boardBody = Rect("Page", window);
            // The page spans the window's top edge with a top pivot and is sized by its content,
            // so it grows downward. The window's own height is set separately through _boardH, and
            // the mask clips the page while the window is shorter.
            Stretch(_boardBody, new Vector2(0f, 1f), new Vector2(1f, 1f));
            _boardBody.pivot = new Vector2(0.5f, 1f);
            VBox(_boardBody, 4, TextAnchor.UpperLeft);
            var fit = _boardBody.gameObject.AddComponent<ContentSizeFitter>();
            fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            // The actions are added to the right column below the paper, not inside the page, so
            // page redraws leave them in place.
            BoardActs(right, b);
        }

        private static void BoardPlate(RectTransform body, Board b)
        {
            var top = Rect("Top", body);
            HBox(top, 0f, TextAnchor.UpperLeft);
            var pl = Rect("Count", top);
            var img = pl.gameObject.AddComponent<Image>();
            img.sprite = BookArt.RoundFine(2f);
            img.type = Image.Type.Sliced;
            img.color = C("#ecdfbc");
            img.raycastTarget = false;
            var sh = pl.gameObject.AddComponent<UnityEngine.UI.Shadow>();
            sh.effectColor = new Color(0f, 0f, 0f, 0.45f);
            sh.effectDistance = new Vector2(0f, -4f);
            HBox(pl, BoardDown, TextAnchor.MiddleLeft, 18, 18, 8, 9);
            // _boardCount is kept so BoardRefresh can replace the count text without rebuilding
            // the plate.
            _boardCount = T(pl, b.CountNow(), MailTextSize, PInk, F.Body, TextAlignmentOptions.CaplineLeft);
            _boardCount.textWrappingMode = TextWrappingModes.NoWrap;
            // A thin 1×24 divider between the count and the mood.
            var p2 = Rect("Bar", pl);
            Fixed(p2.gameObject, 1, 24);
            var bar = p2.gameObject.AddComponent<Image>();
            bar.color = A(C("#5a3c1e"), 0.3f);
            bar.raycastTarget = false;
            // the mood: its dot and its word, with a tip on why
            var mood = Rect("Mood", pl);
            HBox(mood, 9f, TextAnchor.MiddleLeft);
            var rim = mood.gameObject.AddComponent<Image>();
            rim.sprite = BookArt.RoundFine(3f); rim.type = Image.Type.Sliced;
            // The rim starts fully transparent and is only coloured through the hover hook below.
            rim.color = new Color(1, 1, 1, 0f);
            BoardDot(mood, b.MoodTone, 11f);
            var mt = T(mood, b.Mood.ToUpperInvariant(), 20f, PInk, F.Head, TextAlignmentOptions.CaplineLeft);
            mt.characterSpacing = AlertCorner;
            mt.textWrappingMode = TextWrappingModes.NoWrap;
            // The hook gets a heading, the mood tip and no click, with the mood word and PInk as
            // its hover graphic and ink. The rim goes in the same later slot with BRowLit that
            // tipped rows use.
            SheetHook(mood.gameObject, Lang.T("ЧОМУ"), b.MoodTip, null, new[] { mt }, PInk, null, rim, BRowLit);
        }

        // a torn paper note on the planks, pinned at its centre or, with
        // two pins, near both top corners
        private static RectTransform BoardPaper(RectTransform to, int look, bool twoPins)
        {
            var p = Rect("Note", to);
            var im = p.gameObject.AddComponent<Image>();
            // look picks which torn sprite fills the note; Tiled repeats the texture over any note
            // size instead of stretching it.
            im.sprite = BookArt.TornFill(look);
            im.type = Image.Type.Tiled;
            im.color = BPaper;
            im.raycastTarget = false;
            var sh = p.gameObject.AddComponent<UnityEngine.UI.Shadow>();
            sh.effectColor = new Color(0f, 0f, 0f, 0.5f);
            sh.effectDistance = new Vector2(0f, -6f);
            VBox(p, 7f, TextAnchor.UpperLeft, 18, 18, 20, 14);
            foreach (float x in twoPins ? new[] { 0f, 1f } : new[] { 0.5f })
            {
                var pip = Rect("Pin", p);
                var le = pip.gameObject.AddComponent<LayoutElement>();
                // ignoreLayout keeps each pin out of the note's vertical stack, so pins sit over
                // the content instead of taking a row.
                le.ignoreLayout = true;
                pip.anchorMin = pip.anchorMax = new Vector2(x, 1f);
                pip.sizeDelta = new Vector2(AlertCorner, AlertCorner);
                // x 0 moves the pin 21 right of the top-left corner, x 1 moves it 21 left of the
                // top-right corner, and x 0.5 stays centred; every pin drops 12 below the top
                // edge.
                pip.anchoredPosition = new Vector2(x == 0.5f ? 0f : x == 0 ? 21f : -21f, -12f);
                var pi = pip.gameObject.AddComponent<Image>();
                pi.sprite = BookArt.Circle;
                pi.color = C("#5a564e");
                pi.raycastTarget = false;
            }
            return p;
        }

        private static void BoardGroupRows(Transform to, BoardGroup g)
        {
            var grp = Rect("Group", to);
            VBox(grp, 0f, TextAnchor.UpperLeft);
            // An empty Head skips the heading row. Head, Text and Rows are read directly, so each
            // must be non-null.
            if (g.Head.Length > 0)
            {
                var hd = Rect("Head", grp);
                HBox(hd, 7f, TextAnchor.MiddleLeft, 0, 0, 4, 2);
                // Levels 3 and 2 each get their own fixed colour; any other level uses BLabel when
                // the head carries a diamond and BTitle when it does not.
                var c = g.Level == 3 ? C("#9a2216") : g.Level == 2 ? C("#7f4e04")
                    : g.Diamond ? BLabel : BTitle;
                // The diamond's fill follows the same levels: BDotBad for 3, BDotWarn for 2, grey
                // for the rest.
                if (g.Diamond) BoardDiamond(hd, 8f, g.Level == 3 ? BDotBad
                    : g.Level == 2 ? BDotWarn : BDotGrey, true);
                var t = T(hd, g.Head, TalkHang, c, F.Italic, TextAlignmentOptions.CaplineLeft);
                t.textWrappingMode = TextWrappingModes.NoWrap;
            }
            // Rows are drawn before the group's free text, so the text wraps beneath them.
            foreach (var r in g.Rows) BoardRowDraw(grp, r);
            if (g.Text.Length > 0)
            {
                var t = T(grp, g.Text, 17f, BLabel, F.Italic, TextAlignmentOptions.TopLeft);
                t.textWrappingMode = TextWrappingModes.Normal;
                t.lineSpacing = 6f;
            }
        }

        // the people page: a head line, then one row per person — name, job,
        // graded dots for food, rest and mood (grey when far) and how they
        // stand towards you
        private static void BoardPeople(List<BoardPerson> people)
        {
            // the column heads, laid out like the rows beneath them so the
            // columns line up
            var head = Rect("Head", _boardBody);
            // The head row uses the same spacing as each person row, and its widths match the
            // row's cells: CDot, ChipH and 46 for the three dots, 70 for the standing word, and
            // the empty 228 head spanning name and job.
            HBox(head, 6f, TextAnchor.MiddleLeft, 0, 0, 2, 3);
            var heads = new[] { new KeyValuePair<string, float>("", 228f),
                new KeyValuePair<string, float>(Lang.T("їжа"), CDot),
                new KeyValuePair<string, float>(Lang.T("втома"), ChipH),
                new KeyValuePair<string, float>(Lang.T("настрій"), 46f),
                new KeyValuePair<string, float>(Lang.T("до тебе"), 70f) };
            foreach (var w in heads)
                Room(T(head, w.Key, TalkHang, BLabel, F.Italic, TextAlignmentOptions.Capline), w.Value, 9f);
            var rule0 = Rect("Rule", _boardBody);
            Fixed(rule0.gameObject, height: 1);
            var ri0 = rule0.gameObject.AddComponent<Image>();
            ri0.color = A(C("#5a3c1e"), 0.3f); ri0.raycastTarget = false;
            // Each person adds a row followed by its own thin rule, so the page alternates row and
            // rule.
            foreach (var p in people)
            {
                var row = Rect("Person", _boardBody);
                HBox(row, 6f, TextAnchor.MiddleLeft, 0, 0, 3, 3);
                var rim = row.gameObject.AddComponent<Image>();
                rim.sprite = BookArt.RoundFine(3f); rim.type = Image.Type.Sliced;
                rim.color = new Color(1, 1, 1, 0f);
                // Far people draw their name in BFar. The job colour checks JobBad first, so a bad
                // job keeps the level-3 red even when the person is far.
                var c = p.Far ? BFar : PInk;
                var n = T(row, p.Name, 18f, c, F.Body, TextAlignmentOptions.CaplineLeft);
                Room(n, CName, 13f);
                var j = T(row, p.Job, 15f, p.JobBad ? C("#9a2216") : p.Far ? C("#8a7f6c") : BLabel, F.Italic, TextAlignmentOptions.CaplineLeft);
                Room(j, 100f, 11f);
                foreach (var d in new[] { new KeyValuePair<int, float>(p.Food, CDot),
                        new KeyValuePair<int, float>(p.Rest, ChipH),
                        new KeyValuePair<int, float>(p.Mood, 46f) })
                {
                    var at = Rect("At", row);
                    Fixed(at.gameObject, d.Value, BoardDown);
                    HBox(at, 0f, TextAnchor.MiddleCenter);
                    // A far person passes tone -2 to all three dots, which BoardDot draws grey;
                    // otherwise Food, Rest and Mood give the tones.
                    BoardDot(at, p.Far ? -2 : d.Key, 11f);
                }
                // YouRank is clamped into BYou's range, so if BYou held four colours, a rank of 7
                // would use the last and -1 the first.
                var u = T(row, p.You.ToUpperInvariant(), TalkHang, BYou[Mathf.Clamp(p.YouRank, 0, BYou.Length - 1)], F.Head, TextAlignmentOptions.CaplineLeft);
                u.characterSpacing = 8f;
                Room(u, 70f, AlertCorner);
                // Both calls give the name text as the hover graphic and the person's click; with
                // a tip, the rim goes in the later slot with BRowLit, and without one, in the
                // earlier slot with no tip.
                if (p.Tip != null)
                    SheetHook(row.gameObject, p.TipHead, p.Tip, p.Click, new[] { n }, c, null, rim, BRowLit);
                else SheetHook(row.gameObject, null, null, p.Click, new[] { n }, c, rim, null, default);
                var rule = Rect("Rule", _boardBody);
                Fixed(rule.gameObject, height: 1);
                var ri = rule.gameObject.AddComponent<Image>();
                ri.color = A(C("#6e5028"), SheetFade); ri.raycastTarget = false;
            }
        }

        // one graded dot: a dark ring around a coloured core —
        // 1 good, 2 warn, 3 bad, anything else grey
        private static void BoardDot(Transform to, int tone, float size)
        {
            var ju = Rect("Dot", to);
            // The ring is 3 larger than size and the core is inset 1.5 on every side, so size 11
            // gives a 14×14 ring around an 11×11 core.
            Fixed(ju.gameObject, size + 3, size + 3);
            var img = ju.gameObject.AddComponent<Image>();
            img.sprite = BookArt.Circle; img.color = A(PInk, 0.55f);
            img.raycastTarget = false;
            var r = Rect("In", ju);
            Stretch(r, Vector2.zero, Vector2.one, new Vector2(1.5f, 1.5f), new Vector2(-1.5f, -1.5f));
            var im = r.gameObject.AddComponent<Image>();
            im.sprite = BookArt.Circle;
            im.raycastTarget = false;
            im.color = tone == 3 ? BDotBad : tone == 2 ? BDotWarn : tone == 1 ? BDotGood : BDotGrey;
        }

        // one row: an optional label and dot, the text with its sub line,
        // then the far and link words and an arrow where the row clicks
        private static void BoardRowDraw(Transform to, BoardRow r)
        {
            // clicks and hover live on the whole row
            var row = Rect("Row", to);
            HBox(row, AlertCorner, TextAnchor.UpperLeft, 0, 0, 4, 4);
            // a transparent rim the row's hover tints
            var rim = row.gameObject.AddComponent<Image>();
            rim.sprite = BookArt.RoundFine(3f); rim.type = Image.Type.Sliced;
            rim.color = new Color(1, 1, 1, 0f);
            // An empty Label adds no label cell, so the dot and words move left.
            if (r.Label.Length > 0)
                Room(T(row, r.Label, TalkHang, BLabel, F.Italic, TextAlignmentOptions.TopLeft), 92f, AlertCorner);
            // Dot -1 means no dot cell; any other value draws one, and values outside 1–3 come out
            // grey.
            if (r.Dot != -1)
            {
                var at = Rect("At", row);
                Fixed(at.gameObject, 13f, ChipTitleH);
                HBox(at, 0f, TextAnchor.MiddleCenter);
                BoardDot(at, r.Dot, AlertCorner);
            }
            var words = Rect("Words", row);
            VBox(words, 1f, TextAnchor.UpperLeft);
            // the words take the row's spare width and wrap inside it
            var cle = words.gameObject.AddComponent<LayoutElement>();
            cle.flexibleWidth = 1f; cle.minWidth = 0f; cle.preferredWidth = 0f;
            // Ink 3 draws the main text in the title colour and every other value uses PInk; the
            // hover hook is given the same ink.
            var ink = r.Ink == 3 ? BTitle : PInk;
            var main = T(words, r.Text, 18f, ink, F.Body, TextAlignmentOptions.TopLeft);
            main.textWrappingMode = TextWrappingModes.Normal;
            TMP_Text sub = null;
            if (r.Sub.Length > 0)
            {
                sub = T(words, r.Sub, TalkHang, BSub, F.Italic, TextAlignmentOptions.TopLeft);
                sub.textWrappingMode = TextWrappingModes.Normal;
            }
            // Far and Link are added after the flexible words block, so they land at the row's
            // right end.
            if (r.Far.Length > 0)
                Keep(T(row, r.Far, TalkHang, BLabel, F.Italic, TextAlignmentOptions.TopRight));
            if (r.Link.Length > 0)
                Keep(T(row, r.Link, TalkHang, BTitle, F.Italic, TextAlignmentOptions.TopRight));
            // An arrow shows when the row asks for one, or when it clicks but has no link word; a
            // clickable row with a link word shows the word instead.
            if (r.Arrow || (r.Click != null && r.Link.Length == 0))
            {
                var ar = Rect("At", row);
                Fixed(ar.gameObject, 18, ChipTitleH);
                HBox(ar, 0f, TextAnchor.MiddleCenter);
                SheetArrowImage(ar, BTitle, true, 18f);
            }
            // the whole row is one hover: a tipped row lifts its rim, an
            // untipped one tints it
            if (r.Tip != null)
                SheetHook(row.gameObject, r.TipHead, r.Tip, r.Click,
                    new Graphic[] { main }, ink, null, rim, BRowLit);
            else SheetHook(row.gameObject, null, null, r.Click,
                new Graphic[] { main }, ink, rim, null, default);
            // The rule goes into the parent, not the row, so it sits between rows in the group's
            // stack and stays outside the row's hover area.
            var rule = Rect("Rule", to);
            Fixed(rule.gameObject, height: 1);
            var ri = rule.gameObject.AddComponent<Image>();
            ri.color = A(C("#6e5028"), SheetFade); ri.raycastTarget = false;
        }

        /// <summary>
        /// True only for the board currently shown while the sheet is open; a null board is never
        /// open.
        /// </summary>
        internal static bool BoardOpen(Board b)
            => b != null && _board == b && SheetOpen;
        internal static void BoardRefresh(Board b)
        {
            // Refreshing a board that is not on screen, or while the sheet is closed, does
            // nothing.
            if (_board != b || !SheetOpen) return;
            if (_boardCount != null) _boardCount.text = b.CountNow();
            // The redraw passes no fade, so a refresh only eases when an ease is already running
            // or the page height moves by 0.5 or more.
            BoardDraw();
        }


        // the tabs: a filing cabinet's neighbouring drawers, the chosen one
        // dark as the mail's own plates so it reads against the boards
        private static void BoardTabButton(Board b, int i)
        {
            // The chosen tab is the one whose index equals Board.Open.
            var on = i == b.Open;
            var tab = Rect("Tab", _boardTabs);
            var img = tab.gameObject.AddComponent<Image>();
            // a rounded top corner: the tab's own shape
            img.sprite = BookArt.RoundFine(5f, true);
            img.type = Image.Type.Sliced;
            img.color = on ? BTabOn : BTabOff;
            HBox(tab, 0f, TextAnchor.MiddleCenter, 0, 0, 0, 0);
            var c = on ? BTabOnInk : BTabOffInk;
            var t = T(tab, b.Tabs[i].Title, TalkHang, c, F.Head, TextAlignmentOptions.Center);
            t.characterSpacing = TalkHang;
            t.textWrappingMode = TextWrappingModes.NoWrap;
            // the tab's own width: its title's full measure plus twelve on
            // each side; the chosen tab stands taller
            var sz = t.GetPreferredValues(t.text);
            // Width is the title's preferred width plus 24, so a title measuring 80 gives a 104×33
            // tab when chosen and 104×29 otherwise.
            Fixed(tab.gameObject, sz.x + 24, on ? 33f : 29f);
            // The chosen tab gets neither a click nor a hover.
            if (on) return;
            int at = i;
            Clickable(tab.gameObject, () =>
            {
                // The click reads _board when it fires, sets the chosen tab and redraws with a
                // fade.
                if (_board != null) { _board.Open = at; BoardDraw(true); }
            });
            Hover(tab.gameObject, new Graphic[] { t }, c, null, null);
        }

        // rebuilds the open board's tabs and page, then settles the page's
        // height; a fade also stages the page (tab clicks pass it)
        private static void BoardDraw(bool fade = false)
        {
            var b = _board;
            if (b == null || _boardTabs == null) return;
            // Any open tip is hidden first, since the rows and tabs it may belong to are about to
            // be destroyed.
            HideSheetTip();
            for (int i = _boardTabs.childCount - 1; i >= 0; i--)
            { var o = _boardTabs.GetChild(i).gameObject;
                // Each child is detached before Destroy because Unity destroys objects at the end
                // of the frame. Detaching takes them out of the layout at once, so BoardSettle's
                // rebuild measures only the new content.
                o.transform.SetParent(null); UnityEngine.Object.Destroy(o); }
            // Open is clamped into the tab range: 5 with three tabs becomes 2, and with no tabs it
            // becomes 0.
            b.Open = Mathf.Clamp(b.Open, 0, Mathf.Max(0, b.Tabs.Count - 1));
            for (int i = 0; i < b.Tabs.Count; i++) BoardTabButton(b, i);
            FitTabs(_boardTabs, 440f);
            for (int i = _boardBody.childCount - 1; i >= 0; i--)
            { var o = _boardBody.GetChild(i).gameObject;
                o.transform.SetParent(null); UnityEngine.Object.Destroy(o); }
            BoardPage page = null;   // a throwing read gets one honest plank
            // With no tabs, or a tab with no page delegate, the page stays empty.
            if (b.Tabs.Count > 0 && b.Tabs[b.Open].Page != null)
            {
                // A page delegate that throws is logged with the board and tab titles, and the
                // board draws a one-group text page instead.
                try { page = b.Tabs[b.Open].Page(); }
                catch (Exception e)
                {
                    Npcs.Log(string.Concat("board «", b.Title, "», tab «",
                        b.Tabs[b.Open].Title, "»: ", e));
                    page = new BoardPage();
                    page.Groups.Add(new BoardGroup { Text = Lang.T("Не вдалося це прочитати.") });
                }
            }
            if (page != null)
            {
                // People come before groups on the page.
                if (page.People != null) BoardPeople(page.People);
                foreach (var g in page.Groups) BoardGroupRows(_boardBody, g);
            }
            // Settling runs even for an empty page, so the window follows the empty measure.
            BoardSettle(fade);
        }

        // re-measures the page after a redraw and refits the sheet; unless
        // this is the first measure or nothing moved, the page's height and
        // the sheet's scale ease from the old values to the new
        private static void BoardSettle(bool fade)
        {
            // Without the sheet's scroll or the window's layout element there is nothing to
            // measure.
            if (_sheetScroll == null || _boardH == null) return;
            // from is the old window height, -1 before the first measure; s0 is the sheet's old
            // scale.
            float from = _boardH.preferredHeight;
            float s0 = _sheetScroll.localScale.x;
            // A forced rebuild of the whole sheet makes the new page's preferred height current
            // within this frame.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_sheetScroll);
            float after = LayoutUtility.GetPreferredHeight(_boardBody);
            _boardH.preferredHeight = after;
            // the new measure may change the sheet's fitted scale
            SheetFit();
            // to is the scale SheetFit chose for the new height.
            float to = _sheetScroll.localScale.x;
            // The last three tests form one clause. A first measure, TalkInstant or a missing ease
            // always skips easing; without a fade it is skipped only when no ease is running and
            // the height moved under 0.5. From 300 to 300.3 with an idle ease simply jumps.
            if (from < 0f || TalkInstant || _boardEase == null
                || !fade && !_boardEase.enabled
                && Mathf.Abs(after - from) < 0.5f) return;
            // preferredHeight already holds the new height when the ease receives both height
            // ends, both scales and the fade flag.
            _boardEase.Go(from, after, s0, to, fade);
        }
    }
}
