/*
 * Draws the book's dressing page for one of two ravens, with the nick picker shown beside it.
 * PageOutfits uses Choose to settle which raven is shown and keeps that choice in _dressMunin. It
 * opens or closes OutfitStage's live preview depending on trust, lays out worn-slot discs and rune
 * slots around the porthole on the left, and fills the right column with the nick block and a
 * catalogue grid per slot. Every click (switching raven, taking off an item, changing nick kind or
 * page) only writes static state such as _dressMunin, _nickKind or _nickPage and then calls
 * Show(_tab, true), so the whole page is rebuilt from that state on each redraw. The nick picker
 * keeps a separate kind and page per raven, at index 0 when m is false and index 1 when it is
 * true.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using BepInEx;
using BepInEx.Configuration;

namespace WeldaVex
{
    internal static partial class RavenBook
    {
        // The dressing page: the raven switcher, the porthole preview, the worn slots around it,
        // and on the right the nick block and the catalogue by slot.
        private static void PageOutfits(ItemDrop.ItemData hugin, ItemDrop.ItemData munin)
        {
            var p = Player.m_localPlayer;
            // Choose takes the flag by ref and may change it, so it works on a local copy; the
            // result is written back only once a raven is confirmed.
            bool m = _dressMunin;
            // With no raven available the preview is closed so no stale render stays up, and only
            // a hint is drawn before returning.
            if (!Choose(ref m, hugin, munin))
            {
                OutfitStage.Close();
                var empty = Column("Left", 56, 40, ColumnW, 10);
                T(empty, Lang.T("Жодного ворона нема на плечі. Посади ворона (правий клік у сумці), щоб його вбрати."), 16, InkSoft, F.Italic, TextAlignmentOptions.TopLeft);
                return;
            }
            _dressMunin = m;
            var item = m ? munin : hugin;
            // LeaveOutfits runs while _dressed still holds the previously shown item, so it must
            // come before the assignment below.
            if (_dressed != item) LeaveOutfits();
            _dressed = item;
            // The outfit section is unlocked either by Outfits.Tuning or by a settled trust level
            // of 3 or more; the same 3 is shown in the locked messages.
            bool open = Outfits.Tuning || Trust.SettledLevel(item) >= 3;

            var left = Rect("Left", _pages);
            At(left, 56, 40, ColumnW, 600);
            var top = Rect("Top", left);
            At(top, 0, 0, ColumnW, 34);
            HBox(top, 6, TextAnchor.LowerLeft);
            // The first callback switches raven and redraws; the second enables a raven's button
            // only when NotOnShoulder returns null for it.
            Switcher(top, m, mm => { _dressMunin = mm; Show(_tab, true); }, mm => Shoulder.NotOnShoulder(p, mm) == null);
            Spring(top);

            var window = Rect("Window", left);
            // A 352 px square porthole; its centre x is 74 + 176 = 250, which the slot discs below
            // are placed around.
            At(window, 74, 99, 352, 352);
            Img(window, "Rim", BookArt.Porthole, Color.white);
            bool shown = false;
            // Locked: the preview is closed and the window shows a raven-specific line plus the
            // level-3 notice, padded 50 px inside the rim.
            if (!open)
            {
                OutfitStage.Close();
                var locked = T(window, Lang.F("{0}\n\n<size=70%>Спорядження відкриється на {1}-му рівні довіри.</size>",
                    m ? Lang.T("«Тільки спробуй щось на мене натягнути. Без пальців лишишся.»")
                      : Lang.T("«Ще рано мене вбирати. Спершу доведи, що з тобою не соромно показатися на людях.»"), 3),
                    19, C("#c8ae7a"), F.Italic, TextAlignmentOptions.Center);
                Stretch(locked.rectTransform, Vector2.zero, Vector2.one, new Vector2(50, 50), new Vector2(-50, -50));
            }
            else if (OutfitStage.Show(m, Trust.ShownLevel(m, item)))
            {
                // Show returning true means a picture is available; only then is the masked view
                // built and the preview buttons allowed.
                shown = true;
                var mask = Rect("Mask", window);
                // The mask is inset 31 px on every side to sit inside the rim; with
                // showMaskGraphic off, the circle sprite only clips the picture and is not drawn
                // itself.
                Stretch(mask, Vector2.zero, Vector2.one, new Vector2(31, 31), new Vector2(-31, -31));
                var disc = mask.gameObject.AddComponent<Image>();
                disc.sprite = BookArt.Circle;
                mask.gameObject.AddComponent<Mask>().showMaskGraphic = false;
                var picture = Rect("Picture", mask).gameObject.AddComponent<RawImage>();
                Stretch(picture.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
                picture.texture = OutfitStage.Texture;
                // The drag component sits on the picture itself, and the hint placed 33 to 55 px
                // above the window's bottom tells the player to drag.
                picture.gameObject.AddComponent<RavenBookDrag>();
                var hint = T(window, Lang.T("↔ тягни мишею"), 14, C("#9ab0c4"), F.Body, TextAlignmentOptions.Bottom);
                Stretch(hint.rectTransform, Vector2.zero, new Vector2(1, 0), new Vector2(0, 33), new Vector2(0, 55));
            }

            // Slots 0 to 3 go top, left, right and bottom; a 88 px cell at x 206 is centred on 250
            // (206 + 44), and only the top slot has its name above the disc.
            SlotCircle(left, m, item, 0, 206, 12, true);
            SlotCircle(left, m, item, 1, 10, 236, false);
            SlotCircle(left, m, item, 2, 402, 236, false);
            SlotCircle(left, m, item, 3, 206, 440, false);
            // Tab 6 swaps the rune slots and seal for preview buttons, and the nick block for the
            // fit panel, which appears only while tuning.
            if (_tab != 6)
            {
                RuneSlot(left, p, m, item, WearKind.Freya, 0, 40, true);
                RuneSlot(left, p, m, item, WearKind.Baldr, 412, 40, true);
                RuneSlot(left, p, m, item, WearKind.Heimdall, 0, 470, false);
                GoldSeal(left, p, m, item, 412, 470);
            }
            if (shown && _tab == 6) PreviewButtons(left);

            var right = Column("Right", 644, 40, ColumnW, 10);
            // The not-on-shoulder warning is only looked up when the section is unlocked.
            string away = open ? Shoulder.NotOnShoulder(p, m) : null;
            if (away != null) T(right, away, 15, Bad, F.Italic, TextAlignmentOptions.TopLeft);
            if (_tab != 6) NickBlock(right, m, item);
            if (_tab == 6 && Outfits.Tuning) FitPanel(right, m, item);
            // Locked: the right column shows just the first slot title and the unlock notice,
            // prefixed with a sleeping line when trust level is 0, and the catalogue is skipped.
            if (!open)
            {
                T(right, Outfits.SlotTitles[0], 20, Ink, F.Head, TextAlignmentOptions.TopLeft);
                T(right, Lang.F("{0}Спорядження відкриється на {1}-му рівні довіри: тоді тут з'являться шапки, які він може носити.",
                    Trust.Level(item) == 0 ? Lang.F("{0} ще спить. ", Plugin.RavenName(m)) : "", 3),
                    15, InkSoft, F.Italic, TextAlignmentOptions.TopLeft);
                return;
            }

            var catalog = Outfits.Catalog();
            for (int i = 0; i < 4; i++)
            {
                // A per-iteration copy so the filter lambdas never see a later value of i.
                int s = i;
                var all = catalog.FindAll(e => e.Slot == s);
                if (all.Count == 0) continue;
                // Hats are always listed; the other slots only once something is there.
                bool things = s != 0;
                // For slots 1 to 3 an entry counts when the player owns it; for hats it counts
                // when it is opened for this raven.
                var have = all.FindAll(e => things ? Outfits.Owned(p, e) : Outfits.IsOpen(item, e));
                // A non-hat slot with nothing owned gets no heading at all, while hats fall
                // through to the empty line below.
                if (things && have.Count == 0) continue;

                var head = Rect("Head", right);
                HBox(head, 6, TextAnchor.LowerLeft);
                T(head, Outfits.SlotTitles[s], 20, Ink, F.Head, TextAlignmentOptions.TopLeft).textWrappingMode = TextWrappingModes.NoWrap;
                if (have.Exists(e => Outfits.IsNew(item, e))) NewDotInline(head);
                Spring(head);
                // Other slots read like "2 із 5" (owned of all); hats show only the opened count,
                // with OpensTip explaining it.
                var count = T(head, things ? Lang.F("{0} із {1}", have.Count, all.Count) : have.Count.ToString(),
                    14, things ? Brown : GoldInk, F.Body, TextAlignmentOptions.BottomRight);
                count.textWrappingMode = TextWrappingModes.NoWrap;
                if (!things) Tip(count.gameObject, OpensTip);

                if (have.Count == 0)
                {
                    T(right, Lang.T("Поки нічого."), 14, InkSoft, F.Italic, TextAlignmentOptions.TopLeft);
                }
                else
                {
                    var grid = Rect("Grid", right);
                    var layout = grid.gameObject.AddComponent<GridLayoutGroup>();
                    layout.cellSize = new Vector2(78, 78);
                    layout.spacing = new Vector2(6, 6);
                    layout.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
                    // Six fixed columns of 78 px cells with 6 px gaps make each row 6 × 78 + 5 × 6
                    // = 498 px wide.
                    layout.constraintCount = 6;
                    foreach (var e in have) OutfitCell(grid, e, item, m);
                }
            }

            // Only when the item worn in slot 2 is a pouch does the extra pouch row appear at the
            // end of the column.
            var worn = Outfits.Find(Outfits.WornOpen(item, 2));
            if (worn != null && RavenGear.IsPouch(worn.Prefab)) PouchRow(right, m, item, worn);
        }

        // One worn slot around the porthole: a disc with the item's icon (or its name), the
        // slot's name above or below it, and a click that takes the item off.
        private static void SlotCircle(RectTransform left, bool m, ItemDrop.ItemData item, int slot, float x, float y, bool nameAbove)
        {
            // on stays null for an empty slot, which picks the pale colours, the dash label, and
            // no tooltip or click handler.
            var on = Outfits.Find(Outfits.WornOpen(item, slot));
            var cell = Rect("Slot", left);
            At(cell, x, y, 88, 96);
            var circle = Rect("Circle", cell);
            // With the name above, the 70 px disc is pinned to the bottom of the 96 px cell,
            // leaving 26 px for the label on top; otherwise it hangs from the top.
            circle.anchorMin = circle.anchorMax = new Vector2(0.5f, nameAbove ? 0 : 1);
            circle.pivot = new Vector2(0.5f, nameAbove ? 0 : 1);
            circle.sizeDelta = new Vector2(70, 70);
            circle.anchoredPosition = Vector2.zero;
            var shade = Img(circle, "Shade", BookArt.SoftDisc, new Color(0, 0, 0, 0.4f));
            // The shadow reaches 10 px below the disc but only 2 px above it, so it reads as cast
            // downward.
            Stretch(shade.rectTransform, Vector2.zero, Vector2.one, new Vector2(-6, -10), new Vector2(6, 2));
            Img(circle, "Ring", BookArt.Circle, on != null ? C("#a8843a") : new Color(0.227f, 0.141f, 0.078f, 0.5f));
            var fill = Img(circle, "Fill", BookArt.Circle, on != null ? C("#3a2c1c") : C("#efe3c4"));
            Stretch(fill.rectTransform, Vector2.zero, Vector2.one, new Vector2(2, 2), new Vector2(-2, -2));
            var icon = Outfits.IconOf(on);
            // An icon is shown when one is found; otherwise the item's name is auto-sized between
            // 10 and 14 to fit the disc.
            if (on != null && icon != null)
            {
                var pic = Img(circle, "Icon", icon, Color.white);
                Stretch(pic.rectTransform, Vector2.zero, Vector2.one, new Vector2(12, 12), new Vector2(-12, -12));
                pic.preserveAspect = true;
            }
            else
            {
                var name = T(circle, on != null ? on.Name : "—", 14, on != null ? Paper : Caption, F.Body, TextAlignmentOptions.Center);
                Stretch(name.rectTransform, Vector2.zero, Vector2.one, new Vector2(6, 6), new Vector2(-6, -6));
                name.enableAutoSizing = true;
                name.fontSizeMin = 10;
                name.fontSizeMax = 14;
            }
            var where = T(cell, Lang.UpperFirst(Outfits.SlotWhere[slot]), 15, Ink, F.Head,
                nameAbove ? TextAlignmentOptions.Top : TextAlignmentOptions.Bottom);
            Stretch(where.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            if (on == null) return;

            // A copy of the slot index for the click closure.
            int s = slot;
            bool pouch = RavenGear.IsPouch(on.Prefab);
            // The tooltip text is built when it is shown, so a pouch's contents are read fresh
            // each time; an empty description falls back to an "empty" word.
            Tip(circle.gameObject, () =>
                Lang.F("<b>{0}</b>{1}\nклік — зняти", on.Name,
                    pouch ? "\n" + (RavenPouch.Describe(item).Length > 0 ? RavenPouch.Describe(item) : Lang.T("порожня")) : ""));
            Clickable(circle.gameObject, () =>
            {
                // TakeOff returns null on success, and only then is the stored choice for this
                // slot cleared; any other result is told to the player. The page redraws either
                // way.
                string why = Outfits.TakeOff(Player.m_localPlayer, m, s);
                if (why == null) Outfits.Choose(m, s, null);
                else Tell(why);
                Show(_tab, true);
            });
        }

        private static string[] NickKindTitle
        {
            // Built through Lang.Arr on every access, so each read goes through translation again.
            get { return Lang.Arr(NickKindTitleSrc); }
        }

        private static string[] NickCaption
        {
            get { return Lang.Arr(NickCaptionSrc); }
        }

        private static void NickBlock(Transform col, bool m, ItemDrop.ItemData item)
        {
            // With no names opened the block draws nothing, not even its card.
            var open = Nicks.Open(item);
            // Nothing to show for it until the first name has been earned.
            if (open.Count == 0) return;
            var now = Nicks.Current(item);
            bool buy = Trust.Stranger(item, Player.m_localPlayer); // over another player's head: no coins for their raven
            // Picks this raven's entry in _nickKind and _nickPage.
            int side = m ? 1 : 0;
            // Four buckets filled by casting each name's K, so kinds are expected to be 0 to 3.
            var byKind = new[] { new List<Nicks.Nick>(), new List<Nicks.Nick>(),
                                 new List<Nicks.Nick>(), new List<Nicks.Nick>() };
            foreach (var n in open) byKind[(int)n.K].Add(n);
            int kind = _nickKind[side];
            // Reset when no tab is chosen yet (negative) or the chosen tab has emptied; since some
            // name is open, the fallback loop always finds a non-empty tab.
            if (kind < 0 || byKind[kind].Count == 0)
            {
                // Start where the row it wears lives; else the first tab that has any.
                kind = now != null ? (int)now.K : 0;
                if (byKind[kind].Count == 0)
                    for (int i = 0; i < 4; i++)
                        if (byKind[i].Count > 0) { kind = i; break; }
                _nickKind[side] = kind;
                // Opens on the page holding the worn name: index 8 gives page 8 / 6 = 1; otherwise
                // page 0.
                int at = now != null ? byKind[kind].IndexOf(now) : -1;
                _nickPage[side] = at >= 0 ? at / 6 : 0;
            }
            var list = byKind[kind];
            // Ceiling division by six with at least one page: 13 names give (13 + 5) / 6 = 3
            // pages.
            int pages = Mathf.Max(1, (list.Count + 6 - 1) / 6);
            // The stored page is clamped and written back, so a shrunken list never leaves it past
            // the end.
            int page = _nickPage[side] = Mathf.Clamp(_nickPage[side], 0, pages - 1);

            var card = Rect("NickCard", col);
            VBox(card, GiftGap, TextAnchor.UpperLeft, 16, 16, 12, 14);
            Box(card, 8, new Color(0, 0, 0, 0), BookArt.CardLine, 1);

            var head = Rect("Head", card);
            HBox(head, 6, TextAnchor.LowerLeft);
            T(head, Lang.T("Прізвисько"), 20, Ink, F.Head, TextAlignmentOptions.TopLeft).textWrappingMode = TextWrappingModes.NoWrap;
            if (Nicks.HasNew(item)) NewDotInline(head);
            Spring(head);
            var counter = T(head, Lang.F("Стор. {0} / {1} · {2}", page + 1, pages, Lang.N(list.Count, "прізвисько|прізвиська|прізвиськ")), 13, GoldInk, F.Body, TextAlignmentOptions.BottomRight);
            counter.textWrappingMode = TextWrappingModes.NoWrap;
            Tip(counter.gameObject, () =>
                Lang.F("<b><color={0}>Прізвиська</color></b>\n\nУсього відкрито: {1}.\n\nПрості й за норовом ворон має одразу. Інші він заслужить сам — справами, які ви зробите разом. Які саме — побачиш, коли заслужить.\n\nОбране прізвисько бачать інші гравці: над головою, у чаті й у розмовах воронів.", GoldHex, open.Count));

            // Four little gem tabs, separated by the page's own hairline; whatever a tab
            // gained since it was last here glows like a fresh pip.
            var tabs = Rect("Kinds", card);
            HBox(tabs, 8, TextAnchor.MiddleLeft);
            // All four tabs are drawn even when empty; the fresh flag lights when any name in that
            // kind is new.
            for (int k = 0; k < 4; k++)
            {
                bool fresh = false;
                foreach (var n in byKind[k]) if (Nicks.IsNew(item, n)) { fresh = true; break; }
                NickKindTab(tabs, m, k, k == kind, byKind[k].Count, fresh);
            }
            var rule = Img(tabs, "Line", BookArt.Fade(false), A(Brown, 0.45f));
            Fixed(rule.gameObject, -1, 2);
            // The hairline takes whatever width the tabs leave in the row.
            rule.gameObject.GetComponent<LayoutElement>().flexibleWidth = 1;

            // ‹  six names  ›, all of one kind. A marked name sits on a page of its own kind
            // like any other, but where it is is told the moment it opens: the outer arrow on
            // the side it lies, pointing the way to turn.
            var body = Rect("Body", card);
            HBox(body, 10, TextAnchor.MiddleCenter);
            const float NamesW = 380f;
            int newIdx = list.FindIndex(x => Nicks.IsNew(item, x));
            // The left arrow carries a dot when the first new name lies on an earlier page: on
            // page 1 (names 6 to 11), a new name at index 3 lights it.
            bool toward = newIdx >= 0 && newIdx < page * 6;
            NickArrow(body, "‹", page > 0, () => { _nickPage[side] = page - 1; Show(_tab, true); }, toward);
            var names = Rect("Names", body);
            Fixed(names.gameObject, NamesW, 91);
            var grid = names.gameObject.AddComponent<GridLayoutGroup>();
            // Three columns share 380 px minus two 7 px gaps, so each cell is (380 − 14) / 3 = 122
            // px.
            grid.cellSize = new Vector2((NamesW - 14) / 3f, 42);
            grid.spacing = new Vector2(7, 7);
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            grid.constraintCount = 3;
            // Draws at most six names; on page 2 of 13 names only index 12 is drawn.
            for (int i = page * 6; i < Mathf.Min(list.Count, (page + 1) * 6); i++)
                NickCell(names, list[i], list[i] == now, Nicks.IsNew(item, list[i]), m, item, buy);
            // The right arrow carries a dot when the last new name lies past this page, for
            // example index 14 while on page 1.
            bool away = list.FindLastIndex(x => Nicks.IsNew(item, x)) >= (page + 1) * 6;
            NickArrow(body, "›", page < pages - 1, () => { _nickPage[side] = page + 1; Show(_tab, true); }, away);

            // The pager.
            var foot = Rect("Foot", card);
            HBox(foot, 14, TextAnchor.MiddleLeft, 44, 0, 0, 0);
            var track = Rect("Track", foot);
            Fixed(track.gameObject, -1, 4);
            track.gameObject.GetComponent<LayoutElement>().flexibleWidth = 1;
            var trackBg = Img(track, "Line", BookArt.RoundFine(2), A(Brown, 0.2f));
            trackBg.type = Image.Type.Sliced;
            var fill = Img(track, "Fill", BookArt.RoundFine(2), A(Brown, 0.7f));
            fill.type = Image.Type.Sliced;
            // The fill covers (page + 1) / pages of the track: page 0 of 3 fills a third.
            fill.rectTransform.anchorMax = new Vector2((page + 1f) / pages, 1);
            var cap = T(foot, NickCaption[kind], 13, Brown, F.Italic,
                TextAlignmentOptions.MidlineRight);
            cap.textWrappingMode = TextWrappingModes.NoWrap;
            // For another player's raven the rename price line is left out entirely.
            if (!buy)
            {
                var price = T(card, RenameLine(item, m), 14, Ink, F.Body, TextAlignmentOptions.Center);
                price.textWrappingMode = TextWrappingModes.NoWrap;
                Tip(price.gameObject, RenameRules);
                var itemForRefresh = item;
                // The price text is recomputed by the Live callback between redraws; the null
                // check covers the label having been destroyed by a rebuild.
                Live.Add(() => { if (price != null) price.text = RenameLine(itemForRefresh, m); });
            }

            // Below the card.
            var gap = Rect("Gap", col);
            // An 8 px spacer keeps the next block off the card.
            Fixed(gap.gameObject, -1, 8);
        }

        // One gem per kind, lit when chosen.
        private static void NickKindTab(Transform row, bool m, int k, bool on, int count, bool fresh)
        {
            var t = Rect("Kind" + k, row);
            Fixed(t.gameObject, 58, 44);
            bool none = count == 0;
            // The chosen tab is dark with a 2 px ring; an empty one is faded to 45% opacity below.
            Box(t, 6, on ? NickDark : NickPaper, on ? NickRing : A(Brown, 0.5f), on ? 2 : 1);
            if (none) t.gameObject.AddComponent<CanvasGroup>().alpha = 0.45f;
            var gemColor = none ? C("#a49c90") : C(NickGem[k]);
            var gem = Rect("Gem", t);
            gem.anchorMin = gem.anchorMax = new Vector2(0.5f, 0.5f);
            gem.sizeDelta = new Vector2(15, 15);
            gem.anchoredPosition = new Vector2(0, 5);
            // Rotating the square 45 degrees turns it into a diamond.
            gem.localRotation = Quaternion.Euler(0, 0, 45);
            var edge = Img(gem, "Edge", BookArt.RoundFine(2), Color.Lerp(gemColor, Color.black, 0.45f));
            edge.type = Image.Type.Sliced;
            var face = Img(gem, "Face", BookArt.RoundFine(2), gemColor);
            face.type = Image.Type.Sliced;
            Stretch(face.rectTransform, Vector2.zero, Vector2.one, new Vector2(1.5f, 1.5f), new Vector2(-1.5f, -1.5f));
            var hl = Img(gem, "Shine", BookArt.RoundFine(1), new Color(1, 1, 1, 0.35f));
            hl.type = Image.Type.Sliced;
            // The shine covers only the upper-left quarter of the gem, inset 2.5 px.
            Stretch(hl.rectTransform, new Vector2(0, 0.5f), new Vector2(0.5f, 1), new Vector2(2.5f, 0), new Vector2(0, -2.5f));
            // the kind's number, as pips under the jewel
            for (int i = 0; i <= k; i++)
            {
                var dot = Img(t, "Dot", BookArt.Circle, on ? NickRing : A(Brown, 0.75f));
                dot.rectTransform.anchorMin = dot.rectTransform.anchorMax = new Vector2(0.5f, 0);
                dot.rectTransform.sizeDelta = new Vector2(4, 4);
                dot.rectTransform.anchoredPosition = new Vector2((i - k / 2f) * 7, 8);
            }
            if (fresh && !none) NewDot(t, 11, 4);

            Tip(t.gameObject, () => NickKindTip(m, k, count));
            // Empty and already-chosen tabs get a tooltip but no click; a click switches kind and
            // goes back to page 0.
            if (none || on) return;
            Clickable(t.gameObject, () => { _nickKind[m ? 1 : 0] = k; _nickPage[m ? 1 : 0] = 0; Show(_tab, true); });
        }

        private static string NickKindTip(bool m, int k, int count)
        {
            // The kind title is coloured with that kind's own hex from Nicks.
            string head = "<b><color=" + Nicks.Hex((Nicks.Kind)k) + ">" + NickKindTitle[k] + "</color></b> · ";
            if (count > 0)
            {
                // Each kind says what earns it.
                string[] how = new[] { Lang.T("Імена, з якими ворон до тебе прийшов, і ті, що він заробив буденною працею поруч: дрова, ягоди, двері, каміння."),
                    Lang.T("Імена за його вдачею: характер, хист і примха. Яким він є, таким і зветься."),
                    Lang.T("Віхи довгої спільної дороги: боси, дні разом, сотні влучних ударів. За що саме — у підказці кожного імені."),
                    Lang.T("Подвиг або сотні годин разом. Такі імена скальди пам'ятають довше, ніж самих героїв.") };
                // With names present, the tip explains how that kind is earned, indexed by k.
                return head + Lang.N(count, "") + "\n\n" + how[k];
            }
            // A tab with nothing in it yet: say who brings them and what it takes, each
            // kind in its own voice.
            string[] nick = new[] { Lang.T("«Без імені? Дивно. Зазвичай навіть я з якимось приходжу.»"),
                Lang.T("«Мою вдачу ще треба заслужити побачити. Я поки придивляюся до твоєї.»"),
                Lang.T("«Віха? Спершу зроби щось, гідне запису. Я почекаю. Я терплячий.»"),
                Lang.T("«Легенди пишуть про героїв. Я поки пишу про те, як ти падаєш з даху.»") };
            string[] hugin = new[] { Lang.T("«Імені нема. І не треба. Звик, що мене кличуть \"ей ти\".»"),
                Lang.T("«Норов? Покажу, коли розізлиш як слід. Тобто скоро.»"),
                Lang.T("«Віху тобі? Зроби хоч щось, крім того, щоб гепатися на рівному місці.»"),
                Lang.T("«Легенда? З тобою? Не смішіть моє пір'я.»") };
            string[] waiting = new[] { Lang.T("Тут з'являться прості імена."),
                Lang.T("Тут з'являться імена за його характер, хист і примху."),
                Lang.T("Тут з'являться імена за довгі спільні справи. Які саме — секрет, доки він їх не заслужить."),
                Lang.T("Тут з'являться найрідкісніші імена. Які саме — секрет, і він довгий.") };
            // An empty kind shows the waiting line and a quote in the raven's colour and name,
            // taken from the array named hugin when m is true and from nick otherwise.
            return Lang.F("{0}ще жодного\n\n{1}\n\n<color={2}>{3}:</color> <i>{4}</i>", head, waiting[k], RavenHex(m), Plugin.RavenName(m), (m ? hugin : nick)[k]);
        }

        // A round button for the name pager: one glyph on a disc, a soft shadow under it when
        // it can be pressed, faded when it can't.
        private static void NickArrow(Transform row, string glyph, bool can, Action click, bool fresh)
        {
            var a = Rect("Arrow", row);
            Fixed(a.gameObject, 34, 34);
            // The shadow is drawn only for a usable arrow, so disabled ones look flat.
            if (can)
            {
                var shadow = Img(a, "Shadow", BookArt.SoftDisc, new Color(0, 0, 0, 0.3f));
                Stretch(shadow.rectTransform, Vector2.zero, Vector2.one, new Vector2(-4, -7), new Vector2(4, 1));
            }
            var ring = Img(a, "Ring", BookArt.Circle, can ? NickRing : A(C("#b8a07c"), 0.7f));
            // The ring receives clicks and is the Button's target graphic further down.
            ring.raycastTarget = true;
            var face = Img(a, "Face", BookArt.Circle, can ? NickDark : A(C("#b8a07c"), 0.7f));
            Stretch(face.rectTransform, Vector2.zero, Vector2.one, new Vector2(2, 2), new Vector2(-2, -2));
            var chev = T(a, glyph, 20, can ? NickLight : A(C("#efe3c4"), 0.9f), F.Head, TextAlignmentOptions.Center);
            Stretch(chev.rectTransform, Vector2.zero, Vector2.one, new Vector2(0, 2), Vector2.zero);
            // A disabled arrow stops here, with no dot and no Button.
            if (!can) return;

            // A new name that way: the arrow carries its dot.
            if (fresh) NewDot(a, 11, 2);

            var b = ring.gameObject.AddComponent<Button>();
            b.targetGraphic = ring;
            Tint(b);
            // The listener wraps click so the page-change action runs on press.
            b.onClick.AddListener(() => click());
        }
    }
}
