/*
 * Builds the book's mail card and keeps it current: what is sent (letter or parcel), which of the
 * two worn ravens carries it, and who receives it. MailPopup creates a container for each row and
 * stores it in static fields. It then calls a rebuild method per row; each one clears its
 * container and redraws it from the shared choices _mKind, _mRaven and _mTo. Clicks change those
 * choices and call the rebuilders again. SetMailKind also swaps the page while the body's height
 * morphs between the old page and the new one. MailTick redraws the recipient row when the post
 * list changes and refreshes the standing note about once a second.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WeldaVex
{
    internal static partial class RavenBook
    {
        // ---------------------------------------------------------------- mail
        private static void MailPopup()
        {
            Player p = Player.m_localPlayer;
            // Any open popup is closed before the checks below, so it is gone even when no card is
            // drawn.
            ClosePopup();
            HideTip();
            if (_root == null || p == null) return;
            // the list of who can be written to goes stale; ask again when it is old
            if (Time.unscaledTime - Post.AskedAt > 5f) Post.Ask();

            // Forces a fresh choice when none was made yet (-1) or the chosen raven is no longer
            // worn; otherwise the current raven is kept if it can still carry the chosen kind.
            MailPickRaven(p, _mRaven < 0 || Trust.Worn(_mRaven == 1) == null);

            Card card = OpenCard("Post", Lang.T("Пошта"), TwH, true, true);
            // MailTick does nothing unless this flag is set.
            _mailUp = true;

            RectTransform paperOut = card.Paper;
            ((HorizontalOrVerticalLayoutGroup)paperOut.GetComponent<VerticalLayoutGroup>()).spacing = 14f;

            // what is sent: one card per kind
            RectTransform kindRow = MailRow(paperOut, Lang.T("Що"), 54f);
            // Holds the kind cards; the flexible width takes the row's width left after the
            // 72-wide label.
            _mKinds = Rect("Kinds", kindRow);
            _mKinds.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            // The 54 height matches the fixed height KindCard gives each card.
            Fixed(_mKinds.gameObject, -1f, 54f);
            ((HorizontalOrVerticalLayoutGroup)HBox(_mKinds, 14f, TextAnchor.MiddleLeft)).childForceExpandHeight = true;
            // The rebuild methods return early on a null container, so each must run after its
            // container exists.
            MailKinds();

            // who may bear it
            RectTransform whoRow = MailRow(paperOut, Lang.T("Несе"), 74f);
            _mWho = Rect("Ravens", whoRow);
            _mWho.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            // The 74 height matches the height of each RavenCard.
            Fixed(_mWho.gameObject, -1f, 74f);
            ((HorizontalOrVerticalLayoutGroup)HBox(_mWho, 14f, TextAnchor.MiddleLeft)).childForceExpandHeight = true;
            MailRavens();

            RectTransform toRow = MailRow(paperOut, Lang.T("Кому"), NwColTop);
            _mToRow = Rect("To", toRow);
            _mToRow.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            Fixed(_mToRow.gameObject, -1f, NwColTop);
            HBox(_mToRow, 10f, TextAnchor.MiddleLeft, 8, 4, 0, 4);
            // MailTo also records Post.Version and Post.Asking, which lets MailTick redraw only
            // when they change.
            MailTo();

            // the page's words
            _mBody = Rect("Body", paperOut);
            _mBody.gameObject.AddComponent<RectMask2D>();   // a slide is a window - the words outside it don't show
            // The body's height comes from this element: it is set from the page below and later
            // driven by MailMorph when the kind changes.
            _mBodyLe = _mBody.gameObject.AddComponent<LayoutElement>();
            // MailPage clears _mField and _mCount, then builds the letter or parcel page under
            // _mBody.
            RectTransform pageOut = MailPage(p);

            _mErr = T(paperOut, "", 15f, Bad, F.Italic, TextAlignmentOptions.TopLeft);
            _mErr.textWrappingMode = TextWrappingModes.Normal;
            _mErr.overflowMode = TextOverflowModes.Ellipsis;
            Fixed(_mErr.gameObject, -1f, 42f);
            // Zero clears any timed error, and the null and zero below reset MailStanding's
            // memory, so the note is drawn from scratch.
            _mErrUntil = 0f;
            _mStandWas = null;
            _mStandAt = 0f;
            MailStanding();

            _mPrice = T(card.FootWords, "", 18f, FootInk, F.Body, TextAlignmentOptions.TopLeft);
            _mPrice.textWrappingMode = TextWrappingModes.NoWrap;
            _mCarrier = T(card.FootWords, "", 14f, FootSoft, F.Italic, TextAlignmentOptions.TopLeft);
            // Fills the footer price and carrier lines from the current kind and raven.
            MailPrice();

            CardButton(card.Foot, Lang.T("Скасувати"), false, ClosePopup);
            CardButton(card.Foot, Lang.T("Відправити"), true, MailSend);

            // lay it out, then set the card against its own shape
            Vector2 size = PlaceCard(card);
            // The page is rebuilt first so its preferred height is known; the body, masked by
            // RectMask2D, gets exactly that height.
            LayoutRebuilder.ForceRebuildLayoutImmediate(pageOut);
            _mBodyLe.minHeight = _mBodyLe.preferredHeight = LayoutUtility.GetPreferredHeight(pageOut);
            RectTransform frameOut = card.Frame;
            // The frame is rebuilt only after the body has its height, so the measured frame
            // height includes it.
            LayoutRebuilder.ForceRebuildLayoutImmediate(frameOut);
            float thumbs = LayoutUtility.GetPreferredHeight(frameOut);
            frameOut.pivot = new Vector2(0.5f, 0.5f);
            // Centered pivot with x taken from PlaceCard's result and a fixed y of 327; the height
            // is the measured one.
            frameOut.anchoredPosition = new Vector2(size.x, 327f);
            frameOut.sizeDelta = new Vector2(card.Width, thumbs);
            // From now on the frame's height follows its content, for example while the body's
            // height morphs.
            frameOut.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // Only a page that set _mField gets focus, with the caret placed after any existing
            // text.
            if (_mField != null) { _mField.ActivateInputField(); _mField.MoveTextEnd(false); }
        }

        // which raven carries it
        private static void MailPickRaven(Player p, bool always)
        {
            // With always false the old choice stands when it can carry _mKind. Otherwise the
            // cascade picks raven 0 if it can carry, then raven 1, then the previous one if still
            // worn, then raven 0 if worn, else 1. Example: was 0, raven 0 can't carry a parcel but
            // raven 1 can, so the result is 1. Example: neither can carry, was -1, only raven 1
            // worn, so the result is 1.
            int was = _mRaven;
            if (!always && was >= 0 && Post.RavenWhyNot(p, was == 1, _mKind) == null) return;
            _mRaven = Post.RavenWhyNot(p, false, _mKind) == null ? 0
                : Post.RavenWhyNot(p, true,  _mKind) == null ? 1
                : was >= 0 && Trust.Worn(was == 1) != null ? was
                : Trust.Worn(false) != null ? 0
                : 1;
        }

        // the ravens on the shoulders, and which of them can be sent.
        private static void MailRavens()
        {
            if (_mWho == null) return;
            Player p = Player.m_localPlayer;
            // Backwards, because detaching a child shifts the indices of those after it. Detaching
            // takes the child out of the layout and out of childCount at once, while Destroy only
            // acts at the end of the frame.
            for (int i = _mWho.childCount - 1; i >= 0; i--)
            {
                Transform c = _mWho.GetChild(i);
                c.SetParent(null, false);
                UnityEngine.Object.Destroy(c.gameObject);
            }
            if (p == null) return;
            // With neither raven worn there is a single line and no cards.
            if (Trust.Worn(false) == null && Trust.Worn(true) == null)
            { T(_mWho, Lang.T("На плечах нема воронів."), 16f, PSoft, F.Italic, TextAlignmentOptions.MidlineLeft); return; }
            // Both cards are drawn even when one raven is missing; RavenCard shows a faint empty
            // slot for it.
            RavenCard(_mWho, p, false);
            RavenCard(_mWho, p, true);
        }

        // what can travel, and what you need for each.
        private static void MailKinds()
        {
            if (_mKinds == null) return;
            // The same detach-then-destroy clearing as in MailRavens.
            for (int i = _mKinds.childCount - 1; i >= 0; i--)
            {
                Transform c = _mKinds.GetChild(i);
                c.SetParent(null, false);
                UnityEngine.Object.Destroy(c.gameObject);
            }
            // Kind 0. The tip text is built by a function, so costs and prices are read when the
            // tip shows, not when the card is drawn.
            KindCard(_mKinds, 0, "ᛚ", Lang.T("Лист"), Lang.T("1 пергамент"),
                () => Lang.F("Кілька слів на пергаменті. {0} сили й один пергамент (Хальдор, {1} монет).",
                    Mathf.RoundToInt(Post.LetterCost), RavenItem.LetterPrice));
            // Kind 1; the weight limit is formatted by Satiety.Num and the power cost is rounded.
            KindCard(_mKinds, 1, "ᛒ", Lang.T("Посилка"), Lang.T("предмет із сумки"),
                () => Lang.F("Одна дрібна річ до {0} кг (монети — скільки влізе в цю вагу). {1} сили.",
                    Satiety.Num(Post.MaxWeight), Mathf.RoundToInt(Post.ParcelCost)));
        }

        private static void MailPrice()
        {
            if (_mPrice == null) return;
            // The cost depends on both kind and raven; with _mRaven at -1 the comparison is false,
            // so raven 0's price is used.
            float price = Power.Price(_mRaven == 1, Post.Cost(_mKind));
            // Only a letter adds the parchment to the footer line.
            _mPrice.text = _mKind == 0
                ? Lang.F("−{0} сили · 1 пергамент", Mathf.RoundToInt(price))
                : Lang.F("−{0} сили", Mathf.RoundToInt(price));
            // The carrier is named only when the chosen raven can carry this kind; otherwise the
            // line stays empty.
            if (_mCarrier != null) _mCarrier.text = _mRaven >= 0 && Post.RavenWhyNot(Player.m_localPlayer, _mRaven == 1, _mKind) == null
                ? Lang.F("несе {0}", Plugin.RavenName(_mRaven == 1))
                : "";
        }


        // The page for the chosen kind: a letter's words or a parcel's item, laid out fresh on each switch.
        private static RectTransform MailPage(Player p)
        {
            RectTransform col = Rect("Page", _mBody);
            // Top-anchored and stretched across, with a top pivot, so the page grows downward from
            // the body's top edge while its fitter sets the height.
            col.anchorMin = new Vector2(0f, 1f); col.anchorMax = new Vector2(1f, 1f);
            col.pivot = new Vector2(0.5f, 1f); col.offsetMin = col.offsetMax = Vector2.zero;
            VBox(col, 14f, TextAnchor.UpperLeft);
            col.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            col.gameObject.AddComponent<CanvasGroup>();
            // Reset before building, so a field from the previous page is never focused.
            _mField = null; _mCount = null;

            // Kind 0 gets the text page; any other kind gets the parcel page.
            if (_mKind == 0) MailText(col, p); else MailParcel(col, p);
            return col;
        }

        private static void SetMailKind(int kind)
        {
            Player p = Player.m_localPlayer;
            // Does nothing for the same kind, with no local player, or before MailPopup has built
            // the body.
            if (kind == _mKind || p == null || _mBody == null) return;
            _mKind = kind;
            HideTip();
            // Not forced, so the raven stays when it can carry the new kind too.
            MailPickRaven(p, false);
            // the cards, the carrier and the price all change with the kind
            MailKinds();
            MailRavens();
            MailPrice();
            _mErrUntil = 0f;
            MailStanding();

            // the old page and the new one slide over each other while the body's height morphs between them
            Transform oldWords = _mBody.childCount > 0 ? _mBody.GetChild(_mBody.childCount - 1) : null;
            float from = _mBodyLe.preferredHeight;
            RectTransform newWords = MailPage(p);
            // The new page is measured before the morph begins, so the target height is correct.
            // Example: a 200 letter page and a 120 parcel page morph the body from 200 to 120.
            LayoutRebuilder.ForceRebuildLayoutImmediate(newWords);
            // One MailMorph per body, reused across switches.
            MailMorph mm = _mBody.gameObject.GetComponent<MailMorph>();
            if (mm == null) mm = _mBody.gameObject.AddComponent<MailMorph>();
            mm.Begin(_mBodyLe, oldWords as RectTransform, newWords, from, LayoutUtility.GetPreferredHeight(newWords));

            if (_mField != null) { _mField.ActivateInputField(); _mField.MoveTextEnd(false); }
        }

        // an equal share of the row's width, whatever the content wants
        private static void HalfWidth(RectTransform r)
        {
            LayoutElement le = r.GetComponent<LayoutElement>();
            if (le == null) le = r.gameObject.AddComponent<LayoutElement>();
            // Zero minimum and preferred width with flexible 1 make siblings that all use this
            // split the row evenly, so two cards each get half whatever their text.
            le.minWidth = 0f; le.preferredWidth = 0f; le.flexibleWidth = 1f;
        }


        // a row with a name down its left edge, then what's under it
        private static RectTransform MailRow(Transform paper, string name, float height)
        {
            RectTransform row = Rect("Row", paper);
            HBox(row, 14f, TextAnchor.MiddleLeft);
            Fixed(row.gameObject, -1f, height);
            TMP_Text t = T(row, name, 21f, PLabel, F.Body, TextAlignmentOptions.MidlineLeft);
            t.textWrappingMode = TextWrappingModes.NoWrap;
            // A fixed 72 width for the label.
            Fixed(t.gameObject, 72f, -1f);   // the same column every line, or the words wander left and right as the page opens
            return row;
        }

        // one thing you can send - marked when chosen, and shows what it needs
        private static void KindCard(RectTransform row, int kind, string glyph, string title, string sub, Func<string> tip)
        {
            // The selected card is filled dark with a 2-wide gold line; the others are clear with
            // a 1.5 edge.
            bool on = _mKind == kind;
            RectTransform card = Rect("Kind", row);
            Fixed(card.gameObject, -1f, 54f);
            HalfWidth(card);
            Box(card, 6f, on ? PDark : new Color(1, 1, 1, 0f), on ? PGoldLine : PEdge,
                on ? 2f : 1.5f);
            HBox(card, 12f, TextAnchor.MiddleLeft, 10, 10, 0, 0);

            RectTransform ring = Rect("Ring", card);
            Fixed(ring.gameObject, 36f, 36f);
            Box(ring, 18f, new Color(0, 0, 0, 0), on ? Gold : PInk, 1.6f);
            TMP_Text g = T(ring, glyph, MailTextSize, on ? Gold : PInk, F.Rune, TextAlignmentOptions.Center);
            RectTransform gr = g.rectTransform; Stretch(gr, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);

            RectTransform words = Rect("Words", card);
            VBox(words, -2f, TextAnchor.MiddleLeft);
            HalfWidth(words);
            T(words, title, 21f, on ? PCream : PInk, F.Head, TextAlignmentOptions.TopLeft).textWrappingMode = TextWrappingModes.NoWrap;
            // when a raven is worn but neither has the trust level for this kind, the line names the level needed
            Player p = Player.m_localPlayer;
            // Locked only when at least one raven is worn; with none worn, the needed item is
            // shown instead of a level.
            bool locked = (Trust.Worn(false) != null || Trust.Worn(true) != null)
                       && !Post.LevelOk(p, false, kind) && !Post.LevelOk(p, true, kind);
            if (locked) sub = Lang.F("з {0}-го рівня довіри", Post.LevelFor(kind));
            // The reddish colors for a locked line, lighter when the card is selected.
            TMP_Text tip2 = T(words, sub, 13f, locked ? (on ? C("#e08a7a") : BookArt.Bad) : on ? C("#d9b56a") : PSoft, F.Italic, TextAlignmentOptions.TopLeft);
            tip2.textWrappingMode = TextWrappingModes.NoWrap; tip2.overflowMode = TextOverflowModes.Ellipsis;

            // The tip always adds the trust level this kind needs.
            Tip(card.gameObject, () => tip() + "\n" + Lang.F("Несе ворон із {0}-го рівня довіри.", Post.LevelFor(kind)));
            // Only unselected cards are clickable; SetMailKind ignores the current kind anyway.
            if (!on) Clickable(card.gameObject, () => SetMailKind(kind));
        }


        // a raven you could send: its portrait and name, its strength or why it can't go,
        // and a ribbon that hangs longer on the chosen one.
        private static void RavenCard(RectTransform row, Player p, bool m)
        {
            ItemDrop.ItemData raven = Trust.Worn(m);
            RectTransform card = Rect("Raven", row);
            Fixed(card.gameObject, -1f, 74f);
            HalfWidth(card);
            Color ink = BookArt.RavenInk(m);
            // A missing raven gets a faint placeholder that cannot be clicked.
            if (raven == null)
            {
                Box(card, 6f, new Color(1, 1, 1, 0f), A(PEdge, 0.5f), 1.2f);
                TMP_Text none = T(card, Lang.F("{0} не на плечі", Plugin.RavenName(m)), 15f, PSoft, F.Italic, TextAlignmentOptions.Center);
                RectTransform nr = none.rectTransform; Stretch(nr, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
                return;
            }
            bool on = _mRaven == (m ? 1 : 0);
            // A reason tied to the player's place comes before the raven's own; null means this
            // raven can go.
            string why  = Post.PlaceWhyNot(p) ?? Post.RavenWhyNot(p, m, _mKind);
            // the short form for the card; the long one goes in the tip
            string fix  = Post.PlaceWhyShort(p) ?? Post.RavenWhyShort(p, m, _mKind);
            // The long reason stands in when there is no short one, so a blocked card always shows
            // text.
            if (why != null && fix == null) fix = why;

            Box(card, 6f, on ? PCream : new Color(1, 1, 1, 0f), on ? ink : PEdge, on ? 2f : 1.5f);
            // Blocked cards drop to 0.45 alpha, able but unchosen ones to 0.62; the chosen, able
            // card stays fully opaque.
            if (!on || why != null) card.gameObject.AddComponent<CanvasGroup>().alpha = why != null ? 0.45f : 0.62f;
            // The 26 right padding keeps the content clear of the ribbon, which spans about 13 to
            // 26 from the right edge.
            HBox(card, 12f, TextAnchor.MiddleLeft, 8, 26, 0, 0);

            Portrait(card, m, 48f);
            RectTransform col = Rect("Col", card);
            VBox(col, 2f, TextAnchor.MiddleLeft);
            HalfWidth(col);
            TMP_Text name = T(col, Plugin.RavenName(m), 24f, ink, F.Head, TextAlignmentOptions.TopLeft);
            name.textWrappingMode = TextWrappingModes.NoWrap; name.overflowMode = TextOverflowModes.Ellipsis;
            if (why != null)
            {
                TMP_Text reason = T(col, fix, 14f, Bad, F.Italic, TextAlignmentOptions.TopLeft);
                reason.textWrappingMode = TextWrappingModes.NoWrap; reason.overflowMode = TextOverflowModes.Ellipsis;
            }
            else
            {
                RectTransform sr = Rect("Strength", col);
                HBox(sr, 8f, TextAnchor.MiddleLeft);
                T(sr, "<b>" + Lang.T("Сила") + "</b>", 14f, PLabel, F.Body, TextAlignmentOptions.TopLeft).textWrappingMode = TextWrappingModes.NoWrap;
                Spring(sr);
                // Current power floored over strength rounded. Example: 37.8 and 60.4 show "37 /
                // 60".
                T(sr, Mathf.FloorToInt(Power.Get(raven)) + " / " + Mathf.RoundToInt(Trust.Strength(raven)), 14f,
                    PInk, F.Body, TextAlignmentOptions.MidlineRight).textWrappingMode = TextWrappingModes.NoWrap;
                BrushBar(col, delegate
                {
                    // A zero maximum gives an empty bar instead of a division by zero. Example:
                    // power 30 of 60 fills half.
                    float max = Trust.Strength(raven);
                    return max > 0f ? Mathf.Clamp01(Power.Get(raven) / max) : 0f;
                }, m ? "brush-munin" : "brush-huginn", 6f, 10f);
            }

            // the ribbon in the raven's ink, pinned to the top right corner outside the layout
            Image thumb = Img(card, "Ribbon", BookArt.Picture("card_ribbon"), ink);
            // Ignoring layout lets the HBox leave the ribbon where it is pinned below.
            thumb.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            RectTransform tr = thumb.rectTransform;
            tr.anchorMin = tr.anchorMax = new Vector2(1f, 1f);
            tr.pivot = new Vector2(0.5f, 1f);
            // The chosen ribbon is twice as long (44 against 22) and rises 6 above the card's top
            // edge.
            tr.sizeDelta = on ? new Vector2(13f, 44f) : new Vector2(13f, 22f);
            tr.anchoredPosition = new Vector2(-20f, on ? 6f : 0f);

            // The tip gives the full reason when blocked, or a line about the raven when it can
            // go.
            Tip(card.gameObject, () =>
            {
                string w = why ?? (!m ? Lang.T("Хугін донесе й на прощання гарненько підколе.")
                                      : Lang.T("Мунін донесе й на прощання обматюкає того, кому приніс."));
                return w;
            });
            if (why == null && !on)
                Clickable(card.gameObject, () => { _mRaven = m ? 1 : 0; HideTip(); MailRavens(); MailPrice(); _mErrUntil = 0f; MailStanding(); });
        }


        // who it's for: the chosen recipient, with the full list behind "змінити"
        private static void MailTo()
        {
            if (_mToRow == null) return;
            // These are the values MailTick compares against.
            _mListVer = Post.Version; _mListAsking = Post.Asking;
            for (int i = _mToRow.childCount - 1; i >= 0; i--) { Transform c = _mToRow.GetChild(i); c.SetParent(null, false); UnityEngine.Object.Destroy(c.gameObject); }

            // The current recipient is looked up by uid. If that peer is missing or can't receive,
            // the first peer that can is chosen; when none can, the old one stays shown, dimmed.
            Post.Peer to = Post.Peers.Find(x => x.Uid == _mTo);
            if (to == null || !to.Mod || !to.Open)
            {
                // the chosen one can't be written to - take the first who can
                Post.Peer ours = Post.Peers.Find(x => x.Mod && x.Open);
                if (ours != null) { _mTo = ours.Uid; to = ours; }
            }
            bool named = to != null && to.Mod && to.Open;
            if (to != null)
            {
                string nm = to.Name; string tag = "";
                // A name ending in the test suffix loses it and shows it as a separate tag; a
                // usable nearby peer is tagged instead.
                if (nm.EndsWith(" (тест)", StringComparison.Ordinal)) { nm = nm.Substring(0, nm.Length - " (тест)".Length); tag = Lang.T("(тест)"); }
                else if (named && to.Near) tag = Lang.T("(поруч)");
                TMP_Text nameText = T(_mToRow, nm, 24f, named ? PInk : PSoft, F.Italic, TextAlignmentOptions.MidlineLeft);
                // Rich text off, so a player's name is shown literally and not read as markup.
                nameText.richText = false; nameText.fontStyle = FontStyles.Bold;
                nameText.textWrappingMode = TextWrappingModes.NoWrap; nameText.overflowMode = TextOverflowModes.Ellipsis;
                // For an unusable peer the tag becomes the reason: the peer's own Why, or the
                // asking or no-mod text.
                if (!named) tag = to.Mod ? to.Why : (Post.Asking ? Lang.T("питаю…") : Lang.T("без RavenWatch"));
                if (tag.Length > 0) T(_mToRow, tag, 15f, PSoft, F.Body, TextAlignmentOptions.MidlineLeft).textWrappingMode = TextWrappingModes.NoWrap;
            }
            else T(_mToRow, Post.Asking ? Lang.T("питаю, хто тут…") : Lang.T("Нікого нема."), 18f, PSoft, F.Italic, TextAlignmentOptions.MidlineLeft);

            // The spring pushes the change control to the right edge.
            Spring(_mToRow);
            if (Post.Peers.Count > 0)
            {
                RectTransform chev = Rect("Change", _mToRow);
                HBox(chev, 6f, TextAnchor.MiddleRight);
                TMP_Text ch = T(chev, Lang.T("змінити"), 15f, PSoft, F.Body, TextAlignmentOptions.MidlineRight);
                ch.textWrappingMode = TextWrappingModes.NoWrap;
                Image[] cv = Chevron(chev, PSoft);
                // The control toggles the list open and shut.
                Clickable(chev.gameObject, () => { if (_mDrop != null) MailDropClose(); else MailDrop(); });
                Hover(chev.gameObject, new Graphic[] { ch, cv[0], cv[1] }, PSoft, null);
            }
            // the rule under the row
            Image rule = Img(_mToRow, "Rule", null, PRule);
            // The rule sits outside the layout, pinned full width along the row's bottom, 1.5
            // high.
            rule.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            rule.rectTransform.anchorMin = Vector2.zero; rule.rectTransform.anchorMax = new Vector2(1f, 0f);
            rule.rectTransform.pivot = new Vector2(0.5f, 0f); rule.rectTransform.sizeDelta = new Vector2(0f, 1.5f);
            rule.rectTransform.anchoredPosition = Vector2.zero;
        }

        // two strokes making a downward chevron
        private static Image[] Chevron(Transform row, Color ink)
        {
            RectTransform h = Rect("Chevron", row);
            Fixed(h.gameObject, 10f, 10f);
            Image[] s = new Image[2];
            foreach (float sign in new float[] { -1f, 1f })
            {
                Image line = Img(h, "Stroke", null, ink);
                // Index 0 holds the left stroke and 1 the right, the order Hover gets in MailTo.
                s[sign < 0f ? 0 : 1] = line; RectTransform lr = line.rectTransform;
                lr.anchorMin = lr.anchorMax = new Vector2(0.5f, 0.5f);
                lr.pivot = new Vector2(0.5f, 0.5f); lr.sizeDelta = new Vector2(6.5f, 1.6f);
                lr.anchoredPosition = new Vector2(sign * 2.1f, -0.5f);
                lr.localRotation = Quaternion.Euler(0f, 0f, sign * 45f);
            }
            return s;
        }

        // the list of recipients, opened under the To row; a click outside it closes it
        private static void MailDrop()
        {
            // Closing first means a repeat call, as from MailTick, rebuilds the list instead of
            // stacking a second one.
            MailDropClose();
            if (_mToRow == null || _popup == null) return;
            RectTransform parent = (RectTransform)_popup.transform;

            // A clear full-popup blocker catches any click outside the list and closes it.
            RectTransform block = Rect("Drop", parent);
            Stretch(block, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            block.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0);
            block.gameObject.AddComponent<Button>().onClick.AddListener(MailDropClose);
            _mDrop = block;

            Vector3[] corners = new Vector3[4];
            // Unity's corner order makes 0 the row's bottom-left and 3 its bottom-right, brought
            // here into the blocker's local space.
            _mToRow.GetWorldCorners(corners);
            Vector3 l = block.InverseTransformPoint(corners[0]);
            Vector3 r = block.InverseTransformPoint(corners[3]);

            RectTransform list = Rect("List", block);
            list.anchorMin = list.anchorMax = new Vector2(0.5f, 0.5f);
            // A top-left pivot lets the list hang down from the point set below.
            list.pivot = new Vector2(0f, 1f);
            // the list's own ground - cream paper and its own border
            Box(list, 6f, C("#f3e6c6"), PEdge, 1.5f);
            // A Button with no transition on the list takes clicks between rows, so they don't
            // reach the blocker and close it.
            Button stop = list.gameObject.AddComponent<Button>(); stop.transition = Selectable.Transition.None;
            VBox(list, 2f, TextAnchor.UpperLeft, 6, 6, 6, 6);

            foreach (Post.Peer pr in Post.Peers)
            {
                // Each row's click handler keeps its own peer.
                Post.Peer peer = pr;
                bool named = peer.Mod && peer.Open;
                string why = named ? (peer.Near ? Lang.T("поруч") : "") :
                    (!peer.Mod ? (Post.Asking ? Lang.T("питаю…") : Lang.T("без RavenWatch — ворон не знайде дороги")) : peer.Why);
                RectTransform row = Rect("Peer", list);
                HBox(row, 10f, TextAnchor.MiddleLeft, 10, 10, 0, 0);
                Fixed(row.gameObject, -1f, RowGifts);
                // Only the current recipient, and only when usable, gets the tinted ground.
                Box(row, 4f, peer.Uid == _mTo && named ? new Color(0.62f, 0.5f, 0.27f, 0.22f) : new Color(1, 1, 1, 0f), new Color(0,0,0,0), 0f);
                TMP_Text nm = T(row, peer.Name, 18f, named ? PInk : PSoft, F.Italic, TextAlignmentOptions.MidlineLeft);
                nm.richText = false; nm.textWrappingMode = TextWrappingModes.NoWrap; nm.overflowMode = TextOverflowModes.Ellipsis;
                nm.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
                if (why.Length > 0)
                {
                    TMP_Text w = T(row, why, 13f, PSoft, F.Italic, TextAlignmentOptions.MidlineRight);
                    w.textWrappingMode = TextWrappingModes.NoWrap; w.overflowMode = TextOverflowModes.Ellipsis;
                    Fixed(w.gameObject, 220f, -1f);
                }
                // only those who can be written to can be chosen
                if (!named) row.gameObject.AddComponent<CanvasGroup>().alpha = 0.55f;
                else Clickable(row.gameObject, () => { _mTo = peer.Uid; MailDropClose(); MailTo(); });
            }

            // The list is as wide as the To row. Its width is set first, so the rebuild measures
            // the height at that width; then it hangs 4 below the row's bottom-left corner.
            float w2 = r.x - l.x;
            list.sizeDelta = new Vector2(w2, 0f);
            LayoutRebuilder.ForceRebuildLayoutImmediate(list);
            list.sizeDelta = new Vector2(w2, LayoutUtility.GetPreferredHeight(list));
            list.anchoredPosition = new Vector2(l.x, l.y - 4f);
        }

        private static void MailDropClose()
        {
            // Deactivated first, so it vanishes now rather than at the end of the frame when
            // Destroy acts.
            if (_mDrop != null) { _mDrop.gameObject.SetActive(false); UnityEngine.Object.Destroy(_mDrop.gameObject); }
            _mDrop = null;
        }

        // keeps the recipient list and the standing note up to date while the mail card is open.
        private static void MailTick()
        {
            if (!_mailUp || _popup == null) return;
            // A new list version or a change in asking redraws the row, and an open list is
            // reopened to show the new peers.
            if (_mToRow != null && (Post.Version != _mListVer || Post.Asking != _mListAsking))
            { MailTo(); if (_mDrop != null) MailDrop(); }
            // not every frame - once a second is enough
            if (Time.unscaledTime - _mStandAt >= 1f) { _mStandAt = Time.unscaledTime; MailStanding(); }
        }
    }
}
