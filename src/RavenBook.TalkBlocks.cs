using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WeldaVex
{
    // The talk panel and the raven's cards.
    internal static partial class RavenBook
    {
        // The talk panel: a scroll hung from a rod, its paper below, and over the top a garland
        // with the ravens, a rune token, the close seal and the speaker's plaque.
        private static RectTransform ScrollShell(Transform root, string who,
            System.Action close, out RectTransform paper)
        {
            var panel  = Rect("Scroll", root);
            // The panel is pinned by its top-left corner, so it grows downward as the size fitter
            // adds height.
            panel.anchorMin = panel.anchorMax = panel.pivot = new Vector2(0f, 1f);
            panel.anchoredPosition = new Vector2(40f, -14f);
            // Children keep their own widths rather than stretching to the panel's.
            VBox(panel, 0, TextAnchor.UpperCenter, 0, 0, 0, 0).childForceExpandWidth = false;
            panel.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            Fixed(panel.gameObject, TalkW);
            // The width is set directly as well as through the layout element, because the panel's
            // own size is not set by a parent layout.
            panel.sizeDelta = new Vector2(TalkW, panel.sizeDelta.y);
            // The rod's room above the paper, and below that the paper itself.
            var robin = Rect("Rod", panel);
            Fixed(robin.gameObject, TalkW, 32f);
            paper = Rect("Paper", panel);
            var pic = paper.gameObject.AddComponent<Image>();
            pic.sprite = BookArt.TalkPaper(who.GetStableHashCode()); pic.type = Image.Type.Sliced;
            VBox(paper, GiftGap, TextAnchor.UpperLeft, 0, 0, 0, 0).padding = PaperPlain();
            Fixed(paper.gameObject, TalkPaperW);
            // The paper keeps a height of at least 430 even when it has little to hold, so the
            // scroll never shrinks below its garland.
            paper.GetComponent<LayoutElement>().minHeight = 430f;

            // The top garland: straps and rivets under two hooks, rings at the ends and a roll
            // between them, all kept out of the layout.
            var top = Rect("Top", panel);
            // The garland is kept out of the vertical layout so it overlaps the rod's room and the
            // paper instead of pushing them down.
            top.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            top.anchorMin = top.anchorMax = top.pivot = new Vector2(0f, 1f);
            top.sizeDelta = new Vector2(TalkW, 32f);
            top.anchoredPosition = Vector2.zero;
            // The hooks sit 112 from each end; each strap and rivet is offset by half their width,
            // 7, so it centres under its hook.
            foreach (float x in new[] { 112f, TalkW - 112f }) // strap + nail under each hook below
            {
                TopPiece(top, "talk_strap", x - 7f, -90f, TalkHang, 110f).type = Image.Type.Tiled;
                TopPiece(top, "talk_rivet", x - 7f, -12f, TalkHang, TalkHang); // nail over the strap's end
            }
            TopPiece(top, "talk_ring", -34f, 17f, 20f, ChipTitleH); // rope parts
            TopPiece(top, "talk_ring", TalkW + 14f, 17f, 20f, ChipTitleH);
            // The roll along the top, sliced when its sprite is there.
            var rope = TopPiece(top, "talk_roll", 18f, 0f, TalkW - 36f, 40f);
            var strip = BookArt.Sliced("talk_roll", 24f, 0f);
            // When the sliced roll sprite is missing, the roll keeps the plain picture set by the
            // top piece.
            if (strip) { rope.sprite = strip; rope.type = Image.Type.Sliced; }
            foreach (float x in new[] { 112f, TalkW - 112f }) // the hooks
                TopPiece(top, "talk_hook", x - 9f, 6f, 18f, 32f);
            // The ravens at both ends, the right one mirrored, and the rune token.
            TopPiece(top, "talk_raven", -32f, -4f, EndAt, 46f);
            var tilt = TopPiece(top, "talk_raven", TalkW + 32f, -4f, EndAt, 46f);
            // A scale of minus one on x mirrors the right raven so both face inward.
            tilt.rectTransform.localScale = new Vector3(-1, 1, 1);
            var scale = TopPiece(top, "talk_token", -35f, 29f, ChipTitleH, 24f);
            var word = T(scale.transform, "ᚱ", 10f, C("#3a2410"), F.Rune, TextAlignmentOptions.Center);
            Stretch(word.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, new Vector2(0, -3f));
            // The close seal over the right end of the garland.
            var seal = TopPiece(top, "talk_seal", TalkW + 5f, 31f, ChipH, 40f);
            seal.gameObject.name = "Close";
            var rune = T(seal.transform, "×", 26, C("#e9cf8e"), F.Body, TextAlignmentOptions.Center);
            Stretch(rune.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, new Vector2(0, -4));
            // The close button lives on the seal image itself, so the seal is the whole click
            // area.
            Clickable(seal.gameObject, close);
            Hover(seal.gameObject, new Graphic[] { rune }, rune.color, null, null);
            foreach (float x in new[] { -ChipH, ChipH }) // chains either side of the middle
                TopPiece(top, "talk_chain", TalkW/2 + x - 4f, 29f, 8f, ChipTitleH).type = Image.Type.Tiled;

            // The seat's name hangs below the garland, over the paper, still this card's own.
            Plaque(panel, who, 40f, false);
            // The plaque is found by name after it is made; if it is not found, it keeps its own
            // place.
            var name = (RectTransform)panel.Find("Plaque");
            // Moving it to last sibling draws it over the paper and the garland.
            if (name) { name.anchoredPosition = new Vector2(0, -66f); name.SetAsLastSibling(); }
            return panel;
        }

        // A jarl's line: her own moss-green card, with her name above the words when given,
        // so it never reads as Hugin's or Munin's.
        private static void TalkBlock(RectTransform parent, string says, string who = null)
        {
            var box = Rect("Says", parent);
            var frame = box.gameObject.AddComponent<Image>();
            frame.sprite = BookArt.RoundFine(4f); frame.type = Image.Type.Sliced;
            frame.color = TBlock; frame.raycastTarget = false;
            VBox(box, 0, TextAnchor.UpperLeft, 16, 16, BadgeCols, 12);
            if (!string.IsNullOrEmpty(who))
                T(box, "<size=80%><b>" + who.ToUpperInvariant() + "</b></size>", 15, TBlockInk, F.Body,
                  TextAlignmentOptions.TopLeft);
            // An empty line shows an ellipsis; a line already opening with a guillemet is kept as
            // it is, otherwise it is trimmed and wrapped in guillemets.
            string letter = string.IsNullOrEmpty(says) ? "…"
                : (says.TrimStart().StartsWith("«") ? says : "«" + says.Trim() + "»");
            T(box, letter, MailTextSize, TBlockInk, F.Body, TextAlignmentOptions.TopLeft).textWrappingMode = TextWrappingModes.Normal;
            // The tail, a small diamond under the card.
            var tail = Rect("Tail", parent);
            Fixed(tail.gameObject, height:9f);
            var tip = Rect("Tip", tail);
            tip.anchorMin = tip.anchorMax = new Vector2(0, 1f); tip.sizeDelta = new Vector2(20, 20); tip.anchoredPosition = new Vector2(30, 0);
            var dia = tip.gameObject.AddComponent<Image>(); dia.sprite = BookArt.Diamond; dia.color = TBlock; dia.raycastTarget = false;
        }

        // A raven's frame: a thin bar in her colour beside an inner column. Returns the column.
        private static RectTransform TalkRavenFrame(RectTransform parent, TalkSay l)
        {
            var wrap = Rect("RavenFrame", parent);
            HBox(wrap, GiftGap, TextAnchor.UpperLeft, 6, 0, 2, 4);
            var bar = Rect("Bar", wrap);
            Fixed(bar.gameObject, 3f);
            // A flexible height lets the bar stretch to the full height of the card beside it.
            bar.GetComponent<LayoutElement>().flexibleHeight = 1f;
            var rail = bar.gameObject.AddComponent<Image>();
            rail.color = l.Munin ? C("#b8853c") : C("#6f93bb"); rail.raycastTarget = false; // their colour, back on the seam
            var inner = Rect("Inner", wrap);
            VBox(inner, 8, TextAnchor.UpperLeft, 0, 0, 0, 0);
            Flex(inner.gameObject);
            return inner;
        }

        // A raven's card: her name over her words on a dark box framed in her colour, with her
        // portrait in a ringed disc at the corner. Returns the words' text, a placeholder at first.
        private static TMP_Text TalkRavenBlock(RectTransform parent, TalkSay l, bool framed)
        {
            var ink = l.Munin ? TCutMunin : TCutHugin; // their colour, on the dark
            var box = Rect("Raven", parent);
            // Framed: the card sits flush beside the bar. Unframed: it is padded in from the page.
            VBox(box, 0, TextAnchor.UpperLeft, framed ? 0 : 44, framed ? 0 : 22, framed ? 4 : 22, 2);
            var card = Rect("Box", box);
            var backing = card.gameObject.AddComponent<Image>();
            backing.sprite = BookArt.RoundFine(4f); backing.type = Image.Type.Sliced;
            backing.color = C("#1b212b"); backing.raycastTarget = false;
            Outline(card, BookArt.FrameFine(4f, 1f), A(ink, 0.85f)); // their own frame, dull to match
            // The wide right padding keeps the words clear of the 46-wide portrait in the card's
            // corner.
            VBox(card, 2, TextAnchor.UpperLeft, 14, 50, 9, BadgeCols);
            var mark = T(card, l.Name.ToUpperInvariant(), GiftGap, ink, F.Head, TextAlignmentOptions.TopLeft);
            mark.characterSpacing = 14f; // her name, spelled out wide
            // The dots are a placeholder; the returned text is the one the caller fills in later.
            var word = T(card, "• • •", 17, Color.Lerp(ink, Color.white, 0.45f), F.Italic, TextAlignmentOptions.TopLeft);
            word.textWrappingMode = TextWrappingModes.Normal;
            // her portrait in the card's top-right corner
            var pit = Rect("Pic", card);
            // The portrait is out of the layout so it overlaps the corner rather than taking a
            // row.
            pit.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            pit.anchorMin = pit.anchorMax = new Vector2(1, 1);
            pit.sizeDelta = new Vector2(46, 46); pit.anchoredPosition = new Vector2(-6f, -4f);
            pit.gameObject.AddComponent<Image>().sprite = BookArt.Circle;
            pit.GetComponent<Image>().color = C("#141922"); pit.GetComponent<Image>().raycastTarget = false;
            Img(pit, "Rim", BookArt.Ring(0.05f), ink);
            var pic = BookArt.Portrait(l.Munin);
            if (pic) { var face = Img(pit, "Face", pic, Color.white); face.preserveAspect = true;
                // The face is inset 7 on each side, so it sits inside the ring at the disc's edge.
                Stretch(face.rectTransform, Vector2.zero, Vector2.one, new Vector2(7,7), new Vector2(-7,-7)); }
            return word;
        }

        // Her lines spoken aside: a thin bar in her own colour, her small portrait, her name
        // dimmed above and the words in italics below.
        private static void TalkAside(RectTransform parent, TalkSay l)
        {
            var ink = l.Munin ? TAsideMunin : TAsideHugin;
            var bar = l.Munin ? C("#a8752c") : C("#5f83ad"); // a shade above the words: her line leads
            var wrap = Rect("Aside", parent);
            HBox(wrap, 9, TextAnchor.UpperLeft, 36, 0, 2, 4);
            var seam = Rect("Bar", wrap);
            Fixed(seam.gameObject, 2f);
            seam.GetComponent<LayoutElement>().flexibleHeight = 1f;
            seam.gameObject.AddComponent<Image>().color = A(bar, 0.70f);
            var pic = BookArt.Portrait(l.Munin);
            if (pic)
            {
                var face = Rect("Face", wrap);
                Fixed(face.gameObject, 24f, 24f);
                var rect = face.gameObject.AddComponent<Image>();
                rect.sprite = pic;
                rect.preserveAspect = true;
                rect.raycastTarget = false;
            }
            var words = Rect("Words", wrap);
            VBox(words, 0, TextAnchor.UpperLeft, 0, 0, 0, 0);
            Flex(words.gameObject);
            T(words, Lang.F("{0}, тихо", l.Name), GiftGap, A(ink, 0.65f), F.Body, TextAlignmentOptions.TopLeft);
            T(words, l.Text, 16.5f, ink, F.Italic, TextAlignmentOptions.TopLeft).textWrappingMode = TextWrappingModes.Normal;
        }

        // "на думці" and its shelf: the title, then each kept answer on its own row behind a thin bar.
        private static void TalkMind(RectTransform parent,
            System.Collections.Generic.List<TalkRow> rows, System.Collections.Generic.List<int> mind, System.Func<TMP_Text> hint)
        {
            var wrap = Rect("Mind", parent);
            VBox(wrap, 3, TextAnchor.UpperLeft, 0, 0, 0, 0);
            T(wrap, Lang.T("на думці"), 13f, TMind, F.Italic, TextAlignmentOptions.TopLeft);
            foreach (var k in mind)
            {
                var row = Rect("Row", wrap);
                HBox(row, 8, TextAnchor.UpperLeft, 0, 0, 2, 2);
                var bar = Rect("Bar", row);
                Fixed(bar.gameObject, 2f);
                bar.gameObject.AddComponent<Image>().color = A(TMind, 0.35f);
                bar.GetComponent<LayoutElement>().flexibleHeight = 1f;
                // The rows are looked up by the kept indices, so every index in the mind list must
                // fall within the row list, or this throws.
                TalkLine(row, rows[k], k, false, 15.5f, PInk, true, hint);
            }
        }

        // The line's words, trimmed and set in guillemets.
        private static string AlertQuote(string says) { return "«" + (says ?? "").Trim() + "»"; }

        internal static void ShowTalkAlert(string who, string says)
        {
            EnsureGameFont();
            // The shown time follows the line's reading time at bubble pace but is capped at eight
            // seconds, so a very long line still clears; the end time is set before the early
            // return, so a follow-up line also extends the current card.
            _alertUntil = Time.unscaledTime + Mathf.Min(8f, RavenSpeech.Seconds(says, RavenSpeech.Pace.Bubble));
            // One card that stays while it is shown and takes the next line's words instead of rebuilding.
            if (_alert != null && !_alert.Gone) { _alert.Next = says; return; }
            // A card marked gone but not yet destroyed is removed here so two alert canvases never
            // stack.
            if (_alert != null) Object.Destroy(_alert.gameObject);
            var canvas = OverlayCanvas("RavenWatch_TalkAlert", 31001, false);
            // Her card (her name, her words) over a masked, dimmed picture behind it,
            // so the words read the same on a dim scene or a bright one.
            var soft = Rect("Soft", canvas.transform);
            var frame = soft.gameObject.AddComponent<Image>();
            frame.sprite = BookArt.RoundFine(AlertCorner); frame.type = Image.Type.Sliced;
            frame.raycastTarget = false;
            // The mask clips the picture to the rounded shape without drawing the shape itself.
            soft.gameObject.AddComponent<Mask>().showMaskGraphic = false;
            var picture = Rect("Picture", soft).gameObject.AddComponent<RawImage>();
            picture.raycastTarget = false;
            picture.color = new Color(0.72f, 0.72f, 0.72f, 1f); // dimmed back a stop
            Stretch(picture.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            // The masked picture stays inactive until a picture is taken, so an empty rounded
            // rectangle never flashes behind the card.
            soft.gameObject.SetActive(false); // shown once the picture is taken
            var alert = Rect("Alert", canvas.transform);
            alert.anchorMin = alert.anchorMax = Vector2.zero; alert.pivot = new Vector2(.5f,.5f);
            // The alert is four fifths of the talk panel's width; its height is only a starting
            // value, since the size fitter below sets the height from the content.
            alert.sizeDelta = new Vector2(TalkW-TalkW*0.2f, AlertCorner);
            var box = alert.gameObject.AddComponent<Image>();
            box.sprite = BookArt.RoundFine(5f); box.type = Image.Type.Sliced;
            box.color = TBlock; box.raycastTarget = false;
            var lift = alert.gameObject.AddComponent<UnityEngine.UI.Shadow>();
            lift.effectColor = new Color(0f, 0f, 0f, 0.45f); lift.effectDistance = new Vector2(0f, -5f); // lifted off the scene
            VBox(alert, 8f, TextAnchor.UpperCenter, 24, 24, 16, 20);
            alert.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            Outline(alert, BookArt.FrameFine(5f, 1.5f), A(TStoryEdge, 0.9f));
            var name = T(alert, who, 15f, A(TStoryEdge, 1f), F.Head, TextAlignmentOptions.Center);
            name.characterSpacing = 14f; name.raycastTarget = false;
            var words = T(alert, AlertQuote(says), 28f, TBlockInk, F.Body, TextAlignmentOptions.Center);
            words.textWrappingMode = TextWrappingModes.Normal; words.raycastTarget = false;
            // The canvas begins fully transparent and passes clicks through, so the alert never
            // blocks the game while it fades in or out.
            var group = canvas.AddComponent<CanvasGroup>(); // starts invisible and lets clicks through
            group.alpha = 0f; group.blocksRaycasts = false; group.interactable = false;
            _alert = canvas.AddComponent<TalkAlertLook>();
            // The look component gets every part it drives; the picture stays hidden until that
            // component has a picture to show.
            _alert.Group = group; _alert.Words = words; _alert.Box = alert; _alert.Frame = soft; _alert.Soft = picture;
        }

        // Ends the alert's time and marks it gone.
        internal static void HideTalkAlert() { _alertUntil = 0f; if (_alert != null) _alert.Gone = true; }

        // An answer line: its text, a counter when it has one, a clear fill for the hover, and
        // optionally a rule below it.
        private static void TalkLine(Transform parent, TalkRow r, int at, bool rule,
            float size, Color ink, bool italic, System.Func<TMP_Text> hint)
        {
            var answer = Rect("Answer", parent);
            HBox(answer, 8, TextAnchor.MiddleLeft, 4, 4, 6, 6);
            Flex(answer.gameObject);
            var body = r.Off ? A(ink, 0.40f) : ink; // an unavailable line is dimmed
            var word = T(answer, r.Text, size, body, italic ? F.Italic : F.Body,
                TextAlignmentOptions.MidlineLeft);
            Flex(word.gameObject); // a long line breaks as a page does
            if (!string.IsNullOrEmpty(r.Have))
                Keep(T(answer, r.Have, size*0.75f, THave, F.Body, TextAlignmentOptions.MidlineRight));
            var card = answer.gameObject.AddComponent<Image>();
            card.sprite = BookArt.RoundFine(3); card.type = Image.Type.Sliced;
            // The fill starts fully transparent; the hover only lifts its alpha, and it still
            // gives the row a graphic to take the click.
            card.color = new Color(1, 1, 1, 0);
            if (rule) // a thin rule between lines
            {
                var seam = Rect("Rule", parent);
                Fixed(seam.gameObject, height:1f);
                seam.gameObject.AddComponent<Image>().color = A(PRule, 0.45f);
            }
            TalkHook(answer.gameObject, r, at, new[] { word }, body, card, hint);
        }

        // The click and the hint of an answer line. An unavailable line keeps its hint but
        // takes no click.
        private static void TalkHook(GameObject g, TalkRow r, int at,
            Graphic[] targets, Color normal, Image fill, System.Func<TMP_Text> hint)
        {
            if (!string.IsNullOrEmpty(r.Tip)) // the row's own explanation, shown as a hint
            {
                var lag = g.AddComponent<TalkTipLater>();
                lag.Hint = hint;
                lag.Text = Grammar.Fix(r.Tip);
            }
            // An unavailable row returns here, after its hint is attached, so it keeps the hint
            // but gets no fill entry, no click and no hover.
            if (r.Off) return;
            // Fills are kept by the row's index in the answer list, so a row drawn both on the
            // shelf and in a story writes the same slot, and the later one replaces the earlier.
            if (fill != null) _talkFills[at] = fill;
            // The lambda captures the index, not the row, so choosing goes through the answer list
            // at the time of the click.
            Clickable(g, () => TalkChoose(at));
            Hover(g, targets, normal, fill, null);
        }

        // A story section: a dark framed sheet with its title, a diamond-marked row per choice,
        // a closing line and a wax seal.
        private static void TalkStory(Transform paper,
            System.Collections.Generic.List<TalkRow> answers,
            System.Collections.Generic.List<int> rows, System.Func<TMP_Text> hint)
        {
            var sheet = Rect("Story", paper);
            var frame = sheet.gameObject.AddComponent<Image>();
            frame.sprite = BookArt.RoundFine(4f); frame.type = Image.Type.Sliced;
            frame.color = A(TStoryFill, 0.85f); frame.raycastTarget = false;
            Outline(sheet, BookArt.FrameFine(4f, 1.5f), TStoryEdge);
            VBox(sheet, 4f, TextAnchor.UpperLeft, 16, 30, 12, 12);
            var head = T(sheet, Lang.T("ІСТОРІЯ"), 14f, TSeal, F.Head, TextAlignmentOptions.TopLeft);
            head.characterSpacing = 18f;
            foreach (var k in rows)
            {
                var row = Rect("Answer", sheet);
                HBox(row, 10f, TextAnchor.MiddleLeft, 0, 0, 4, 4);
                // A knot where a choice is made: a framed diamond.
                var knot = Rect("Diamond", row);
                Fixed(knot.gameObject, 18f, 18f);
                var loop = Img(knot, "Edge", BookArt.FrameFine(1, 1.5f), A(TStoryInk, 0.9f));
                loop.type = Image.Type.Sliced;
                // A rotation of 45 degrees turns the square frame into a diamond.
                loop.rectTransform.localRotation = Quaternion.Euler(0, 0, 45); // a knot stands on its point
                // The story rows likewise index into the answer list by the given indices, and the
                // same index is handed on to the click.
                var curt = T(row, answers[k].Text, 21f, TStoryInk, F.Body, TextAlignmentOptions.MidlineLeft);
                Flex(curt.gameObject);
                // A counter in its own colour: the player's count, not the story's lettering.
                if (!string.IsNullOrEmpty(answers[k].Have))
                    Keep(T(row, answers[k].Have, 15, THave, F.Body, TextAlignmentOptions.MidlineRight));
                var card = row.gameObject.AddComponent<Image>();
                card.sprite = BookArt.RoundFine(3); card.type = Image.Type.Sliced;
                card.color = new Color(1, 1, 1, 0);
                TalkHook(row.gameObject, answers[k], k, new[] { curt }, TStoryInk, card, hint);
            }
            T(sheet, Lang.T("веде далі історію"), 14f, A(TStoryInk, 0.75f), F.Italic,
              TextAlignmentOptions.TopLeft);
            Seal(sheet);
        }

        // A frame drawn over a card, kept out of the layout.
        private static void Outline(RectTransform box, Sprite frame, Color c)
        {
            var outline = Img(box, "Edge", frame, c);
            outline.type = Image.Type.Sliced; // fills the panel exactly
            // Out of the layout, the frame covers the card without being stacked among its
            // children.
            outline.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
        }

        // A wax seal at the card's top-right corner; a plain disc in the seal colour when the
        // picture is missing.
        private static void Seal(RectTransform card)
        {
            var wax = Rect("Seal", card);
            wax.gameObject.AddComponent<LayoutElement>().ignoreLayout = true; wax.anchorMin = wax.anchorMax = new Vector2(1, 1);
            wax.sizeDelta = new Vector2(56, 56); wax.anchoredPosition = new Vector2(-4f, -2f);
            var img = wax.gameObject.AddComponent<Image>(); img.raycastTarget = false;
            img.sprite = BookArt.Picture("talk_wax");
            // If there is no wax picture, the seal shrinks from 56 to 46 and becomes a plain disc
            // tinted in the seal colour.
            if (img.sprite == null) { wax.sizeDelta = new Vector2(46, 46); img.sprite = BookArt.Circle; img.color = TSeal; }
        }

    }
}
