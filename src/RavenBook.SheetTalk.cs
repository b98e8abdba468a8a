/*
 * Builds pieces of an in-game UI: rows of a sheet panel, the sheet's shared hover tip box, and a
 * talk window on its own overlay canvas. Each row builder adds children under the given transform
 * and passes its tip and click data to SheetHook, which adds a SheetTipLater component, a click
 * handler and hover colouring. The ShowTalk overloads turn plain strings into TalkSay lines and
 * rebuild the window through TalkShell only when there is none or the speaker changed. They then
 * hand each TalkTurn to the TalkFlow component. Flex, Keep, Room and FitTabs set LayoutElement
 * widths so rows and tabs fit the room they get.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WeldaVex;

internal static partial class RavenBook
{
    private static void SheetText(Transform to, SheetRow r)
    {
        // The same ink goes to SheetHook as the hover's normal colour.
        Color c = ToneInk(r.Tone);
        TMP_Text t = T(to, r.Text, BoardDown, c, F.Body, TextAlignmentOptions.TopLeft);
        t.textWrappingMode = TextWrappingModes.Normal;
        // The text is its own hook target and no fill is given, so hover works on the text alone;
        // a row with neither tip nor click gets nothing added.
        SheetHook(t.gameObject, r.TipHead, r.Tip, r.Click, new Graphic[] { t }, c, null);
    }

    private static void SheetLine(Transform to, SheetRow r)
    {
        // Every kind other than Plus gets the dash mark in SBad.
        bool plus = r.Kind == SheetKind.Plus;
        RectTransform row = Rect("Line", to);
        HBox(row, 8f, TextAnchor.UpperLeft, 0, 0, 1, 0);
        TMP_Text mark = T(row, plus ? "+" : "—", 15f, plus ? PSoft : SBad, F.Body, TextAlignmentOptions.TopLeft);
        // The mark has the fixed width TalkHang, so the texts of all lines start at the same x.
        Fixed(mark.gameObject, TalkHang);
        TMP_Text t = T(row, r.Text, 17f, PInk, F.Body, TextAlignmentOptions.TopLeft);
        t.textWrappingMode = TextWrappingModes.Normal;
        // Flex lets the text take the leftover width, so a long text wraps instead of pushing the
        // far note out of the row.
        Flex(t.gameObject);
        // Far is read without a null check, so these rows need it non-null; an empty string means
        // no right-hand note.
        if (r.Far.Length > 0)
        {
            // Keep pins the far note to its unwrapped width, so it never wraps or gets squeezed by
            // the text.
            Keep(T(row, r.Far, TalkHang, SLabel, F.Italic, TextAlignmentOptions.TopRight));
        }

        SheetRule(to);
    }

    private static void SheetMindRow(Transform to, SheetRow r)
    {
        // A mind row is italic and gets no hook: no tip, no click.
        T(to, r.Text, 17f, SSaid, F.Italic, TextAlignmentOptions.TopLeft).textWrappingMode = TextWrappingModes.Normal;
        SheetRule(to);
    }

    private static void SheetChips(Transform to, SheetRow r)
    {
        RectTransform line = Rect("Chips", to);
        VBox(line, 6f, TextAnchor.UpperLeft, 0, 0, 2, 2);

        // The strip and the budget are passed by ref, so each Chip call starts from the state the
        // previous call left; they begin as no strip and 431.
        float budget = 431f;
        RectTransform strip = null;

        foreach (SheetMark m in r.Marks)
        {
            // Hot marks use the story ink and the higher value (0.95 rather than 0.8) in the call
            // to Chip.
            Color c = m.Hot ? TStoryInk : PInk;
            TMP_Text t = Chip(line, m.Text, BoardDown, c, m.Hot ? 0.95f : 0.8f, 0.3f, 430f, ref strip, ref budget, out Image fill);
            if (m.Hot)
            {
                // Overrides the fill colour Chip returned, with a warm half-transparent one.
                fill.color = new Color(1f, 0.84f, 0.55f, 0.5f);
            }

            NoWhy(m.Text, m.Tip);
            // The fill is the hook target; it is handed to the hover as its fill only when the
            // chip is clickable.
            SheetHook(fill.gameObject, m.TipHead, m.Tip, m.Click, new Graphic[] { t }, c, m.Click != null ? fill : null);
        }
    }

    private static void NoWhy(string what, string tip)
    {
        // Returns when a tip exists, when the text is empty, or when this text was already logged,
        // since the set's Add gives false for a duplicate, so each text is logged at most once.
        if (!string.IsNullOrEmpty(tip) || string.IsNullOrEmpty(what) || !_noWhy.Add(what))
        {
            return;
        }

        Npcs.Log("sheet: «" + what + "» has no why under the pointer: give it a tip where it is made");
    }

    private static void SheetPair(Transform to, SheetRow r)
    {
        RectTransform row = Rect("Pair", to);
        HBox(row, AlertCorner, TextAnchor.UpperLeft, 0, 0, 1, 0);

        // The label column is fixed at 92 wide; Room shrinks a long label's font, down to
        // AlertCorner, rather than letting it wrap.
        Room(T(row, r.Text, TalkHang, SLabel, F.Italic, TextAlignmentOptions.TopLeft), 92f, AlertCorner);

        Color ink = ToneInk(r.Tone);
        TMP_Text right = T(row, r.Right, 17f, ink, F.Body, TextAlignmentOptions.TopLeft);
        right.textWrappingMode = TextWrappingModes.Normal;
        Flex(right.gameObject);

        if (r.Far.Length > 0)
        {
            Keep(T(row, r.Far, TalkHang, SLabel, F.Italic, TextAlignmentOptions.TopRight));
        }

        NoWhy(r.Text, r.Tip);
        // An invisible image lets pointer events land anywhere in the row, not only on its texts.
        if (r.Tip != null || r.Click != null)
        {
            row.gameObject.AddComponent<Image>().color = new Color(1f, 1f, 1f, 0f);
        }

        // Only the right-hand value is a hover target; the label keeps its colour.
        SheetHook(row.gameObject, r.TipHead, r.Tip, r.Click, new Graphic[] { right }, ink, null);
        SheetRule(to);
    }

    private static void SheetFold(Transform to, SheetRow r)
    {
        RectTransform box = Rect("Fold", to);
        VBox(box, AlertCorner, TextAnchor.UpperLeft, 0, 0, 2, 2);
        T(box, r.Text, 18f, PInk, F.Body, TextAlignmentOptions.TopLeft).textWrappingMode = TextWrappingModes.Normal;

        // With no More text the fold is just its text, with no open button.
        if (string.IsNullOrEmpty(r.More))
        {
            return;
        }

        // The button sits in its own row so one click can remove the whole row.
        RectTransform row = Rect("Line", box);
        HBox(row, 0f, TextAnchor.UpperLeft, 0, 0, 0, 0);

        RectTransform end = Rect("Open", row);
        Image back = end.gameObject.AddComponent<Image>();
        back.sprite = BookArt.RoundFine(3f, false);
        back.type = Image.Type.Sliced;
        back.color = new Color(1f, 0.98f, 0.92f, 0.35f);
        Outline(end, BookArt.FrameFine(3f, 1f, false), A(TStoryEdge, 0.8f));

        HBox(end, 8f, TextAnchor.MiddleLeft, 14, 14, 6, 7);
        TMP_Text shown = T(end, r.Right, 17f, SSaid, F.Body, TextAlignmentOptions.MidlineLeft);
        shown.textWrappingMode = TextWrappingModes.NoWrap;
        Image arrow = SheetArrowImage(end, SSaid, true, ChipTitleH);
        // The button's width is the unwrapped width of the shown label plus EndAt.
        Fixed(end.gameObject, shown.GetPreferredValues(r.Right).x + EndAt);
        // More is copied to a local so the closure holds the string rather than the row.
        string more = r.More;
        Clickable(end.gameObject, () =>
        {
            // Destroy only takes effect at the end of the frame, so the row is unparented first to
            // leave the layout at once, before SheetFit runs.
            row.SetParent(null);
            UnityEngine.Object.Destroy(row.gameObject);
            // The extra text is added under the fold's first text, in the same size and ink.
            T(box, more, 18f, PInk, F.Body, TextAlignmentOptions.TopLeft).textWrappingMode = TextWrappingModes.Normal;
            SheetFit();
        });
        Hover(end.gameObject, new Graphic[] { shown, arrow }, SSaid, back);
    }

    private static void SheetHook(GameObject g, string tipHead, string tip, Action click, Graphic[] targets, Color normal, Image fill = null, Image lit = null, Color litColor = default)
    {
        // With neither tip nor click nothing is added, not even hover colouring.
        if (string.IsNullOrEmpty(tip) && click == null)
        {
            return;
        }

        // Unity UI sends pointer events only to objects with a Graphic, so an invisible Image is
        // added when there is none.
        if (g.GetComponent<Graphic>() == null)
        {
            g.AddComponent<Image>().color = new Color(1f, 1f, 1f, 0f);
        }

        if (!string.IsNullOrEmpty(tip))
        {
            SheetTipLater a = g.AddComponent<SheetTipLater>();
            a.Head = tipHead;
            // The tip text goes through Grammar.Fix once, here, when the row is built.
            a.Text = Grammar.Fix(tip);
            a.Row = (RectTransform)g.transform;
            a.Lit = lit;
            a.LitOn = litColor;
            // LitOff keeps the lit image's colour at hook time; it is set only when a lit image is
            // given.
            if (lit != null)
            {
                a.LitOff = lit.color;
            }
        }

        if (click != null)
        {
            Clickable(g, click);
        }

        // An empty target list means no hover.
        if (targets.Length > 0)
        {
            Hover(g, targets, normal, fill);
        }
    }

    /// <summary>
    /// Builds the one shared tip box under _sheetRoot. Its top-left anchor and pivot let it be
    /// placed by that corner; it is 280 wide, and the ContentSizeFitter sets its height.
    /// </summary>
    private static void SheetBox()
    {
        _sheetTip = Rect("Why", _sheetRoot.transform);
        _sheetTip.anchorMin = _sheetTip.anchorMax = _sheetTip.pivot = new Vector2(0f, 1f);
        _sheetTip.sizeDelta = new Vector2(280f, 10f);
        var r = _sheetTip.gameObject.AddComponent<Image>();
        r.sprite = BookArt.RoundFine(3f, false);
        r.type = Image.Type.Sliced;
        r.color = STipFill;
        // The box and its texts catch no raycasts, so the tip never takes pointer events from the
        // rows beneath it.
        r.raycastTarget = false;
        var s = _sheetTip.gameObject.AddComponent<UnityEngine.UI.Shadow>();
        s.effectColor = new Color(0f, 0f, 0f, 0.45f);
        s.effectDistance = new Vector2(2f, -4f);
        Outline(_sheetTip, BookArt.FrameFine(3f, 1f, false), TStoryEdge);
        VBox(_sheetTip, 5f, TextAnchor.UpperLeft, NwCols, 14, BadgeCols, 12);
        _sheetTip.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        RectTransform hook = Rect("Arrow", _sheetTip);
        // The arrow ignores the layout, so the VBox does not stack it as a row; it sits on the
        // left edge, 24 down from the top.
        hook.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
        hook.anchorMin = hook.anchorMax = new Vector2(0f, 1f);
        hook.sizeDelta = new Vector2(18f, 18f);
        hook.anchoredPosition = new Vector2(0f, -24f);
        var d = hook.gameObject.AddComponent<Image>();
        d.sprite = BookArt.Diamond;
        d.color = STipFill;
        d.raycastTarget = false;

        _sheetTipHead = T(_sheetTip, "", 13f, TMind, F.Head, TextAlignmentOptions.TopLeft);
        _sheetTipHead.characterSpacing = GiftGap;
        _sheetTipHead.raycastTarget = false;
        _sheetTipText = T(_sheetTip, "", BoardDown, PInk, F.Body, TextAlignmentOptions.TopLeft);
        _sheetTipText.textWrappingMode = TextWrappingModes.Normal;
        _sheetTipText.raycastTarget = false;
        _sheetTipText.lineSpacing = GiftGap;
        // The box starts hidden.
        _sheetTip.gameObject.SetActive(false);
    }

    private static void HideSheetTip()
    {
        // Does nothing before SheetBox has built the box.
        if (_sheetTip != null)
        {
            _sheetTip.gameObject.SetActive(false);
        }
    }

    private static string SheetTipLines(string text)
    {
        // A line starting with "− " (a minus sign, not a hyphen) or "+ " has those two characters
        // replaced by a coloured mark and three spaces, in TMP rich text; for example "+ Warm"
        // becomes "<color=#6b5636>+</color>   Warm". Other lines pass unchanged.
        string[] lines = text.Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            if (lines[i].StartsWith("− ", StringComparison.Ordinal))
            {
                lines[i] = "<color=#8a2216>—</color>   " + lines[i].Substring(2);
            }
            else if (lines[i].StartsWith("+ ", StringComparison.Ordinal))
            {
                lines[i] = "<color=#6b5636>+</color>   " + lines[i].Substring(2);
            }
        }

        return string.Join("\n", lines);
    }

    internal static void EnsureGameFont()
    {
        // Once a font is found, later calls return at once; while InventoryGui is not up yet, the
        // next call tries again.
        if (_gameFont != null || InventoryGui.instance == null)
        {
            return;
        }

        // Prefers the recipe name's font and falls back to the player name's.
        TMP_Text t = InventoryGui.instance.m_recipeName != null ? InventoryGui.instance.m_recipeName : InventoryGui.instance.m_playerName;
        _gameFont = t != null ? t.font : null;
        // BookArt.Fonts is called even when no font was found.
        BookArt.Fonts(_gameFont);
    }

    /// <summary>
    /// Makes a screen-space overlay canvas that scales with screen height only (match 1, against
    /// 1920x1080). It gets a raycaster only when clicks is set and survives scene loads, so the
    /// caller must destroy it.
    /// </summary>
    internal static GameObject OverlayCanvas(string name, int order, bool clicks)
    {
        var g = new GameObject(name, typeof(RectTransform));
        var c = g.AddComponent<Canvas>();
        c.renderMode = RenderMode.ScreenSpaceOverlay;
        c.sortingOrder = order;
        var s = g.AddComponent<CanvasScaler>();
        s.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        s.referenceResolution = new Vector2(1920f, 1080f);
        s.matchWidthOrHeight = 1f;
        if (clicks)
        {
            g.AddComponent<GraphicRaycaster>();
        }

        UnityEngine.Object.DontDestroyOnLoad(g);
        return g;
    }

    /// the same tip plate the body hangs, without its arrow and word: for beside a card or a row
    internal static void TipPlate(RectTransform r, float radius)
    {
        Box(r, radius, TipFill, A(Gold, 0.8f), 1f);
        Image a = r.GetComponent<Image>();
        // A shadow is added only when the plate has an Image without a Shadow, so repeated calls
        // do not stack shadows.
        if (a != null && a.GetComponent<UnityEngine.UI.Shadow>() == null)
        {
            UnityEngine.UI.Shadow s = a.gameObject.AddComponent<UnityEngine.UI.Shadow>();
            s.effectColor = new Color(0f, 0f, 0f, 0.45f);
            s.effectDistance = new Vector2(2f, -4f);
        }

        RectTransform line = Rect("Inner", r);
        Stretch(line, Vector2.zero, Vector2.one, new Vector2(4f, 4f), new Vector2(-4f, -4f));
        Image rim = line.gameObject.AddComponent<Image>();
        // The inner rim is inset 4 on each side, and its radius is 3 less than the plate's, never
        // under 2; radius 8 gives 5, radius 4 gives 2.
        rim.sprite = BookArt.FrameFine(Mathf.Max(2f, radius - 3f), 1f, false);
        rim.type = Image.Type.Sliced;
        rim.color = A(Gold, 0.22f);
        rim.raycastTarget = false;
        // The rim ignores the layout, so a layout group on the plate does not treat it as content.
        line.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
    }

    internal static bool TalkOpen => _talkRoot != null && _talkRoot.activeSelf;

    internal static void TalkNote(string text, bool up)
    {
        // Empty notes are dropped, and at most four wait; later ones are dropped until
        // FlushTalkNotes empties the list.
        if (string.IsNullOrEmpty(text) || TalkNotes.Count >= 4)
        {
            return;
        }

        TalkNotes.Add(new KeyValuePair<string, bool>(text, up));
    }

    internal static void FlushTalkNotes(Player p)
    {
        // With no player the notes are still cleared, and so lost.
        if (p != null)
        {
            foreach (var n in TalkNotes)
            {
                p.Message(MessageHud.MessageType.TopLeft, n.Key);
            }
        }

        TalkNotes.Clear();
    }

    internal static void ShowTalk(string who, string says, List<string> answers, Action<int> pick, Action close)
    {
        var rows = new List<TalkRow>();
        foreach (string a in answers)
        {
            rows.Add(new TalkRow { Text = a });
        }

        // Plain answers carry no rel, no scrap, no menu and no "you" text.
        ShowTalk(who, Says(says), rows, pick, close, null, null, false, null);
    }

    internal static void ShowTalk(string who, string says, List<TalkRow> answers, Action<int> pick, Action close, TalkRel rel, TalkScrap scrap)
    {
        ShowTalk(who, Says(says), answers, pick, close, rel, scrap, false, null);
    }

    internal static List<TalkSay> Says(string says)
    {
        var list = new List<TalkSay>();
        // Null says counts as empty; blank lines are skipped and the others trimmed, so "Hi\n\n
        // there " gives "Hi" and "there". No lines left gives a single "…".
        foreach (string line in (says ?? "").Split('\n'))
        {
            if (line.Trim().Length > 0)
            {
                list.Add(new TalkSay { Kind = 0, Text = line.Trim() });
            }
        }

        if (list.Count == 0)
        {
            list.Add(new TalkSay { Kind = 0, Text = "…" });
        }

        return list;
    }

    internal static void ShowTalk(string who, List<TalkSay> lines, List<TalkRow> answers, Action<int> pick, Action close, TalkRel rel, TalkScrap scrap, bool menu, string you)
    {
        EnsureGameFont();
        // The window is fresh when there is no root, no flow or a different speaker; the same
        // speaker keeps the shell, and the new turn goes to the same flow.
        bool fresh = _talkRoot == null || _talkFlow == null || _talkWho != who;
        if (fresh)
        {
            TalkShell(who);
        }

        // The callbacks are replaced on every turn, so a pick always goes to the latest caller.
        _talkPick = pick;
        _talkClose = close;
        // Null lines become Says(""), which is a single "…"; fresh tells the flow whether the
        // window is new.
        _talkFlow.Next(new TalkTurn { Lines = lines ?? Says(""), Rows = answers, Rel = rel, Scrap = scrap, Menu = menu, You = you }, fresh);
    }

    private static void TalkShell(string who)
    {
        // Any old window is destroyed before the new one is made, so only one talk canvas stays at
        // a time.
        if (_talkRoot != null)
        {
            UnityEngine.Object.Destroy(_talkRoot);
        }

        _talkWho = who;
        // The talk canvas sorts at 31000 and takes clicks.
        _talkRoot = OverlayCanvas("RavenWatch_Talk", 31000, true);
        _talkRoot.AddComponent<TalkKeys>();
        _talkFlow = _talkRoot.AddComponent<TalkFlow>();
        _talkScroll = ScrollShell(_talkRoot.transform, who, TalkClose, out RectTransform paper);
        _talkPaper = paper;

        RectTransform mainTop = Rect("Said", paper);
        VBox(mainTop, 9f, TextAnchor.UpperLeft, 0, 0, 0, 0);
        // A transparent image makes the whole said area a raycast target for the TalkSkip
        // component.
        Image blank = mainTop.gameObject.AddComponent<Image>();
        blank.color = new Color(1f, 1f, 1f, 0f);
        mainTop.gameObject.AddComponent<TalkSkip>();
        RectTransform below = Rect("Yours", paper);
        VBox(below, AlertCorner, TextAnchor.UpperLeft, 0, 0, 0, 0);
        _talkSaid = mainTop;
        _talkLow = below;
    }

    private static void Flex(GameObject g)
    {
        LayoutElement le = g.GetComponent<LayoutElement>();
        if (le == null)
        {
            le = g.AddComponent<LayoutElement>();
        }

        // A flexible width of 1 with a preferred width of 0 makes the element take only leftover
        // width, shared with other flexible siblings.
        le.flexibleWidth = 1f;
        le.minWidth = 0f;
        le.preferredWidth = 0f;
    }

    private static TMP_Text Keep(TMP_Text t)
    {
        t.textWrappingMode = TextWrappingModes.NoWrap;
        // The width is the unwrapped width rounded up, plus 1, so rounding never forces a wrap:
        // 37.2 gives 39.
        Fixed(t.gameObject, Mathf.Ceil(t.GetPreferredValues(t.text, float.PositiveInfinity, float.PositiveInfinity).x) + 1f);
        return t;
    }

    /// the line must keep its width (a floor above or below is judged by it): the text is shrunk to fit instead of leaving
    private static TMP_Text Room(TMP_Text t, float width, float least)
    {
        t.textWrappingMode = TextWrappingModes.NoWrap;
        t.overflowMode = TextOverflowModes.Overflow;
        float asked = t.GetPreferredValues(t.text, float.PositiveInfinity, float.PositiveInfinity).x;
        if (asked > width && asked > 0f)
        {
            // The font is scaled by width over asked, floored to a quarter point and kept at least
            // least: size 15, asked 120, width 92 gives 11.5. Overflow lets any leftover excess
            // spill out rather than be cut.
            t.fontSize = Mathf.Max(least, Mathf.Floor(t.fontSize * width / asked * 4f) / 4f);
        }

        Fixed(t.gameObject, width);
        return t;
    }

    /// the tabs share the room they got, so the names end up level: the names run bigger and the numbers sit snug on after them, long or short — scaled down only if they cannot fit
    private static void FitTabs(RectTransform row, float room)
    {
        float asked = 0f;
        float gap = 0f;
        HorizontalLayoutGroup h = row.GetComponent<HorizontalLayoutGroup>();
        if (h != null)
        {
            // Spacing counts only between tabs: three tabs with spacing 10 give 20.
            gap = h.spacing * Mathf.Max(0, row.childCount - 1);
        }

        for (int i = 0; i < row.childCount; i++)
        {
            // Every child needs a LayoutElement here, since its preferred width is read directly.
            asked += row.GetChild(i).GetComponent<LayoutElement>().preferredWidth;
        }

        // An empty row or one with no asked width is left as it is.
        if (asked <= 0f || row.childCount == 0)
        {
            return;
        }

        if (asked + gap <= room)
        {
            if (row.childCount < 2)
            {
                return; // one tab: its tip fits it whole, as wide as it is, not stretched over the line
            }

            // two or more: the names are level and the numbers sit snug on after them; only what is left over is spread in the GAPS between the tabs
            float every = (room - gap - asked) / row.childCount;
            for (int i = 0; i < row.childCount; i++)
            {
                LayoutElement cell = row.GetChild(i).GetComponent<LayoutElement>();
                cell.minWidth = cell.preferredWidth = cell.preferredWidth + every;
            }

            return;
        }

        // When they do not fit, everything scales by one factor: room 300, gap 20, asked 350 gives
        // 0.8 for widths, and for the font size and letter spacing of each tab's first text.
        float to = (room - gap) / asked;
        for (int i = 0; i < row.childCount; i++)
        {
            Transform cell = row.GetChild(i);
            LayoutElement le = cell.GetComponent<LayoutElement>();
            le.minWidth = le.preferredWidth = le.preferredWidth * to;
            TMP_Text val = cell.GetComponentInChildren<TMP_Text>();
            if (val != null)
            {
                val.fontSize *= to;
                val.characterSpacing *= to;
            }
        }
    }

    private static RectTransform CloseButton(Transform parent, Action close)
    {
        RectTransform x = Rect("Close", parent);
        // The button ignores the layout, so the caller places it; it is 44 by 44.
        x.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
        x.sizeDelta = new Vector2(44f, 44f);
        Image plate = x.gameObject.AddComponent<Image>();
        plate.sprite = BookArt.IronClose;
        TMP_Text mark = T(x, "×", 28f, C("#e9cf8e"), F.Body, TextAlignmentOptions.Center);
        Stretch(mark.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
        Clickable(x.gameObject, close);
        // The hover's normal colour is the mark's starting colour.
        Hover(x.gameObject, new Graphic[] { mark }, mark.color);
        return x;
    }

    /// one piece of the top, anchored by its own top-left corner in the parchment (x, y down).
    private static Image TopPiece(RectTransform top, string pic, float x, float y, float w, float h)
    {
        RectTransform p = Rect(pic, top);
        p.anchorMin = p.anchorMax = p.pivot = new Vector2(0f, 1f);
        p.sizeDelta = new Vector2(w, h);
        // y is negated because Unity's y runs up while the piece's y counts down from the top.
        p.anchoredPosition = new Vector2(x, -y);
        Image img = p.gameObject.AddComponent<Image>();
        img.sprite = BookArt.Picture(pic);
        img.pixelsPerUnitMultiplier = 2f;
        img.raycastTarget = false;
        // A missing picture leaves the image disabled but still returned; each missing name is
        // logged once.
        if (img.sprite == null)
        {
            img.enabled = false;
            if (_topMissing.Add(pic) && Plugin.Instance != null)
            {
                Plugin.Instance.Log("talk scroll: no picture «" + pic + "» in the build (assets/book): that piece of its top is not drawn");
            }
        }

        return img;
    }
}
