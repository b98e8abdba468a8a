using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WeldaVex;

internal static partial class RavenBook
{
    /// The request on the board: a scrap pinned crooked to the parchment, what he
    /// asks for, what he pays and how long he waits, then a line for each answer.
    private static void TalkPinned(Transform paper, TalkScrap s,
        List<TalkRow> answers, List<int> rows, System.Func<TMP_Text> hint)
    {
        // The request, as a scrap tacked crooked to the parchment, with torn edges
        // and a drop shadow.
        RectTransform head = Rect("Request", paper);
        VBox(head, 0f, TextAnchor.UpperLeft, 8, 30, 6, 2);
        RectTransform scrap = Rect("Scrap", head);
        scrap.localRotation = Quaternion.Euler(0f, 0f, 1.4f);
        Image paperImg = scrap.gameObject.AddComponent<Image>();
        // The torn edge is seeded from the item, so the same request always tears the same way.
        paperImg.sprite = BookArt.TornFill(s.Item.GetStableHashCode());
        paperImg.type = Image.Type.Tiled;
        paperImg.color = TScrap;
        paperImg.raycastTarget = false;
        UnityEngine.UI.Shadow drop = scrap.gameObject.AddComponent<UnityEngine.UI.Shadow>();
        drop.effectColor = new Color(BoardEaseFor, SheetFade, 0.04f, 0.35f);
        drop.effectDistance = new Vector2(3f, -5f);
        VBox(scrap, 4f, TextAnchor.UpperLeft, 20, 20, 18, 14);
        // The pin is out of the layout and rides the top edge, so it is the tack
        // that holds the scrap.
        RectTransform tack = Rect("Pin", scrap);
        // Kept out of the layout so the pin does not push the scrap's lines down; it hangs just
        // inside the top edge.
        tack.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
        tack.anchorMin = tack.anchorMax = new Vector2(0.5f, 1f);
        tack.sizeDelta = new Vector2(TalkHang, TalkHang);
        tack.anchoredPosition = new Vector2(0f, -6f);
        Image pin = tack.gameObject.AddComponent<Image>();
        pin.sprite = BookArt.Circle;
        pin.color = C("#8c8578");
        pin.raycastTarget = false;
        TMP_Text request = T(scrap, Lang.T("ПРОХАННЯ"), 13f, PSoft,
            F.Head, TextAlignmentOptions.TopLeft);
        request.characterSpacing = BoardDown;
        // What he asks for: the item's icon when there is one, then his words.
        RectTransform ask = Rect("What", scrap);
        HBox(ask, GiftGap, TextAnchor.MiddleLeft, 0, 0, 2, 2);
        Sprite askedFor = ItemIcon(s.Item);
        if (askedFor != null)
        {
            RectTransform icon = Rect("Icon", ask);
            Fixed(icon.gameObject, ChipH, ChipH);
            Image pic = icon.gameObject.AddComponent<Image>();
            pic.sprite = askedFor;
            pic.preserveAspect = true;
            pic.raycastTarget = false;
        }
        TMP_Text words = T(ask, s.Words, ChipTitleH, PInk, F.Body,
            TextAlignmentOptions.MidlineLeft);
        words.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
        RectTransform foot = Rect("Foot", scrap);
        HBox(foot, AlertCorner, TextAnchor.MiddleLeft, 0, 0, 4, 0);
        TMP_Text payFoot = T(foot, Lang.F("віддячить: {0}", s.Pay), BoardDown, PSoft,
            F.Italic, TextAlignmentOptions.MidlineLeft);
        payFoot.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
        TMP_Text clock = T(foot, Lang.F("ще {0}", s.Left), BoardDown,
            TTime, F.Italic, TextAlignmentOptions.MidlineRight);
        Keep(clock);
        // The answers sit on the scrap itself, a line each.
        foreach (int i in rows)
        {
            TalkRow r = answers[i];
            TalkLine(scrap, r, i, false, MailTextSize, TStoryInk,
                false, hint);
        }
        // A promised request gets a stamp across its corner.
        if (!s.Promised)
        {
            return;
        }
        RectTransform stampBox = Rect("Stamp", scrap);
        stampBox.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
        stampBox.anchorMin = stampBox.anchorMax = new Vector2(1f, 1f);
        stampBox.sizeDelta = new Vector2(120f, 30f);
        stampBox.anchoredPosition = new Vector2(-74f, -26f);
        stampBox.localRotation = Quaternion.Euler(0f, 0f, -9f);
        Image edge = Img(stampBox, "Edge", BookArt.FrameFine(2f, 2f, false), A(TSeal, 0.8f));
        edge.type = Image.Type.Sliced;
        TMP_Text seal = T(stampBox, Lang.T("ОБІЦЯНО"), 15f,
            A(TSeal, 0.85f), F.Head, TextAlignmentOptions.Center);
        seal.characterSpacing = TalkHang;
        Stretch(seal.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
    }

    /// Just your answers, each a chip, wrapped into lines that fit the room.
    private static void TalkChips(Transform paper, List<TalkRow> answers,
        List<int> rows, System.Func<TMP_Text> hint)
    {
        RectTransform chips = Rect("Chips", paper);
        VBox(chips, 8f, TextAnchor.UpperLeft, 0, 0, 0, 0);
        float room = BoardLeftW;
        // Starting past the room forces the first chip onto a new line even when line was handed
        // in null, so the first chip never joins a line from elsewhere.
        float used = room + 1f;
        RectTransform line = null;
        foreach (int i in rows)
        {
            TalkRow r = answers[i];
            Color col = r.Off ? A(PInk, 0.4f) : PInk;
            TMP_Text words = Chip(chips, r.Text, 18f, col,
                r.Off ? 0.35f : 0.8f, r.Off ? 0.05f : 0.3f, room, ref line, ref used,
                out Image box);
            TalkHook(box.gameObject, r, i, new Graphic[] { words }, col, box, hint);
        }
    }

    /// One chip with its label, put on the current line, or on a new one when
    /// it would not fit what is left of the room.
    private static TMP_Text Chip(RectTransform box, string text, float size, Color ink,
        float edge, float back, float room, ref RectTransform line, ref float used,
        out Image fill)
    {
        RectTransform chip = Rect("Chip", box);
        fill = chip.gameObject.AddComponent<Image>();
        fill.sprite = BookArt.RoundFine(3f, false);
        fill.type = Image.Type.Sliced;
        fill.color = new Color(1f, 0.98f, 0.92f, back);
        Outline(chip, BookArt.FrameFine(3f, 1f, false), A(PRule, edge));
        HBox(chip, 0f, TextAnchor.MiddleCenter, BadgeCols, BadgeCols, 6, 6);
        TMP_Text label = T(chip, text, size, ink, F.Body, TextAlignmentOptions.Center);
        label.textWrappingMode = TextWrappingModes.Normal;
        // The label is measured against the room less ChipTitleH, then 24 is added for the chip's
        // padding, and the result never goes past the room.
        float width = Mathf.Min(room,
            label.GetPreferredValues(label.text, room - ChipTitleH, 0f).x + 24f);
        // A chip goes to a new line when the gap and its width would pass the room; a chip wider
        // than the room is clamped to it, so it still fits a line of its own.
        if (line == null || used + 8f + width > room)
        {
            line = Rect("Line", box);
            HBox(line, 8f, TextAnchor.UpperLeft, 0, 0, 0, 0);
            // Starts at -8 so the first chip's added gap cancels out: one chip of width w leaves
            // used at w, two of 100 each leave 208.
            used = -8f;
        }
        chip.SetParent(line, false);
        Fixed(chip.gameObject, width, -1f);
        used += 8f + width;
        return label;
    }

    /// A divider across the paper: the words between two rules.
    private static void Divider(RectTransform paper, string words)
    {
        RectTransform div = Rect("Part", paper);
        HBox(div, 8f, TextAnchor.MiddleCenter, 0, 0, 2, 0);
        RectTransform left = Rect("Rule", div);
        Fixed(left.gameObject, -1f, 1f);
        left.gameObject.AddComponent<Image>().color = A(PRule, 0.5f);
        Flex(left.gameObject);
        TMP_Text mark = T(div, words, 15f, A(PLabel, 0.9f),
            F.Italic, TextAlignmentOptions.Midline);
        Keep(mark);
        RectTransform right = Rect("Rule", div);
        Fixed(right.gameObject, -1f, 1f);
        right.gameObject.AddComponent<Image>().color = A(PRule, 0.5f);
        Flex(right.gameObject);
    }

    /// Tears the conversation window down and forgets everything it held.
    internal static void HideTalk()
    {
        // The references are cleared even when the root is already gone, so nothing keeps pointing
        // at destroyed objects.
        if (_talkRoot != null)
        {
            Object.Destroy(_talkRoot);
        }

        _talkRoot = null;
        _talkPick = null;
        _talkClose = null;
        _talkFlow = null;
        _talkWho = null;
        // The fills are cleared, not replaced, so the dictionary lives on for the next window.
        _talkFills.Clear();
        _talkPaper = null;
        _talkSaid = null;
        _talkLow = null;
        _talkScroll = null;
    }

    /// One chip's answer, handed to whatever the conversation put in `_talkPick`.
    /// Nothing while the text is still folding.
    private static void TalkChoose(int i)
    {
        // Picks are ignored while the text is still unfolding, so the player cannot answer before
        // the line has shown.
        if (_talkFlow != null && _talkFlow.Folding)
        {
            return;
        }

        // Clicking while the alert holds just stirs him.
        if (Time.unscaledTime < _alertUntil)
        {
            NpcTalk.IdleStir();
            return;
        }

        // Pressed to ember until the pick is handled.
        if (_talkFills.TryGetValue(i, out Image fill) && fill != null)
        {
            fill.color = new Color(1f, 0.75f, 0.31f, 0.5f);
        }

        _talkPick?.Invoke(i);
    }

    /// The X, or a bare click, through to whatever the card put there. With
    /// nothing put there, the talk is simply hidden.
    private static void TalkClose()
    {
        if (_talkClose != null)
        {
            _talkClose();
        }
        else
        {
            HideTalk();
        }
    }

    // The paper's padding, plain and with the relation drawn in its margins.
    private static RectOffset PaperPlain()
    {
        return new RectOffset(MailRuleH, 60, 66, 76);
    }

    private static RectOffset PaperRel(float bottom)
    {
        return new RectOffset(58, 52, 66, Mathf.RoundToInt(bottom));
    }

    private static void RelPaper(TalkRel r)
    {
        if (_talkPaper == null)
        {
            return;
        }

        VerticalLayoutGroup vert = _talkPaper.GetComponent<VerticalLayoutGroup>();
        LayoutElement sizes = _talkPaper.GetComponent<LayoutElement>();
        // Without a relation the paper goes back to plain padding and the plain min height of 430;
        // both must match the values in RelHeight and RelBottom.
        if (r == null)
        {
            if (vert != null)
            {
                vert.padding = PaperPlain();
            }

            if (sizes != null)
            {
                sizes.minHeight = 430f;
            }

            return;
        }

        float bottom = RelBottom(r);
        if (vert != null)
        {
            vert.padding = PaperRel(bottom);
        }

        if (sizes != null)
        {
            sizes.minHeight = RelHeight(r);
        }
    }

    /// Tall enough for the drawings in the margin, never below the plain paper.
    private static float RelHeight(TalkRel r)
    {
        // The marks label and the top gap are added above the bottom, with 90 more on top; below
        // 430 the plain height wins.
        return Mathf.Max(430f, RelBottom(r) + RLabel + RTop + 90f);
    }

    /// Whether any knot is cut.
    private static bool AnyCut(TalkRel r)
    {
        foreach (TalkKnot k in r.Knots)
        {
            if (k.Cut)
            {
                return true;
            }
        }

        return false;
    }

    /// How many knots stand and pull.
    private static int Tied(TalkRel r)
    {
        int n = 0;
        foreach (TalkKnot k in r.Knots)
        {
            if (!k.Cut)
            {
                n++;
            }
        }

        return n;
    }

    /// The line all the drawings run down to: under the highest standing knot, or
    /// the end mark when none is left, and never above the plain paper's bottom.
    private static float RelBottom(TalkRel r)
    {
        int tied = Tied(r);
        // The knots stack upward from KnotLow in steps of KnotStep, so with three standing the top
        // one sits at KnotLow + 2 * KnotStep; with none left the drawings stop at the end mark.
        float lowest = tied > 0 ? KnotLow + KnotStep * (tied - 1) + MailTextSize : EndAt;
        // Never less than the plain paper's bottom padding, so turning the relation on never makes
        // the paper shorter than plain.
        return Mathf.Max((float)PaperPlain().bottom, lowest + BoardDown);
    }

    /// The cord, its knots and the two lines, drawn into a box over the paper's
    /// top, outside its layout.
    private static void RelMargins(RectTransform paper, TalkRel r, float boxLeft)
    {
        RectTransform box = Rect(RelName, paper);
        box.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
        // Runs down from the paper's top by the full relation height, so it covers the same span
        // that RelPaper sets as the paper's min height.
        Stretch(box, new Vector2(0f, 1f), Vector2.one, new Vector2(0f, -RelHeight(r)),
            Vector2.zero);

        float bottom = RelBottom(r);
        float marksBottom = bottom + RLabel;
        // The card that explains the numbers, shown while a line is pointed at.
        GameObject why = WhyBox(r.Tip, boxLeft);
        bool any = AnyCut(r);
        // The cord down the left edge, tiled from its picture, or a plain band
        // without one.
        Sprite cord = BookArt.Picture("talk_cord");
        RectTransform chain = Rect("Cord", box);
        chain.anchorMin = new Vector2(0f, 0f);
        chain.anchorMax = new Vector2(0f, 1f);
        chain.pivot = new Vector2(0f, 0.5f);
        chain.offsetMin = new Vector2(15f, 57f);
        chain.offsetMax = new Vector2(26f, 0f);
        Image band = chain.gameObject.AddComponent<Image>();
        band.raycastTarget = false;
        if (cord != null)
        {
            band.sprite = cord;
            band.type = Image.Type.Tiled;
            band.pixelsPerUnitMultiplier = 2f;
        }
        else
        {
            band.color = C("#a8864c");
        }

        // The cord's end, frayed when a knot is cut.
        RectTransform torn = Art(box, any ? "talk_frayed" : "talk_end",
            new Vector2(6f, 28f), new Vector2(30f, 30f));
        // The size of one screen pixel in the box's own units; the floor of 0.01 keeps a zero or
        // tiny scale from dividing by zero.
        float px = 1f / Mathf.Max(0.01f, box.lossyScale.y);
        // The fill values are percentages; Line clamps them to 0..1, so values under 0 or over 100
        // show as empty or full.
        Line(box, false, 40f, RTop, marksBottom, r.Now / 100f,
            RNow, false, why, px);
        Line(box, true, 24f, RTop, marksBottom, r.ToYou / 100f, RYou, true, why, px);
        Word(box, false, 47f, marksBottom - RLabel + 20f,
            Lang.F("зараз · {0}", r.NowWord));
        Word(box, true, 17f, marksBottom - RLabel + 20f,
            Lang.T("до тебе") + " · <color=#8a3a1e>" + r.YouWord + "</color>");
        // The standing knots, top to bottom, each with its word and a card.
        int tied = Tied(r);
        int held = 0;
        foreach (TalkKnot k in r.Knots)
        {
            if (k.Cut)
            {
                continue;
            }

            // Counted from the top, so the first standing knot in the list gets the highest spot
            // and the last sits at KnotLow; this must agree with Tied, or the knots drift off the
            // cord.
            float at = KnotLow + KnotStep * (tied - 1 - held);
            // Alternates the two knot pictures so neighbours differ.
            RectTransform knot = Art(box, held % 2 == 0 ? "talk_knot1" : "talk_knot2",
                new Vector2(6f, at - 4f), new Vector2(30f, 26f));
            Label(box, k.Word, new Vector2(CDot, at + 3f), RWord);
            KnotCard(box, knot, Said(k), k.Does, new Vector2(36f, at - 1f));
            held++;
        }

        // The cut knots share the frayed end: their words in one row, what they
        // were on one card.
        if (any)
        {
            List<string> cut = new List<string>();
            StringBuilder cost = new StringBuilder();
            foreach (TalkKnot k in r.Knots)
            {
                if (!k.Cut)
                {
                    continue;
                }

                cut.Add(k.Word);
                if (cost.Length > 0)
                {
                    cost.Append('\n');
                }

                cost.Append(Said(k));
                // Adds the deed after a dot only when there is one, so a cut knot with no deed
                // shows just its said line.
                if (k.Does.Length > 0)
                {
                    cost.Append(". ").Append(k.Does);
                }
            }

            // All the cut knots share one row by the frayed end, their words joined with dots.
            Label(box, string.Join(" · ", cut.ToArray()), new Vector2(CDot, 46f),
                RWordCut);
            KnotCard(box, torn, Lang.T("обірвано"), cost.ToString(),
                new Vector2(36f, 42f));
        }
    }

    /// A knot's word, with its deed after a dash when it has one.
    private static string Said(TalkKnot k)
    {
        return k.Deed.Length > 0 ? k.Word + " — " + k.Deed : k.Word;
    }

    /// A line in a margin, filled up to `k`, with four step ticks when `steps` is
    /// set and a mark where the fill ends. `px` keeps it at least a screen pixel
    /// whatever the parchment is magnified to.
    private static void Line(RectTransform m, bool right, float edge, float top,
        float bottom, float k, Color fill, bool steps, GameObject why, float px)
    {
        k = Mathf.Clamp01(k);
        RectTransform box = Rect(right ? "You" : "Now", m);
        box.anchorMin = new Vector2(right ? 1f : 0f, 0f);
        box.anchorMax = new Vector2(right ? 1f : 0f, 1f);
        box.pivot = new Vector2(0.5f, 0.5f);
        // One unit past the edge, mirrored for the right margin.
        float x = right ? -edge - 1f : edge + 1f;
        box.offsetMin = new Vector2(x - 8f, bottom);
        box.offsetMax = new Vector2(x + 8f, -top);
        // A transparent target for the card.
        box.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0);
        // The stroke keeps its width on screen whatever the scale.
        RectTransform back = Rect("Back", box);
        // Half the stroke width, never under one unit, so the stroke is at least two units wide
        // and at least a screen pixel.
        float half = Mathf.Max(1f, px * 0.5f);
        Stretch(back, new Vector2(0.5f, 0f), new Vector2(0.5f, 1f),
            new Vector2(-half, 0f), new Vector2(half, 0f));
        Image dim = back.gameObject.AddComponent<Image>();
        dim.color = RLine;
        dim.raycastTarget = false;
        RectTransform from = Rect("Fill", back);
        Stretch(from, Vector2.zero, new Vector2(1f, k), Vector2.zero, Vector2.zero);
        Image has = from.gameObject.AddComponent<Image>();
        has.color = fill;
        has.raycastTarget = false;
        if (steps)
        {
            // Ticks at 0.2, 0.4, 0.6 and 0.8, splitting the line into fifths.
            for (int i = 1; i <= 4; i++)
            {
                Tick(back, i * 0.2f, 6f, Mathf.Max(1f, px), RTick);
            }
        }

        Tick(back, k, 8f, Mathf.Max(1.5f, px), RInk);
        if (why != null)
        {
            box.gameObject.AddComponent<ShowWhilePointed>().Box = why;
        }
    }

    /// A tick bar levelled at a height on a line.
    private static void Tick(RectTransform line, float k, float w, float h, Color c)
    {
        RectTransform t = Rect("Tick", line);
        t.anchorMin = t.anchorMax = new Vector2(0.5f, k);
        t.pivot = new Vector2(0.5f, 0.5f);
        t.sizeDelta = new Vector2(w, h);
        Image tick = t.gameObject.AddComponent<Image>();
        tick.color = c;
        tick.raycastTarget = false;
    }

    /// A word on a page margin, laid along it rather than across it.
    private static void Word(RectTransform m, bool right, float x, float y,
        string text)
    {
        RectTransform box = Rect("Word", m);
        box.anchorMin = box.anchorMax = new Vector2(right ? 1f : 0f, 0f);
        box.pivot = new Vector2(0f, 0f);
        box.sizeDelta = new Vector2(120f, BoardDown);
        box.anchoredPosition = new Vector2(right ? -x : x, y);
        box.localRotation = Quaternion.Euler(0f, 0f, 90f);
        TMP_Text w = T(box, text, TalkHang, RWord, F.Italic,
            TextAlignmentOptions.MidlineLeft);
        Stretch(w.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
        w.raycastTarget = false;
        w.textWrappingMode = TextWrappingModes.NoWrap;
    }

    /// Something drawn into a margin: a knot, the loose cut-off end.
    private static RectTransform Art(RectTransform m, string pic, Vector2 at,
        Vector2 size)
    {
        RectTransform box = Rect("Art", m);
        box.anchorMin = box.anchorMax = box.pivot = Vector2.zero;
        box.sizeDelta = size;
        box.anchoredPosition = at;
        Image img = box.gameObject.AddComponent<Image>();
        img.sprite = BookArt.Picture(pic);
        img.preserveAspect = true;
        img.raycastTarget = false;
        if (img.sprite == null)
        {
            img.sprite = BookArt.Circle;
            img.color = C("#9a7842");
        }

        return box;
    }

    /// A bottom-left-anchored label in a page's margin, on one line.
    private static TMP_Text Label(RectTransform m, string text, Vector2 at, Color c)
    {
        RectTransform box = Rect("Label", m);
        box.anchorMin = box.anchorMax = box.pivot = Vector2.zero;
        box.sizeDelta = new Vector2(150f, BoardDown);
        box.anchoredPosition = at;
        TMP_Text w = T(box, text, 13f, c, F.Italic,
            TextAlignmentOptions.MidlineLeft);
        Stretch(w.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
        w.textWrappingMode = TextWrappingModes.NoWrap;
        w.raycastTarget = false;
        return w;
    }

    /// A knot's card: its head line, what it does beneath, and an arrow at its
    /// corner; hidden until the knot is pointed at.
    private static void KnotCard(RectTransform m, RectTransform knot, string head,
        string does, Vector2 at)
    {
        RectTransform box = Rect("Card", m);
        box.anchorMin = box.anchorMax = box.pivot = Vector2.zero;
        box.anchoredPosition = at;
        Image paper = box.gameObject.AddComponent<Image>();
        paper.sprite = BookArt.RoundFine(2f, false);
        paper.type = Image.Type.Sliced;
        paper.color = RCard;
        paper.raycastTarget = false;
        Outline edge = box.gameObject.AddComponent<Outline>();
        edge.effectColor = new Color(0.43137255f, 0.27450982f, 0.11764706f, 0.35f);
        edge.effectDistance = new Vector2(1f, -1f);
        UnityEngine.UI.Shadow drop = box.gameObject.AddComponent<UnityEngine.UI.Shadow>();
        drop.effectColor = new Color(0.27450982f, 0.15686275f, 0.05882353f, 0.22f);
        drop.effectDistance = new Vector2(0f, -2f);
        VBox(box, 2f, TextAnchor.UpperLeft, 13, 13, 8, 9);
        // It sizes to its own lines.
        ContentSizeFitter cap = box.gameObject.AddComponent<ContentSizeFitter>();
        cap.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
        cap.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        TMP_Text sizes = T(box, head, 13f, RInk, F.Italic, TextAlignmentOptions.TopLeft);
        sizes.textWrappingMode = TextWrappingModes.NoWrap;
        sizes.raycastTarget = false;
        if (!string.IsNullOrEmpty(does))
        {
            TMP_Text deed = T(box, does, GiftGap, RWord, F.Body,
                TextAlignmentOptions.TopLeft);
            deed.textWrappingMode = TextWrappingModes.NoWrap;
            deed.raycastTarget = false;
        }

        RectTransform tip = Rect("Arrow", box);
        tip.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
        tip.anchorMin = tip.anchorMax = new Vector2(0f, 1f);
        tip.sizeDelta = new Vector2(8f, 8f);
        tip.anchoredPosition = new Vector2(-1f, -15f);
        tip.localRotation = Quaternion.Euler(0f, 0f, 45f);
        Image show = tip.gameObject.AddComponent<Image>();
        show.color = RCard;
        show.raycastTarget = false;
        // First sibling, so the arrow draws behind the card's fill and only its tip shows past the
        // edge.
        tip.SetAsFirstSibling();
        // Hidden at first; ShowWhilePointed on the knot brings it up.
        box.gameObject.SetActive(false);
        // The knot's art is set to catch the pointer here, since Art turns raycasts off for
        // everything it draws.
        knot.GetComponent<Image>().raycastTarget = true;
        knot.gameObject.AddComponent<ShowWhilePointed>().Box = box.gameObject;
    }

    /// The card that explains the numbers, hung off the talk's root and hidden
    /// until a line is pointed at. Nothing without a tip or a root.
    private static GameObject WhyBox(string tip, float boxLeft)
    {
        if (string.IsNullOrEmpty(tip) || _talkRoot == null)
        {
            return null;
        }

        // Kept inside the root's width when that is known.
        RectTransform box = Rect("Why", _talkRoot.transform);
        box.anchorMin = box.anchorMax = box.pivot = new Vector2(0f, 1f);
        // Before the first layout pass the width can be zero, so the clamp is used only when the
        // width is past one unit.
        float rootW = ((RectTransform)_talkRoot.transform).rect.width;
        box.anchoredPosition = new Vector2(
            rootW > 1f ? Mathf.Min(boxLeft, rootW - WhyW - AlertCorner) : boxLeft,
            -134f);
        box.sizeDelta = new Vector2(WhyW, AlertCorner);
        CardPiece(box.gameObject.AddComponent<Image>(), "card_paper", 24f, AlertCorner, Paper);
        VBox(box, 2f, TextAnchor.UpperLeft, WhyPad, WhyPad, 22, 24);
        box.gameObject.AddComponent<ContentSizeFitter>().verticalFit =
            ContentSizeFitter.FitMode.PreferredSize;
        TMP_Text w = T(box, tip, 15f, PInk, F.Body, TextAlignmentOptions.TopLeft);
        w.textWrappingMode = TextWrappingModes.Normal;
        box.gameObject.SetActive(false);
        return box.gameObject;
    }

    internal static bool TreeWindowOpen => _twRoot != null && _twRoot.activeSelf;

    internal static void OpenTree(TreeView v)
    {
        // The book and the other windows close first, so only one of them is open at a time.
        if (IsOpen)
        {
            Close();
        }

        CloseNestWindow();
        OrdersMenu.CloseNow();
        EnsureGameFont();
        // The root and its dim are built once and reused; later opens only show it again.
        if (_twRoot == null)
        {
            _twRoot = OverlayCanvas("RavenWatch_TreeWindow", 30002, true);
            // A dim over the whole screen.
            UnityEngine.UI.Image dim = Rect("Dim", _twRoot.transform).gameObject
                .AddComponent<UnityEngine.UI.Image>();
            Stretch(dim.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            dim.color = new Color(0, 0, 0, 0.45f);
        }

        _twAt = v;
        // An empty stamp always differs from the first real one, so the next tick redraws even
        // when nothing changed.
        _twStamp = "";
        _twSaid = "";
        _twRoot.SetActive(true);
        TreeWindowDraw();
    }

    internal static void CloseTreeWindow()
    {
        TreeTip.Hide();
        if (_twRoot != null)
        {
            _twRoot.SetActive(false);
        }

        // The stand and mix are dropped on close so the next open starts from the view it is
        // handed.
        _twAt = null;
        _twMix.Clear();
    }

    private static void TreeWindowTick()
    {
        if (!TreeWindowOpen)
        {
            return;
        }

        Player p = Player.m_localPlayer;
        // The window closes when the player dies, leaves the stand, opens the inventory or menu,
        // or presses Escape.
        if (p == null || p.IsDead() || InventoryGui.IsVisible() || Menu.IsVisible()
            || RavenKeys.Down(KeyCode.Escape) || _twAt == null || !_twAt.Near(p))
        {
            CloseTreeWindow();
            return;
        }

        // The tip follows the pointer every frame; only the costlier stamp check is held to the
        // throttle.
        TreeTip.Tick(_twRoot.transform, false);
        if (Time.time < _twNext)
        {
            return;
        }

        // The stamp is checked at most every 0.3 seconds of game time, and a redraw happens only
        // when it has changed.
        _twNext = Time.time + 0.3f;
        if (TreeStamp(p) != _twStamp)
        {
            TreeWindowDraw();
        }
    }

    private static string TreeStamp(Player p)
    {
        // Any change in runes, wear, the mix, the binding run, the arena wave or the seats near
        // the perch changes the stamp and forces a redraw.
        return RuneBook.Version + ":" + WearCatalog.Stamp + ":" + string.Join("+",
            _twMix.ConvertAll(i => i.ToString()).ToArray()) + ":" + BindRun.Version + ":"
            + BindArena.Running + BindArena.Wave + ":" + SeatZone.Mine(p, _twAt.Perch).Count;
    }
}
