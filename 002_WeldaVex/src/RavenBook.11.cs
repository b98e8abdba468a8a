/*
 * Builds and maintains the mail popup, which has rows for what to send (letter or parcel), which
 * worn raven carries it and to whom, a body page, an error line, and a footer with the price and
 * the Cancel and Send buttons. All parts share static fields: _mKind, _mRaven and _mTo hold the
 * choices, and the _m* transforms hold the built rows. Each row has a rebuild method that destroys
 * its children and builds them again from those fields, so changing a choice means setting the
 * field and then calling the matching rebuild methods. MailTick watches the peer roster and
 * rebuilds the recipient row and its drop-down when the roster changes. Switching kind builds a
 * new page and hands the old and new pages to MailMorph to animate the body height.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WeldaVex
{
    internal static partial class RavenBook
    {
        /// <summary>
        /// Any open popup and tooltip are closed first, and nothing is built without a UI root and
        /// a local player.
        /// </summary>
        static void MailPopup()
        {
            var player = Player.m_localPlayer;
            ClosePopup();
            HideTip();
            if (_root == null || player == null) return;

            // The peer list is requested again only if the last request is more than 5 s old in
            // unscaled time. For example, a request at 100 s and opening at 103 s sends nothing
            // new.
            if (Time.unscaledTime - Post.AskedAt > 5f) Post.Ask();
            // A fresh pick is forced when no raven is chosen yet (-1) or the remembered one is no
            // longer worn. Otherwise MailPickRaven keeps the current choice while it can still
            // carry this kind.
            MailPickRaven(player, _mRaven < 0 || Trust.Worn(_mRaven == 1) == null);

            var card = OpenCard("Post", Lang.T("Пошта"), 660f, true, true);
            // Set once the card exists, so MailTick starts rebuilding the recipient list only for
            // an open mail card.
            _mailUp = true;
            card.Paper.GetComponent<VerticalLayoutGroup>().spacing = 14f;

            // The kind row is 54 high. Its inner rect takes the free width, and its HBox forces
            // child height so both kind cards fill the row.
            var kindRow = MailRow(card.Paper, Lang.T("Що"), 54f);
            _mKinds = Rect("Kinds", kindRow);
            _mKinds.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            Fixed(_mKinds.gameObject, -1, 54f);
            var kindsHB = HBox(_mKinds, 14f, TextAnchor.MiddleLeft, 0, 0, 0, 0);
            kindsHB.childForceExpandHeight = true;
            MailKinds();

            // Same pattern as the kind row, with 74 as the height to match the fixed height of
            // each RavenCard.
            var RavenRow = MailRow(card.Paper, Lang.T("Несе"), 74f);
            _mWho = Rect("Ravens", RavenRow);
            _mWho.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            Fixed(_mWho.gameObject, -1, 74f);
            var RavensHB = HBox(_mWho, 14f, TextAnchor.MiddleLeft, 0, 0, 0, 0);
            RavensHB.childForceExpandHeight = true;
            MailRavens();

            // Recipient row, 40 high with small padding. MailTo fills it and records the roster
            // version it saw.
            var ToRow = MailRow(card.Paper, Lang.T("Кому"), 40);
            _mToRow = Rect("To", ToRow);
            _mToRow.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            Fixed(_mToRow.gameObject, -1, 40);
            HBox(_mToRow, 10, TextAnchor.MiddleLeft, 8, 4, 0, 4);
            MailTo();

            // The body is the only part that changes height, so it gets its own mask.
            _mBody = Rect("Body", card.Paper);
            // Clips the pages while MailMorph moves the body height between the old page's height
            // and the new one.
            _mBody.gameObject.AddComponent<RectMask2D>();
            // This LayoutElement's height is set by hand below and later by MailMorph. The body
            // has no fitter of its own.
            _mBodyLe = _mBody.gameObject.AddComponent<LayoutElement>();
            // Must run after _mBody exists, because the page is parented there and MailPage resets
            // _mField and _mCount.
            var page = MailPage(player);

            // A single line clipped with an ellipsis and fixed at 18 high, so an error message
            // never shifts the layout.
            _mErr = T(card.Paper, "", 15f, BookArt.Bad, F.Italic, TextAlignmentOptions.TopLeft);
            _mErr.textWrappingMode = TextWrappingModes.NoWrap;
            _mErr.overflowMode = TextOverflowModes.Ellipsis;
            Fixed(_mErr.gameObject, -1, 18f);

            // Price and carrier labels sit in the footer. MailPrice fills them now and again
            // whenever the kind or the raven changes.
            _mPrice = T(card.FootWords, "", 18f, FootInk, F.Body, TextAlignmentOptions.TopLeft);
            _mPrice.textWrappingMode = TextWrappingModes.NoWrap;
            _mCarrier = T(card.FootWords, "", 14f, FootSoft, F.Italic, TextAlignmentOptions.TopLeft);
            MailPrice();

            CardButton(card.Foot, Lang.T("Скасувати"), false, ClosePopup, "ᚱ", true);
            CardButton(card.Foot, Lang.T("Відправити"), true, MailSend, "ᚱ", true);
            // Only the x of the returned placement is used. The vertical position is pinned below.
            var place = PlaceCard(card, null, false);

            // The page is rebuilt before it is measured, since a freshly created page has not had
            // a layout pass yet and would report a stale height. The body then takes that height
            // as both its minimum and preferred height.
            LayoutRebuilder.ForceRebuildLayoutImmediate(page);
            _mBodyLe.minHeight = _mBodyLe.preferredHeight = LayoutUtility.GetPreferredHeight(page);

            // The frame is measured only after the body height is set, then centred at y 327 and
            // given the card width and the measured height.
            var f = (RectTransform)card.Frame;
            LayoutRebuilder.ForceRebuildLayoutImmediate(f);
            var frameH = LayoutUtility.GetPreferredHeight(f);
            f.pivot = new Vector2(0.5f, 0.5f);
            f.anchoredPosition = new Vector2(place.x, 327f);
            f.sizeDelta = new Vector2(card.Width, frameH);
            // The fitter is added after the explicit sizing, so later body height changes from
            // MailMorph resize the frame vertically.
            f.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            // Only the letter page creates a text field. When one exists it gets focus with the
            // caret at the end.
            if (_mField) { _mField.ActivateInputField(); _mField.MoveTextEnd(false); }
        }

        /// <summary>
        /// Keeps the current raven unless always is true, none is chosen, or RavenWhyNot gives a
        /// reason; a null reason means allowed. Otherwise it prefers raven 0, then raven 1, if
        /// either can carry this kind. If neither can, it keeps the current one while it is still
        /// worn, else takes 0 when that one is worn, else 1. For example, if cur is 0, raven 0 is
        /// blocked and raven 1 is allowed, the result is 1.
        /// </summary>
        private static void MailPickRaven(Player p, bool always)
        {
            var cur = _mRaven;
            if (!always && cur >= 0 && Post.RavenWhyNot(p, cur == 1, _mKind) == null) return;
            _mRaven = Post.RavenWhyNot(p, false, _mKind) == null ? 0
                : Post.RavenWhyNot(p, true, _mKind) == null ? 1
                : cur >= 0 && Trust.Worn(cur == 1) != null ? cur
                : Trust.Worn(false) != null ? 0 : 1;
        }

        // Both walking ravens, each as its own card, rebuilt from scratch on every call.
        private static void MailRavens()
        {
            if (_mWho == null) return;
            var p = Player.m_localPlayer;
            // Children are removed back to front and detached before Destroy. Destroy only takes
            // effect at the end of the frame, so a layout rebuilt in this frame must not still
            // count the old cards.
            for (var i = _mWho.childCount - 1; i >= 0; i--)
            {
                var c = _mWho.GetChild(i);
                c.SetParent(null, false);
                UnityEngine.Object.Destroy(c.gameObject);
            }
            if (p == null) return;
            // With neither raven worn, one note replaces both cards, and the row holds no
            // clickable card.
            if (Trust.Worn(false) == null && Trust.Worn(true) == null)
            {
                T(_mWho, Lang.T("На плечах нема воронів."), 16f, PSoft, F.Italic, TextAlignmentOptions.MidlineLeft);
                return;
            }
            // The false card comes first and the true card second, matching indices 0 and 1 of
            // _mRaven.
            RavenCard(_mWho, p, false);
            RavenCard(_mWho, p, true);
        }

        private static void MailKinds()
        {
            if (_mKinds == null) return;
            // Rebuilt on every kind change, so the selected style and clickability follow _mKind.
            for (var i = _mKinds.childCount - 1; i >= 0; i--)
            {
                var c = _mKinds.GetChild(i);
                c.SetParent(null, false);
                UnityEngine.Object.Destroy(c.gameObject);
            }
            // The tooltip text is a lambda, so costs and prices are formatted when the tip is
            // shown rather than when the card is built.
            KindCard(_mKinds, 0, "ᛚ", Lang.T("Лист"), Lang.T("1 пергамент"),
                () => Lang.F("Кілька слів на пергаменті. {0} сили й один пергамент (Хальдор, {1} монет).", Mathf.RoundToInt(Post.LetterCost), RavenItem.LetterPrice));
            KindCard(_mKinds, 1, "ᛒ", Lang.T("Посилка"), Lang.T("предмет із сумки"),
                () => Lang.F("Одна дрібна річ до {0} кг (монети — скільки влізе в цю вагу). {1} сили.", Satiety.Num(Post.MaxWeight), Mathf.RoundToInt(Post.ParcelCost)));
        }

        private static void MailPrice()
        {
            if (_mPrice == null) return;
            // The kind's base cost is passed through Power.Price for the chosen raven. With
            // _mRaven at -1, the comparison passes false.
            var cost = Power.Price(_mRaven == 1, Post.Cost(_mKind));
            // Only a letter adds the parchment to the shown cost, and both branches round the cost
            // to a whole number.
            _mPrice.text = _mKind == 0
                ? Lang.F("−{0} сили · 1 пергамент", Mathf.RoundToInt(cost))
                : Lang.F("−{0} сили", Mathf.RoundToInt(cost));
            // The carrier line names the raven only when one is chosen and RavenWhyNot allows it
            // for this kind. Otherwise it is blank, while the price still shows.
            if (_mCarrier != null) _mCarrier.text = _mRaven >= 0
                && Post.RavenWhyNot(Player.m_localPlayer, _mRaven == 1, _mKind) == null
                ? Lang.F("несе {0}", Plugin.RavenName(_mRaven == 1)) : "";
        }

        private static RectTransform MailPage(Player p)
        {
            // The page is anchored across the top of the body with a top pivot, so it grows
            // downward, and the fitter sizes it to its content height.
            var page = Rect("Page", _mBody);
            page.anchorMin = new Vector2(0, 1); page.anchorMax = new Vector2(1, 1);
            page.pivot = new Vector2(0.5f, 1f); page.offsetMin = page.offsetMax = Vector2.zero;
            VBox(page, 14f, TextAnchor.UpperLeft, 0, 0, 0, 0);
            page.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            page.gameObject.AddComponent<CanvasGroup>();
            // Cleared before building, so references into a previous page don't outlive it.
            // MailText or MailParcel may set them again.
            _mField = null; _mCount = null;
            if (_mKind == 0) MailText(page, p); else MailParcel(page, p);
            return page;
        }

        private static void SetMailKind(int kind)
        {
            var p = Player.m_localPlayer;
            // Does nothing for the current kind or before the popup is built.
            if (kind == _mKind || p == null || _mBody == null) return;
            // _mKind must change first, because the raven pick, both card rows and the price all
            // read it.
            _mKind = kind;
            HideTip();
            MailPickRaven(p, false);
            MailKinds();
            MailRavens();
            MailPrice();
            if (_mErr) _mErr.text = "";
            // Pages are appended to the body, so the last child is the one being shown. It is
            // handed to MailMorph below rather than destroyed here.
            var old = _mBody.childCount > 0 ? _mBody.GetChild(_mBody.childCount - 1) : null;
            // The start height is the body's current height, which may still be mid-animation from
            // an earlier switch.
            var from = _mBodyLe.preferredHeight;
            var built = MailPage(p);
            LayoutRebuilder.ForceRebuildLayoutImmediate(built);
            // One MailMorph is added on the first switch and reused afterwards.
            var m = _mBody.gameObject.GetComponent<MailMorph>();
            if (m == null) m = _mBody.gameObject.AddComponent<MailMorph>();
            m.Begin(_mBodyLe, old as RectTransform, built, from, LayoutUtility.GetPreferredHeight(built));
            // Focuses the letter page's text field when the new page has one.
            if (_mField != null) { _mField.ActivateInputField(); _mField.MoveTextEnd(false); }
        }

        /// <summary>
        /// Zero minimum and preferred width with a flexible width of 1 makes siblings set this way
        /// split the free width equally. Two cards each get half.
        /// </summary>
        private static void HalfWidth(RectTransform r)
        {
            var le = r.GetComponent<LayoutElement>();
            if (le == null) le = r.gameObject.AddComponent<LayoutElement>();
            le.minWidth = 0;
            le.preferredWidth = 0;
            le.flexibleWidth = 1;
        }

        /// <summary>
        /// Builds a labelled row with a fixed height and a label 72 wide that never wraps. The
        /// caller adds the row's content after the label.
        /// </summary>
        private static RectTransform MailRow(Transform paper, string name, float height)
        {
            var row = Rect("Row", paper);
            HBox(row, 14f, TextAnchor.MiddleLeft, 0, 0, 0, 0);
            Fixed(row.gameObject, -1, height);
            var key = T(row, name, 21f, PLabel, F.Body, TextAlignmentOptions.MidlineLeft);
            key.textWrappingMode = TextWrappingModes.NoWrap;
            Fixed(key.gameObject, 72f, -1);
            return row;
        }

        private static void KindCard(RectTransform row, int kind, string glyph, string title, string sub, Func<string> tip)
        {
            // A selected card gets a dark fill, a gold edge and a thicker line. Unselected cards
            // are transparent with a thin edge.
            var on = _mKind == kind;
            var card = Rect("Kind", row);
            Fixed(card.gameObject, -1, 54f);
            HalfWidth(card);
            Box(card, 6f, on ? PDark : new Color(1, 1, 1, 0),
                on ? PGoldLine : PEdge, on ? 2f : 1.5f);
            HBox(card, 12f, TextAnchor.MiddleLeft, 10, 10, 0, 0);

            var ring = Rect("Ring", card);
            Fixed(ring.gameObject, 36f, 36f);
            Box(ring, 18f, new Color(0, 0, 0, 0), on ? Gold : PInk, 1.6f);
            var g = T(ring, glyph, MailTextSize, on ? Gold : PInk, F.Rune, TextAlignmentOptions.Center);
            Stretch(g.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);

            var words = Rect("Words", card);
            VBox(words, -2f, TextAnchor.MiddleLeft, 0, 0, 0, 0);

            HalfWidth(words);
            var t = T(words, title, 21f, on ? PCream : PInk, F.Head, TextAlignmentOptions.TopLeft);
            t.textWrappingMode = TextWrappingModes.NoWrap;

            // Grey when no worn raven has the trust level for it, and named why.
            var pl = Player.m_localPlayer;
            // Greyed only when at least one raven is worn and neither meets the trust level for
            // this kind. With no raven worn, the normal subtitle stays.
            var curb = (Trust.Worn(false) != null || Trust.Worn(true) != null) && !Post.LevelOk(pl, false, kind) && !Post.LevelOk(pl, true, kind);
            if (curb) sub = Lang.F("з {0}-го рівня довіри", Post.LevelFor(kind));
            var s = T(words, sub, 13f, curb ? (on ? C("#e08a7a") : BookArt.Bad) : (on ? C("#d9b56a") : PSoft), F.Italic, TextAlignmentOptions.TopLeft);
            s.textWrappingMode = TextWrappingModes.NoWrap;
            s.overflowMode = TextOverflowModes.Ellipsis;

            // The tooltip always ends with the trust level this kind needs, even when the card
            // isn't greyed.
            Tip(card.gameObject, () => tip() + "\n" + Lang.F("Несе ворон із {0}-го рівня довіри.", Post.LevelFor(kind)));
            // Only the unselected card is clickable, so clicking the current kind never triggers a
            // rebuild.
            if (!on) Clickable(card.gameObject, () => SetMailKind(kind));
        }

        private static void RavenCard(RectTransform row, Player p, bool m)
        {
            // m selects the raven: false is index 0 and true is index 1. A raven that isn't worn
            // gets only a faint placeholder, with no tooltip and no click.
            var raven = Trust.Worn(m);
            var card = Rect("Raven", row);
            Fixed(card.gameObject, -1, 74f);
            HalfWidth(card);
            var RavenColor = BookArt.RavenInk(m);
            if (raven == null)
            {
                Box(card, 6f, new Color(1, 1, 1, 0), A(PEdge, 0.5f), 1.2f);
                var w = T(card, Lang.F("{0} не на плечі", Plugin.RavenName(m)), 15f, PSoft, F.Italic, TextAlignmentOptions.Center);
                Stretch(w.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
                return;
            }
            var on = _mRaven == (m ? 1 : 0);
            // A reason tied to the player's place comes before a reason tied to the raven. The
            // short form goes on the card and the full form in the tooltip.
            var why = Post.PlaceWhyNot(p) ?? Post.RavenWhyNot(p, m, _mKind);
            var tagged = Post.PlaceWhyShort(p) ?? Post.RavenWhyShort(p, m, _mKind);
            // Without a short form, the full reason is shown on the card.
            if (why != null && tagged == null) tagged = why;

            Box(card, 6f, on ? PCream : new Color(1, 1, 1, 0),
                on ? RavenColor : PEdge, on ? 2f : 1.5f);
            // Alpha is 0.45 when the raven is blocked and 0.62 when it is allowed but not chosen.
            // The chosen, allowed card stays fully opaque.
            if (!on || why != null) card.gameObject.AddComponent<CanvasGroup>().alpha =
                why != null ? 0.45f : 0.62f;

            HBox(card, 12f, TextAnchor.MiddleLeft, 8, 26, 0, 0);

            Portrait(card, m, 48);

            var col = Rect("Col", card);
            VBox(col, 2, TextAnchor.MiddleLeft, 0, 0, 0, 0);
            HalfWidth(col);
            var name = T(col, Plugin.RavenName(m), 24f, RavenColor, F.Head, TextAlignmentOptions.TopLeft);
            name.textWrappingMode = TextWrappingModes.NoWrap;
            name.overflowMode = TextOverflowModes.Ellipsis;

            if (why != null)
            {
                var w = T(col, tagged, 14f, BookArt.Bad, F.Italic, TextAlignmentOptions.TopLeft);
                w.textWrappingMode = TextWrappingModes.NoWrap;
                w.overflowMode = TextOverflowModes.Ellipsis;
            }
            else
            {
                var strength = Rect("Strength", col);
                HBox(strength, 8f, TextAnchor.MiddleLeft, 0, 0, 0, 0);
                var lbl = T(strength, "<b>" + Lang.T("Сила") + "</b>", 14f, PLabel, F.Body, TextAlignmentOptions.TopLeft);
                lbl.textWrappingMode = TextWrappingModes.NoWrap;
                Spring(strength);
                // Current power is floored and maximum strength is rounded. For example, 37.8 of
                // 60 shows as "37 / 60".
                T(strength, Mathf.FloorToInt(Power.Get(raven)) + " / " + Mathf.RoundToInt(Trust.Strength(raven)), 14f, PInk, F.Body, TextAlignmentOptions.MidlineRight).textWrappingMode = TextWrappingModes.NoWrap;
                // The fill is power over strength, clamped to 0..1, and 0 when strength is 0 to
                // avoid dividing by zero.
                BrushBar(col, () => Trust.Strength(raven) > 0 ? Mathf.Clamp01(Power.Get(raven) / Trust.Strength(raven)) : 0,
                    m ? "brush-munin" : "brush-huginn", 6f, 10f);
            }

            var rib = Img(card, "Ribbon", BookArt.Picture("card_ribbon"), RavenColor);
            // The ribbon ignores layout and is pinned to the top right. The selected card's ribbon
            // is twice as long (44 against 22) and raised by 6.
            rib.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            var ribbon = rib.rectTransform;
            ribbon.anchorMin = ribbon.anchorMax = new Vector2(1, 1);
            ribbon.pivot = new Vector2(0.5f, 1);
            ribbon.sizeDelta = new Vector2(13, on ? 44f : 22f);
            ribbon.anchoredPosition = new Vector2(-20f, on ? 6f : 0);

            Tip(card.gameObject, () => why ?? (m
                    ? Lang.T("Мунін донесе й на прощання обматюкає того, кому приніс.")
                    : Lang.T("Хугін донесе й на прощання гарненько підколе.")));
            // Only an allowed, unselected raven reacts. The click rebuilds the raven cards and the
            // price, but not the kind cards, whose grey state doesn't depend on the choice.
            if (why == null && !on) Clickable(card.gameObject, () =>
            {
                _mRaven = m ? 1 : 0;
                HideTip();
                MailRavens();
                MailPrice();
            });
        }

        private static void MailTo()
        {
            if (_mToRow == null) return;
            // These values are recorded before building, so MailTick can tell when the roster or
            // asking state has changed since this build.
            _mListVer = Post.Version;
            _mListAsking = Post.Asking;
            for (var i = _mToRow.childCount - 1; i >= 0; i--)
            {
                var c = _mToRow.GetChild(i);
                c.SetParent(null, false);
                UnityEngine.Object.Destroy(c.gameObject);
            }
            // The last one the player wrote to, as long as they can still receive — otherwise the
            // first one that can.
            var here = Post.Peers.Find(x => x.Uid == _mTo);
            // Falls back when the remembered peer is gone, lacks the mod or isn't open. If no open
            // peer exists, here stays the remembered unready peer, or null.
            if (here == null || !here.Mod || !here.Open)
            {
                var open = Post.Peers.Find(x => x.Mod && x.Open);
                if (open != null) { _mTo = open.Uid; here = open; }
            }
            var ready = here != null && here.Mod && here.Open;

            if (here != null)
            {
                var name = here.Name;
                var mark = "";
                // A test suffix is stripped from the shown name and shown as the mark instead,
                // taking priority over the nearby mark.
                if (name.EndsWith(" (тест)", StringComparison.Ordinal))
                {
                    name = name.Substring(0, name.Length - " (тест)".Length);
                    mark = Lang.T("(тест)");
                }
                else if (ready && here.Near) mark = Lang.T("(поруч)");
                var n = T(_mToRow, name, 24f, ready ? PInk : PSoft, F.Italic, TextAlignmentOptions.MidlineLeft);
                // Rich text is off, so a peer name is shown literally and can't inject markup.
                n.richText = false;
                n.fontStyle = FontStyles.Bold;
                n.textWrappingMode = TextWrappingModes.NoWrap;
                n.overflowMode = TextOverflowModes.Ellipsis;
                // For an unready peer, the reason replaces the mark: asking or missing mod when
                // the mod is absent, and the peer's own Why when it isn't open.
                if (!ready) mark = !here.Mod ? (Post.Asking ? Lang.T("питаю…") : Lang.T("без RavenWatch")) : !here.Open ? here.Why : "";
                if (mark.Length > 0)
                {
                    var s = T(_mToRow, mark, 15f, PSoft, F.Body, TextAlignmentOptions.MidlineLeft);
                    s.textWrappingMode = TextWrappingModes.NoWrap;
                }
            }
            else T(_mToRow, Post.Asking ? Lang.T("питаю, хто тут…") : Lang.T("Нікого нема."),
                18f, PSoft, F.Italic, TextAlignmentOptions.MidlineLeft);

            // Pushes the change button to the right end of the row.
            Spring(_mToRow);

            // The change control appears only when there is at least one peer. It toggles the
            // drop-down.
            if (Post.Peers.Count > 0)
            {
                var change = Rect("Change", _mToRow);
                HBox(change, 6f, TextAnchor.MiddleRight, 0, 0, 0, 0);
                var ct = T(change, Lang.T("змінити"), 15f, PSoft, F.Body, TextAlignmentOptions.MidlineRight);
                ct.textWrappingMode = TextWrappingModes.NoWrap;
                var ch = Chevron(change, PSoft);
                Clickable(change.gameObject, () => { if (_mDrop) MailDropClose(); else MailDrop(); });
                Hover(change.gameObject, new Graphic[] { ct, ch[0], ch[1] }, PSoft, null);
            }

            // A 1.5 high line along the bottom edge, outside the layout so it doesn't take a slot
            // in the HBox.
            var rule = Img(_mToRow, "Rule", null, PRule);
            rule.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            rule.rectTransform.anchorMin = Vector2.zero; rule.rectTransform.anchorMax = new Vector2(1, 0);
            rule.rectTransform.pivot = new Vector2(0.5f, 0);
            rule.rectTransform.sizeDelta = new Vector2(0, 1.5f);
            rule.rectTransform.anchoredPosition = Vector2.zero;
        }

        private static Image[] Chevron(Transform row, Color ink)
        {
            var box = Rect("Chevron", row);
            Fixed(box.gameObject, 10f, 10f);
            var segs = new Image[2];
            float l;
            // Two 6.5 by 1.6 strokes at x ±2.1, rotated ±45 degrees, meet in a downward V. The
            // left stroke is at index 0 and the right at index 1, so hover can tint both.
            foreach (var left in new[] { -1f, 1f })
            {
                l = left;
                var RavenColor = Img(box, "Stroke", null, ink);
                segs[l < 0 ? 0 : 1] = RavenColor;
                var r = RavenColor.rectTransform;
                r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f);
                r.pivot = new Vector2(0.5f, 0.5f);
                r.sizeDelta = new Vector2(6.5f, 1.6f);
                r.anchoredPosition = new Vector2(l * 2.1f, -0.5f);
                r.localRotation = Quaternion.Euler(0, 0, l * 45);
            }
            return segs;
        }

        private static void MailDrop()
        {
            // Any open drop is closed first, so MailTick can call this again to rebuild the list
            // in place.
            MailDropClose();
            if (_mToRow == null || _popup == null) return;
            var popup = (RectTransform)_popup.transform;
            // Full-screen so a click anywhere else closes it.
            var dim = Rect("Drop", popup);
            Stretch(dim, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            // A see-through graphic to catch the click.
            dim.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0);
            // Clicking the empty area outside the list reaches this button and closes the drop.
            dim.gameObject.AddComponent<Button>().onClick.AddListener(MailDropClose);
            _mDrop = dim;

            // The row's own corners, mapped into the drop's space, so the list opens exactly where
            // the row is and no wider than it.
            var row = new Vector3[4];
            _mToRow.GetWorldCorners(row);
            // GetWorldCorners returns bottom-left, top-left, top-right, bottom-right in that
            // order, so indices 0 and 3 give the row's bottom edge.
            var bl = dim.InverseTransformPoint(row[0]);
            var br = dim.InverseTransformPoint(row[3]);

            var list = Rect("List", dim);
            list.anchorMin = list.anchorMax = new Vector2(0.5f, 0.5f);
            list.pivot = new Vector2(0, 1);
            Box(list, 6f, C("#f3e6c6"), PEdge, 1.5f);
            // Clicks inside the list that no row handles, such as unready rows or the gaps between
            // rows, stop at this button instead of bubbling up to the dim and closing the drop. No
            // transition is set, so the list gives no visual feedback.
            var fill = list.gameObject.AddComponent<Button>();
            fill.transition = Selectable.Transition.None;
            VBox(list, 2f, TextAnchor.UpperLeft, 6, 6, 6, 6);
            foreach (var pr in Post.Peers)
            {
                // This copy is what the row's click handler captures.
                var row2 = pr;
                var ready = row2.Mod && row2.Open;
                var note = !row2.Mod ? (Post.Asking ? Lang.T("питаю…") : Lang.T("без RavenWatch — ворон не знайде дороги"))
                         : !row2.Open ? row2.Why : row2.Near ? Lang.T("поруч") : "";
                var r = Rect("Peer", list);
                HBox(r, 10f, TextAnchor.MiddleLeft, 10, 10, 0, 0);
                Fixed(r.gameObject, -1, RowGifts);
                // Only the current recipient is highlighted, and only if it can still receive.
                Box(r, 4f, row2.Uid == _mTo && ready
                        ? new Color(0.62f, 0.50f, 0.27f, 0.22f)
                        : new Color(1, 1, 1, 0), new Color(0, 0, 0, 0), 0);
                var nl = T(r, row2.Name, 18f, ready ? PInk : PSoft, F.Italic, TextAlignmentOptions.MidlineLeft);
                nl.richText = false;
                nl.textWrappingMode = TextWrappingModes.NoWrap;
                nl.overflowMode = TextOverflowModes.Ellipsis;
                // The name takes all it needs, the why takes what's left.
                nl.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1;
                if (note.Length > 0)
                {
                    var dl = T(r, note, 13f, PSoft, F.Italic, TextAlignmentOptions.MidlineRight);
                    dl.textWrappingMode = TextWrappingModes.NoWrap;
                    dl.overflowMode = TextOverflowModes.Ellipsis;
                    // The note is fixed at 220 wide, and the name gets the rest of the row.
                    Fixed(dl.gameObject, 220f, -1);
                }
                // Unready peers are dimmed and not clickable. Picking a ready peer sets _mTo,
                // closes the drop and rebuilds the row.
                if (!ready) r.gameObject.AddComponent<CanvasGroup>().alpha = 0.55f;
                else Clickable(r.gameObject, () => { _mTo = row2.Uid; MailDropClose(); MailTo(); });
            }

            var w = br.x - bl.x;
            // The width is set before the rebuild, so rows lay out at the final width before the
            // height is read.
            list.sizeDelta = new Vector2(w, 0);
            LayoutRebuilder.ForceRebuildLayoutImmediate(list);
            list.sizeDelta = new Vector2(w, LayoutUtility.GetPreferredHeight(list));
            // bl is in the drop's local space. The list's top-left corner goes 4 below the row's
            // bottom-left corner.
            list.anchoredPosition = new Vector2(bl.x, bl.y - 4f);
        }

        private static void MailDropClose()
        {
            // With no drop open, this only clears the field.
            if (_mDrop != null) UnityEngine.Object.Destroy(_mDrop.gameObject);
            _mDrop = null;
        }

        // The table list is the one piece of the mail that's also a live roster, so it's watched
        // rather than read once.
        private static void MailTick()
        {
            // Does nothing unless the mail card is up.
            if (!_mailUp || _popup == null) return;
            // Rebuilds only when the roster version or the asking state differs from what MailTo
            // last recorded. An open drop-down is rebuilt as well, so it shows the new roster.
            if (_mToRow != null && (Post.Version != _mListVer || Post.Asking != _mListAsking))
            {
                MailTo();
                if (_mDrop != null) MailDrop();
            }
        }
    }
}
