/*
 * Builds and keeps up the journal's mail page and the medallion rails beside the spread. MailTo
 * draws the recipient row and MailDrop lays a peer list over it; both read Post.Peers and share
 * the chosen uid in _mTo. MailText and MailParcel build the letter field and the parcel row, and
 * MailSend passes _mRaven, _mKind, the peer and the text to Post.Send. While the page is up,
 * MailTick rebuilds the row whenever Post.Version or Post.Asking moves, and once a second re-runs
 * MailStanding, which writes the current reason onto the error line unless a MailError message is
 * still being held. Rail stacks runes and three medallions into a column, and the bath medallion
 * keeps itself current through a closure registered in Live.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;

namespace WeldaVex
{
    // The raven's journal: the letter and parcel page, and the rails of
    // medallions beside the spread.
    internal static partial class RavenBook
    {
        // ------------------------------------------------ Hugin mails a letter
        static void MailTo()
        {
            // Nothing to draw until the page has built the recipient row.
            if (_mToRow == null) return;
            // Snapshot of the peer list state this row was drawn from; MailTick compares against
            // it to decide when to redraw.
            _mListVer = Post.Version; _mListAsking = Post.Asking;
            // Walks backwards because each removal shifts the later indices. SetParent(null) takes
            // the child out of the layout at once, since Destroy only acts at the end of the
            // frame.
            for (int i = _mToRow.childCount - 1; i >= 0; i--) { var c = _mToRow.GetChild(i); c.SetParent(null, false); UnityEngine.Object.Destroy(c.gameObject); }
            var peer = Post.Peers.Find(x => x.Uid == _mTo);
            // If the chosen peer is gone, or lacks Mod or Open, the first peer that has both
            // replaces it. When none qualifies, _mTo is kept and peer stays the unusable one or
            // null.
            if (peer == null || !peer.Mod || !peer.Open)
            {
                var alt = Post.Peers.Find(x => x.Mod && x.Open);
                if (alt != null) { _mTo = alt.Uid; peer = alt; }
            }
            // True only when the peer finally shown can receive mail.
            bool on = peer != null && peer.Mod && peer.Open;
            if (peer != null)
            {
                string nm = peer.Name, why = "";
                // A name carrying this suffix is shown without it, and the suffix becomes the grey
                // tag after the name. For example, "Ann (тест)" shows "Ann" followed by the tag.
                if (nm.EndsWith(" (тест)", StringComparison.Ordinal)) { nm = nm.Substring(0, nm.Length - " (тест)".Length); why = Lang.T("(тест)"); }
                else if (on && peer.Near) why = Lang.T("(поруч)");
                var nt = T(_mToRow, nm, 24f, on ? PInk : PSoft, F.Italic, TextAlignmentOptions.Left);
                nt.richText = false; nt.fontStyle = FontStyles.Bold;
                nt.textWrappingMode = TextWrappingModes.NoWrap; nt.overflowMode = TextOverflowModes.Ellipsis;
                // For a peer that cannot receive, this tag replaces any earlier one: the peer's
                // own Why if it has the mod, otherwise a waiting note or a missing-mod note,
                // depending on Post.Asking.
                if (!on) why = peer.Mod ? peer.Why : (Post.Asking ? Lang.T("питаю…") : Lang.T("без RavenWatch"));
                if (why.Length > 0)
                {
                    var wt = T(_mToRow, why, 15f, PSoft, F.Body, TextAlignmentOptions.Left);
                    wt.textWrappingMode = TextWrappingModes.NoWrap;
                }
            }
            else
            {
                T(_mToRow, Post.Asking ? Lang.T("питаю, хто тут…") : Lang.T("Нікого нема."), 18f, PSoft, F.Italic, TextAlignmentOptions.Left);
            }
            Spring(_mToRow);
            // The change control appears only when there is at least one peer to choose from.
            if (Post.Peers.Count > 0)
            {
                var ch = Rect("Change", _mToRow);
                HBox(ch, 6f, TextAnchor.MiddleRight);
                var ct = T(ch, Lang.T("змінити"), 15f, PSoft, F.Body, TextAlignmentOptions.Right);
                ct.textWrappingMode = TextWrappingModes.NoWrap;
                var cs = Chevron(ch, PSoft);
                // Toggles the list: closes it when open, opens it otherwise.
                Clickable(ch.gameObject, () => { if (_mDrop != null) MailDropClose(); else MailDrop(); });
                // The chevron's two strokes share the label's hover tint.
                Hover(ch.gameObject, new Graphic[] { ct, cs[0], cs[1] }, PSoft, null);
            }
            // the rule under the row is off the layout flow, so it never grows the row
            var rule = Img(_mToRow, "Rule", null, PRule);
            rule.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            // Anchored across the bottom edge with its pivot at the bottom, so the 1.5-high line
            // sits right on the row's lower border at full width.
            rule.rectTransform.anchorMin = Vector2.zero; rule.rectTransform.anchorMax = new Vector2(1, 0);
            rule.rectTransform.pivot = new Vector2(0.5f, 0f);
            rule.rectTransform.sizeDelta = new Vector2(0f, 1.5f); rule.rectTransform.anchoredPosition = Vector2.zero;
        }

        // the menu's chevron is two lines, turned off the horizontal
        static Image[] Chevron(Transform row, Color ink)
        {
            // A fixed AlertCorner square holds both strokes.
            var a = Rect("Chevron", row);
            Fixed(a.gameObject, AlertCorner, AlertCorner);
            var bars = new Image[2];
            // s = -1 makes the left stroke at x -2.1, turned -45°; s = +1 mirrors it at +2.1,
            // turned +45°. Both sit 0.5 below centre.
            foreach (float s in new float[] { -1f, 1f })
            {
                var b = Img(a, "Stroke", null, ink);
                // Index 0 is the left stroke and index 1 the right one; MailTo passes both to
                // Hover.
                bars[s < 0 ? 0 : 1] = b;
                var r = b.rectTransform;
                r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f);
                r.pivot = new Vector2(0.5f, 0.5f);
                r.sizeDelta = new Vector2(6.5f, 1.6f);
                r.anchoredPosition = new Vector2(s * 2.1f, -0.5f);
                r.localRotation = UnityEngine.Quaternion.Euler(0f, 0f, s * 45f);
            }
            return bars;
        }
        static void MailDrop()
        {
            // Clears any open list first, so only one exists at a time; this also lets MailTick
            // call MailDrop to redraw the list.
            MailDropClose();
            // The row is needed for placement and the popup for a parent.
            if (_mToRow == null || _popup == null) return;
            // the menu is the parchment's own leaf: cardstock on a thin ink frame
            var overlay = (RectTransform)_popup.transform;
            var drop = Rect("Drop", overlay);
            // full canvas: a click anywhere off the list closes it
            Stretch(drop, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            // A fully transparent Image gives the full-canvas rect a graphic to catch raycasts, so
            // the closing Button actually receives clicks.
            var dimm = drop.gameObject.AddComponent<Image>();
            dimm.color = new UnityEngine.Color(0f, 0f, 0f, 0f);
            drop.gameObject.AddComponent<Button>().onClick.AddListener(MailDropClose);
            _mDrop = drop;
            var corners = new Vector3[4];
            _mToRow.GetWorldCorners(corners);
            // world corners of the row, mapped into the drop's local space
            Vector3 lo = drop.InverseTransformPoint(corners[0]), hi = drop.InverseTransformPoint(corners[3]);
            var list = Rect("List", drop);
            list.anchorMin = list.anchorMax = new Vector2(0.5f, 0.5f);
            // With a top-left pivot, the list hangs down from the point set below.
            list.pivot = new Vector2(0f, 1f);
            Box(list, 6f, C("#f3e6c6"), PEdge, 1.5f);
            // a click on the list itself does not fall through to the closer
            var catcher = list.gameObject.AddComponent<Button>();
            catcher.transition = Selectable.Transition.None;
            VBox(list, 2f, TextAnchor.UpperLeft, 6, 6, 6, 6);
            foreach (var h in Post.Peers)
            {
                var pr = h;
                bool on = pr.Mod && pr.Open;
                // The reason shown: without the mod, a waiting or missing-mod note; with the mod
                // but closed, the peer's Why; open and near, a near note; otherwise none.
                string why = !pr.Mod ? (Post.Asking ? Lang.T("питаю…") : Lang.T("без RavenWatch — ворон не знайде дороги"))
                           : !pr.Open ? pr.Why
                           : pr.Near ? Lang.T("поруч") : "";
                var row = Rect("Peer", list);
                HBox(row, AlertCorner, TextAnchor.MiddleLeft, 10, 10, 0, 0);
                Fixed(row.gameObject, -1f, 32f);
                // Only the current recipient, and only when it can receive, gets the tinted fill;
                // every other row is clear.
                Box(row, 4f, pr.Uid == _mTo && on ? new UnityEngine.Color(0.62f, 0.5f, 0.27f, 0.22f) : new UnityEngine.Color(1f, 1f, 1f, 0f),
                    new UnityEngine.Color(0f, 0f, 0f, 0f), 0f);
                var nt = T(row, pr.Name, 18f, on ? PInk : PSoft, F.Italic, TextAlignmentOptions.Left);
                nt.richText = false;
                nt.textWrappingMode = TextWrappingModes.NoWrap; nt.overflowMode = TextOverflowModes.Ellipsis;
                // The name takes the spare width, and the reason column is fixed at 220.
                nt.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
                if (why.Length > 0)
                {
                    var wt = T(row, why, 13f, PSoft, F.Italic, TextAlignmentOptions.Right);
                    wt.textWrappingMode = TextWrappingModes.NoWrap; wt.overflowMode = TextOverflowModes.Ellipsis;
                    Fixed(wt.gameObject, 220f, -1f);
                }
                // Unusable rows fade to 0.55 and get no click. A usable row sets _mTo, closes the
                // list and redraws the recipient row.
                if (!on) row.gameObject.AddComponent<CanvasGroup>().alpha = 0.55f;
                else Clickable(row.gameObject, () => { _mTo = pr.Uid; MailDropClose(); MailTo(); });
            }
            {
                // The list matches the row's width. A row 400 wide gives a 400-wide list, its
                // top-left 4 below the row's bottom-left corner.
                float w = hi.x - lo.x;
                list.sizeDelta = new Vector2(w, 0f);
                // The height is first set to zero and the layout rebuilt, so the preferred height
                // comes from the peer rows alone.
                LayoutRebuilder.ForceRebuildLayoutImmediate(list);
                list.sizeDelta = new Vector2(w, LayoutUtility.GetPreferredHeight(list));
                list.anchoredPosition = new Vector2(lo.x, lo.y - 4f);
            }
        }
        static void MailDropClose()
        {
            // SetActive(false) hides the list at once, since Destroy waits until the end of the
            // frame.
            if (_mDrop != null) { _mDrop.gameObject.SetActive(false); UnityEngine.Object.Destroy(_mDrop.gameObject); }
            // A null _mDrop is how MailTo's toggle and MailTick tell that the list is closed.
            _mDrop = null;
        }

        // the open page keeps up with the peer list, and re-reads its standing once a second
        static void MailTick()
        {
            // Runs only while the mail page is up and its popup exists.
            if (!_mailUp || _popup == null) return;
            if (_mToRow != null && (Post.Version != _mListVer || Post.Asking != _mListAsking))
            {
                // An open list is redrawn too, so it lists the same peers as the row.
                MailTo(); if (_mDrop != null) MailDrop();
            }
            // Uses unscaled time, so the check keeps its pace when game time is scaled or paused.
            if (Time.unscaledTime - _mStandAt >= 1f)
            {
                _mStandAt = Time.unscaledTime;
                MailStanding();
            }
        }

        static void MailText(RectTransform paper, Player p)
        {
            // The field is 8 ruled lines tall: rows × MailRuleH plus AlertCorner.
            const int rows = 8;
            var box = Rect("Field", paper);
            Fixed(box.gameObject, -1f, rows * MailRuleH + AlertCorner);
            // A transparent Image makes the box catch clicks and serves as the input field's
            // target graphic.
            box.gameObject.AddComponent<Image>().color = new UnityEngine.Color(0f, 0f, 0f, 0f);
            // The left margin line: full height, 1.5 wide, on the box's left edge.
            var margin = Img(box, "Margin", null, new Color(0.784f, 0.565f, 0.412f));
            margin.rectTransform.anchorMin = Vector2.zero; margin.rectTransform.anchorMax = new Vector2(0, 1);
            margin.rectTransform.pivot = new Vector2(0f, 0.5f);
            margin.rectTransform.sizeDelta = new Vector2(1.5f, 0); margin.rectTransform.anchoredPosition = Vector2.zero;
            var area = Rect("Area", box);
            // The text starts past the margin by TalkHang + 16, with the same inset the rules use,
            // and stays 2 clear of the top and right.
            Stretch(area, Vector2.zero, Vector2.one, new Vector2(TalkHang + 16f, 0), new Vector2(-2f, -2f));
            area.gameObject.AddComponent<RectMask2D>();   // the rows never escape the ruled block
            var text = T(area, "", MailTextSize, PInk, F.Italic, TextAlignmentOptions.TopLeft);
            text.richText = false;
            Stretch(text.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            var hint = T(area, Lang.T("Напиши кілька слів…"), MailTextSize, A(PSoft, 0.75f), F.Italic, TextAlignmentOptions.TopLeft);
            Stretch(hint.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            // the font's own line pitch set to the page's rule pitch, so each line
            // of text sits on its rule
            float ascent = 15.2f;
            // The 15.2 ascent stays as a fallback when the font or its point size is missing.
            if (text.font != null && text.font.faceInfo.pointSize > 0)
            {
                // k scales the font's metrics from its own point size to MailTextSize. A 90-point
                // face drawn at 18 gives k = 0.2.
                float k = MailTextSize / text.font.faceInfo.pointSize;
                float fh = text.font.faceInfo.lineHeight * k;   // font lineHeight = ascent+descent+lineGap
                ascent = text.font.faceInfo.ascentLine * k;
                // The gap between the rule pitch and the scaled line height becomes the line
                // spacing. For example, a pitch of 30 and a line height of 25 give 5 / 0.19 ≈
                // 26.3. The hint gets the same spacing, so it lies on the rules too.
                text.lineSpacing = hint.lineSpacing = (MailRuleH - fh) / 0.19f;
            }
            for (int i = 0; i < rows; i++)
            {
                var rule = Img(box, "Rule", null, PRule);
                var r = rule.rectTransform;
                r.anchorMin = new Vector2(0, 1); r.anchorMax = new Vector2(1, 1);
                r.pivot = new Vector2(0.5f, 0.5f); r.offsetMin = new Vector2(TalkHang + 16f, 0); r.offsetMax = Vector2.zero;
                r.sizeDelta = new Vector2(r.sizeDelta.x, 1.2f);
                // Each rule sits 2 + ascent + 6 below the top, plus one pitch per row. With an
                // ascent of 15.2, row 0 is at -23.2 and row 1 at -23.2 - MailRuleH.
                r.anchoredPosition = new Vector2(r.anchoredPosition.x, -(2f + ascent + 6f + i * MailRuleH));
            }

            // Added after the area, text and hint exist, because the field is wired to all three.
            var f = box.gameObject.AddComponent<TMP_InputField>();
            f.textViewport = area; f.textComponent = text; f.placeholder = hint;
            f.targetGraphic = box.GetComponent<Image>(); f.transition = Selectable.Transition.None;
            // Enter inserts a newline. The 300 limit matches the counter's 300.
            f.lineType = TMP_InputField.LineType.MultiLineNewline; f.characterLimit = 300;
            f.richText = false;                  // what you typed is what the raven stamps
            f.customCaretColor = true; f.caretColor = PInk; f.caretWidth = 2;
            f.selectionColor = new Color(0.66f, 0.52f, 0.23f, 0.35f);
            // With navigation off, the arrow keys move the caret rather than the UI focus.
            var nav = f.navigation; nav.mode = Navigation.Mode.None; f.navigation = nav;
            // Restores the draft kept in _mText across page rebuilds.
            f.text = _mText;
            f.onValueChanged.AddListener(s =>
            {
                // Each edit goes through Post.Clean against the field's font. If the text changes,
                // it is written back without firing this listener again, and the caret moves to
                // the end.
                var fixd = Post.Clean(s, text.font);
                if (fixd != s) { f.SetTextWithoutNotify(fixd); f.MoveTextEnd(false); }
                _mText = fixd;
                // _mCount can still be null here, since it is built after this listener is added.
                if (_mCount != null) _mCount.text = fixd.Length + " / " + 300;
            });
            _mField = f;
            CaretReady(f);
            // Puts the caret at the end of the restored draft before focusing the field.
            f.stringPosition = f.text.Length;
            f.ActivateInputField();

            // under the ruled block: the parchment in the bag, and the count
            var under = Rect("Under", paper);
            HBox(under, 8f, TextAnchor.MiddleLeft);
            // With letters in the bag the line shows the count; otherwise it quotes
            // RavenItem.LetterPrice.
            int n = Post.Letters(p);
            T(under, n > 0 ? Lang.F("Пергаменту в сумці: <b><color=#2a1c10>{0}</color></b>", n)
                           : Lang.F("<color=#8E1E1E>Нема пергаменту</color> — Хальдор продає по {0} монет.", RavenItem.LetterPrice),
              15f, PSoft, F.Body, TextAlignmentOptions.TopLeft);
            Spring(under);
            // Kept in _mCount so the field's listener can update it, and starts from the current
            // draft length.
            _mCount = T(under, _mText.Length + " / " + 300, 15f, PSoft, F.Body, TextAlignmentOptions.Right);
            _mCount.textWrappingMode = TextWrappingModes.NoWrap;
        }
        static void MailParcel(RectTransform paper, Player p)
        {
            // The item to send, or null when the parcel is empty.
            var it = Post.ParcelOf(p);
            var row = Rect("Parcel", paper);
            HBox(row, TalkHang, TextAnchor.MiddleLeft, 0, 0, 6, 6);
            var cell = Rect("Cell", row);
            Fixed(cell.gameObject, 68f, 68f);
            // A filled slot gets the 2-wide gold edge; an empty one gets the plain 1.5 edge.
            Box(cell, 6f, new UnityEngine.Color(1f, 1f, 1f, 0.25f), it != null ? PGoldLine : PEdge, it != null ? 2f : 1.5f);
            // Any exception while getting or smoothing the icon leaves sp null, so the rune
            // placeholder is drawn instead.
            Sprite sp = null; try { sp = it != null ? BookArt.Smooth(it.GetIcon()) : null; } catch { sp = null; }
            if (sp != null) { var i = Img(cell, "Icon", sp, UnityEngine.Color.white); i.preserveAspect = true; Stretch(i.rectTransform, Vector2.zero, Vector2.one, new Vector2(7f, 7f), new Vector2(-7f, -7f)); }
            else
            {
                var q = T(cell, "ᛒ", 26f, A(PSoft, 0.5f), F.Rune, TextAlignmentOptions.Center);
                Stretch(q.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            }
            var words = Rect("Words", row);
            VBox(words, 2f, TextAnchor.MiddleLeft);
            words.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            T(words, it != null ? Post.NameOf(it) : Lang.T("Порожньо"), 21f, it != null ? PInk : PSoft, F.Head, TextAlignmentOptions.TopLeft);
            // The second figure is floor(MaxWeight / 0.01 + 0.001). MaxWeight 1.5 gives 150; the
            // 0.001 keeps a quotient like 149.9999 from flooring to 149.
            T(words, Lang.F("Одна дрібна річ до {0} кг (монети — до {1}). Без зброї, обладунків і руди.", Satiety.Num(Post.MaxWeight), Mathf.FloorToInt(Post.MaxWeight / 0.01f + 0.001f)),
              TalkHang, PSoft, F.Italic, TextAlignmentOptions.TopLeft);
            // open the parcel picker; its refusal shows on the error line
            InkButton(row, it != null ? Lang.T("Змінити") : Lang.T("Покласти річ"),
                () => { var why = PostParcel.Open(Player.m_localPlayer); if (why != null) MailError(why); });
        }
        static void MailError(string why)
        {
            // Null or empty reasons are ignored.
            if (string.IsNullOrEmpty(why)) return;
            // On the page, the reason is flattened to one line and held for 4 seconds;
            // MailStanding leaves the line alone until then. Without an error line it goes to
            // Tell.
            if (_mErr != null) { _mErr.text = why.Replace("\n", " "); _mErrUntil = Time.unscaledTime + 4f; }
            else Tell(why);
        }

        // Why the raven cannot go now: the place's reason first, then the chosen
        // raven's, the same checks Post.Send makes. null when she can go.
        static string MailStandingWhy()
        {
            var p = Player.m_localPlayer;
            if (p == null) return null;
            // If neither Trust.Worn(false) nor Trust.Worn(true) returns anything, no reason is
            // given.
            if (Trust.Worn(false) == null && Trust.Worn(true) == null) return null;
            var why = Post.PlaceWhyNot(p);
            // The raven check runs only when a raven is chosen (_mRaven ≥ 0), and _mRaven == 1
            // selects which one.
            if (why == null && _mRaven >= 0) why = Post.RavenWhyNot(p, _mRaven == 1, _mKind);
            return why;
        }
        // when the standing changes, the raven choice and the price are rebuilt
        static void MailStanding()
        {
            // Without the error line there is nowhere to show the standing.
            if (_mErr == null) return;
            var why = MailStandingWhy();
            if (why != _mStandWas)
            {
                bool was = _mStandWas != null || why != null;
                _mStandWas = why;
                // Picking the raven again can change _mRaven, so the ravens and price are rebuilt
                // and the reason is computed once more afterwards.
                if (was && _mWho != null)
                {
                    var pp = Player.m_localPlayer;
                    if (pp != null) MailPickRaven(pp, false);
                    MailRavens();
                    MailPrice();
                    why = _mStandWas = MailStandingWhy();
                }
            }
            // Once any held error has expired, the line shows the current reason, or clears when
            // she can go.
            if (Time.unscaledTime >= _mErrUntil) _mErr.text = why != null ? why.Replace("\n", " ") : "";
        }
        static void MailSend()
        {
            var p = Player.m_localPlayer; if (p == null) return;
            // Sending needs a chosen raven.
            if (_mRaven < 0) { MailError(Lang.T("Нема ворона, щоб нести.")); return; }
            // peer is null when _mTo matches no current peer; Post.Send gets it as it is.
            var peer = Post.Peers.Find(x => x.Uid == _mTo);
            // Prefers the live field's text and falls back to the saved draft.
            string msg = _mField != null ? _mField.text : _mText;
            var why = Post.Send(p, _mRaven == 1, _mKind, peer, msg);
            if (why == null)
            {
                // a sent letter leaves an empty page for the next one
                if (_mKind == 0) _mText = "";
                // On success both the popup and the journal close.
                ClosePopup(); Close();
            }
            else MailError(why);
        }
        // The two medallion rails: Munin's at the left edge, Hugin's at the right.
        static float RailX(bool munin) => munin ? 32f : 1124f;
        static void Rail(bool m, ItemDrop.ItemData item)
        {
            var rail = Rect(m ? "RailMunin" : "RailHugin", _pages);
            // The rail is 44 wide at RailX, starting at RailTop.
            At(rail, RailX(m), RailTop, 44f, 0f);
            VBox(rail, 6f, TextAnchor.UpperCenter).childForceExpandWidth = false;
            // The rail's height follows its content.
            rail.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            // Runes frame the three medallions: end rune, bath, divider, kin, divider, words, end
            // rune.
            RailLine(rail, true);
            RailLine(rail, false);
            RailRune(rail, "ᛟ", 13f);
            BathMedal(rail, m, item);
            RailRune(rail, "\u16EC", GiftGap);
            KinMedal(rail, m, item);
            RailRune(rail, "\u16EC", GiftGap);
            WordsMedal(rail, m, item);
            RailRune(rail, "ᛟ", 13f);
        }

        // The thin faded rule past each end of a rail: a 30x2 bar, turned across it.
        static void RailLine(RectTransform rail, bool top)
        {
            var bar = Img(rail, "Line", BookArt.Fade(top), A(MedalRim, 0.6f));
            bar.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;  // the rule is off the rail's flow
            var r = bar.rectTransform;
            // Anchored at the middle of the rail's top or bottom edge and pushed 17 beyond it.
            // Rotating -90° stands the 30 × 2 bar along the rail.
            r.anchorMin = r.anchorMax = new Vector2(0.5f, top ? 1f : 0f);
            r.pivot = new UnityEngine.Vector2(0.5f, 0.5f);
            r.sizeDelta = new Vector2(30f, 2f);
            r.anchoredPosition = new Vector2(0f, top ? 17f : -17f);
            r.localRotation = UnityEngine.Quaternion.Euler(0f, 0f, -90f);
        }

        // A small rune between medallions and at the rail's ends.
        static void RailRune(RectTransform rail, string rune, float size)
        {
            var t = T(rail, rune, size, RailInk, F.Rune, TextAlignmentOptions.Center);
            t.textWrappingMode = TextWrappingModes.NoWrap;
            // 44 wide, to match the rail, and 2 taller than the rune's size.
            Fixed(t.gameObject, 44f, size + 2f);
        }

        // One medallion's bare bits: the disc of rim, faces and inner ring, the
        // picture inside it, and the number below. The callers fill them.
        static Medal Medallion(RectTransform rail, string name, string picture)
        {
            var m = new Medal();
            var col = Rect(name, rail);
            // the disc and the number under it stay a column wide
            VBox(col, 2f, TextAnchor.UpperCenter).childForceExpandWidth = false;
            Fixed(col.gameObject, 44f, -1f);
            // The CanvasGroup on the whole column is handed back as Fade for callers to dim.
            m.Fade = col.gameObject.AddComponent<CanvasGroup>();
            var disc = Rect("Disc", col);
            // A 40 disc with stacked circles: ring full size, face inset 2, inner ring inset 4,
            // second face inset 5. This leaves a 2-wide rim, a 2-wide face band and a 1-wide inner
            // ring.
            Fixed(disc.gameObject, 40f, 40f);
            m.Disc = disc;
            m.Ring = Img(disc, "Ring", BookArt.Circle, MedalRim);
            var face = Img(disc, "Face", BookArt.Circle, MedalFace);
            Stretch(face.rectTransform, Vector2.zero, Vector2.one, new Vector2(2f, 2f), new Vector2(-2f, -2f));
            var glow = Img(disc, "Inner", BookArt.Circle, A(MedalRim, 0.7f));
            Stretch(glow.rectTransform, Vector2.zero, Vector2.one, new Vector2(4f, 4f), new Vector2(-4f, -4f));
            var face2 = Img(disc, "Face2", BookArt.Circle, MedalFace);
            Stretch(face2.rectTransform, Vector2.zero, Vector2.one, new Vector2(5f, 5f), new Vector2(-5f, -5f));
            // The picture is optional; without one the disc shows its bare face.
            var pic = BookArt.Picture(picture);
            if (pic != null)
            {
                // the picture sits inside the face, inset past the inner ring
                var img = Img(disc, "Picture", pic, UnityEngine.Color.white);
                img.preserveAspect = true;
                Stretch(img.rectTransform, Vector2.zero, Vector2.one, new Vector2(7f, 7f), new Vector2(-7f, -7f));
            }
            // The number starts empty for the callers to fill.
            m.Num = T(col, "", 15f, Ink, F.Head, TextAlignmentOptions.Center);
            m.Num.textWrappingMode = TextWrappingModes.NoWrap;
            Fixed(m.Num.gameObject, 44f, BoardDown);
            return m;
        }
        static void MedalClick(Medal m, Action click)
        {
            // Clickable is relied on to add the Button read just below.
            Clickable(m.Disc.gameObject, click);
            // per-disc, so the button's colors tint this disc's own ring.
            var b = m.Disc.GetComponent<UnityEngine.UI.Button>();
            b.targetGraphic = m.Ring;
            // Applies the button's normal colour to the ring at once, so it starts in the same
            // tint it returns to.
            m.Ring.CrossFadeColor(b.colors.normalColor, 0f, true, true);
        }
        // A breathing glow behind the disc, pulsing between 0.15 and 0.8.
        static void MedalBreath(Medal m)
        {
            var spark = Img(m.Disc, "Glow", BookArt.Glow, A(Gold, 0.7f));
            // Placed first among the disc's children, so it draws behind the ring and faces.
            spark.transform.SetAsFirstSibling();
            // The glow reaches 10 past the disc on the left and bottom, and AlertCorner past it on
            // the top and right.
            Stretch(spark.rectTransform, Vector2.zero, Vector2.one, new Vector2(-10f, -10f), new Vector2(AlertCorner, AlertCorner));
            var b = spark.gameObject.AddComponent<SparkBreath>();
            b.Low = 0.15f; b.High = 0.8f;
        }
        // The bath badge: the grime number, and a rune with the remaining fresh
        // time under the medallion.
        static void BathMedal(RectTransform rail, bool m, ItemDrop.ItemData item)
        {
            var md = Medallion(rail, "Bath", "rail_tub");
            // The number's parent is the medallion column, so this row sits under the number.
            var fresh = Rect("Fresh", md.Num.transform.parent);   // a child of the rail's column
            HBox(fresh, 1f, TextAnchor.MiddleCenter);
            // Fixed at 44 × 13.
            Fixed(fresh.gameObject, 44f, 6f + 7f);
            var rune = T(fresh, "", 11f, GoldInk, F.Rune, TextAlignmentOptions.Center);
            var time = T(fresh, "", 11f, GoldInk, F.Body, TextAlignmentOptions.Center);
            rune.textWrappingMode = time.textWrappingMode = TextWrappingModes.NoWrap;
            var it = item;
            Action refresh = () =>
            {
                if (md.Num == null) return;   // the journal died with its page
                float dirt = Bath.DirtOf(it);
                float left = Bath.FreshLeft(it);
                bool filthy = Filthy(Player.m_localPlayer, it);
                // Filthy wins with MedalBad; otherwise any fresh time left brightens the ring, and
                // none leaves the plain rim.
                md.Ring.color = filthy ? MedalBad : (left > 0f ? MedalBright : MedalRim);
                md.Num.color = filthy ? MedalBad : Ink;
                // The grime is shown rounded to a whole number.
                md.Num.text = "<b>" + Mathf.RoundToInt(dirt) + "</b>";
                rune.text = left > 0f ? "ᛊ" : "";
                // The rune and the clock appear only while fresh time is left.
                time.text = left > 0f ? "<b>" + RavenAbilities.Clock(left) + "</b>" : "";
            };
            // Drawn once now, then registered in Live to run again.
            refresh();
            Live.Add(refresh);
            // The tip text is built when the tip is shown, so it reads the current numbers.
            Tip(md.Disc.gameObject, () => "<b>" + Bath.BookNumbers(it) + "</b>\n\n" + Bath.BookTip(it, m));
        }

        /// <summary>
        /// True only while the picker's root exists and is active.
        /// </summary>
        internal static bool PickOpen => _pickRoot != null && _pickRoot.activeSelf;
    }
}
