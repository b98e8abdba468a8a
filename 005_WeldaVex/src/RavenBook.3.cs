/*
 * Builds the outfit page of the raven book for whichever of the two ravens is selected, along with
 * the nickname card beside it. PageOutfits drives the layout. It resolves the chosen raven and
 * gates gear behind trust level 3 or tuning mode. It then draws a draggable preview through
 * OutfitStage, four slot circles and one catalog section per slot, and hands the right column to
 * NickBlock. The selected raven, nickname kind and nickname page live in shared static fields;
 * each click handler updates them and then calls Show(_tab, true) to rebuild the page from that
 * state.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace WeldaVex
{
    internal static partial class RavenBook
    {
        /// <summary>
        /// Rebuilds the whole page from static state. The left column holds the switcher, the
        /// preview window and the four slot circles; the right column holds the nickname card or
        /// fit panel, then one section per slot. It returns early with only a message when Choose
        /// finds no raven, and with only the lock text when gear is not yet open.
        /// </summary>
        private static void PageOutfits(ItemDrop.ItemData hugin, ItemDrop.ItemData munin)
        {
            var p = Player.m_localPlayer; bool m = _dressMunin;
            // Choose may change m to whichever raven is actually available; on failure the preview
            // stage is closed so no old render stays up.
            if (!Choose(ref m, hugin, munin))
            {
                OutfitStage.Close();
                var c = Column("Left", 56f, 40f, ColumnW, 10f);
                T(c, "Жодного ворона нема на плечі. Посади ворона (правий клік у сумці), щоб його вбрати.", 16f, InkSoft, F.Italic, TextAlignmentOptions.TopLeft);
                return;
            }

            // The resolved choice is stored so the next rebuild starts from it.
            _dressMunin = m; ItemDrop.ItemData it = m ? munin : hugin;
            // LeaveOutfits runs only when the dressed item changes; rebuilding the same raven's
            // page skips it.
            if (!ReferenceEquals(_dressed, it)) LeaveOutfits();
            _dressed = it;

            // Example: settled level 2 with tuning off leaves open false, so the frame shows the
            // refusal and the right column the lock text.
            bool open = Outfits.Tuning || Trust.SettledLevel(it) >= 3;

            var left = Rect("Left", _pages); At(left, 56f, 40f, ColumnW, 600f);
            var tab = Rect("Top", left); At(tab, 0f, 0f, ColumnW, 34f);
            HBox(tab, 6, TextAnchor.LowerLeft);
            // Switching ravens leaves the current outfit session first, then flips the stored
            // choice and rebuilds the tab.
            Switcher(tab, m, (w) => { LeaveOutfits(); _dressMunin = w; Show(_tab, true); }, false);
            Spring(tab);

            var frame = Rect("Window", left); At(frame, 74f, 99f, 352f, 352f);
            Img(frame, "Rim", BookArt.Porthole, Color.white);

            bool drawn = false;
            if (!open)
            {
                // Locked: the stage is closed and the frame shows the raven's line plus the level
                // note, inset 50 px on each side.
                OutfitStage.Close();
                var msg = T(frame, (m ? "«Тільки спробуй щось на мене натягнути. Без пальців лишишся.»" : "«Ще рано мене вбирати. Спершу доведи, що з тобою не соромно показатися на людях.»")
                    + "\n\n<size=70%>Спорядження відкриється на 3-му рівні довіри.</size>", 19f, C("#c8ae7a"), F.Italic, TextAlignmentOptions.Center);
                Stretch(msg.rectTransform, Vector2.zero, Vector2.one, new Vector2(50, 50), new Vector2(-50, -50));
            }
            else if (OutfitStage.Show(m, Trust.ShownLevel(m, it)))
            {
                // Reached only when OutfitStage.Show succeeds; drawn records this so the preview
                // buttons appear only over a live picture.
                drawn = true;
                var win = Rect("Mask", frame);
                // The 31 px inset puts the circular window inside the porthole rim; with
                // showMaskGraphic false the circle sprite only clips and is not drawn.
                Stretch(win, Vector2.zero, Vector2.one, new Vector2(31, 31), new Vector2(-31, -31));
                var hole = win.gameObject.AddComponent<Image>(); hole.sprite = BookArt.Circle;
                win.gameObject.AddComponent<Mask>().showMaskGraphic = false;
                var pic = Rect("Picture", win).gameObject.AddComponent<RawImage>();
                Stretch(pic.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
                // The stage's texture fills the window, and RavenBookDrag on it takes the mouse
                // drags that the hint below invites.
                pic.texture = OutfitStage.Texture;
                pic.gameObject.AddComponent<RavenBookDrag>();

                var spin = T(frame, "⟲ тягни мишею", 14f, C("#9ab0c4"), F.Body, TextAlignmentOptions.Bottom);
                Stretch(spin.rectTransform, Vector2.zero, new Vector2(1, 0), new Vector2(0, 33), new Vector2(0, 55));
            }

            // By these coordinates slot 0 sits at the top with its caption above, slot 1 left,
            // slot 2 right and slot 3 at the bottom.
            SlotCircle(left, m, it, 0, 206f, 12f, true);
            SlotCircle(left, m, it, 1, 10f, 236f, false);
            SlotCircle(left, m, it, 2, 402f, 236f, false);
            SlotCircle(left, m, it, 3, 206f, 440f, false);

            // Preview buttons need both a drawn preview and tab 4.
            if (drawn && _tab == 4) PreviewButtons(left);

            var right = Column("Right", 644f, 40f, ColumnW, 10f);
            // Tab 4 swaps the nickname card for the fit panel, which also needs tuning mode; on
            // tab 4 without tuning the column starts with the slot sections.
            if (_tab != 4) NickBlock(right, m, it);
            if (_tab == 4 && Outfits.Tuning) FitPanel(right, m, it);
            // Locked: only slot 0's title and the unlock note appear, with the sleeping remark
            // prefixed at trust level 0.
            if (!open)
            {
                T(right, Outfits.SlotTitles[0], 20, Ink, F.Head, TextAlignmentOptions.TopLeft);
                T(right, (Trust.Level(it) == 0 ? Plugin.RavenName(m) + " ще спить. " : "")
                    + "Спорядження відкриється на 3-му рівні довіри: тоді тут з'являться шапки, які він уже може носити, і ті, що відкриються далі.",
                    15, InkSoft, F.Italic, TextAlignmentOptions.TopLeft);
                return;
            }
            var ents = Outfits.Catalog();
            for (int s = 0; s < 4; s++)
            {
                int slot = s; bool things = s != 0;
                // Per slot, all holds every listed catalog entry and mine the ones shown as
                // usable; slots with no listed entries are skipped.
                var all = ents.FindAll(e => e.Slot == slot && Outfits.Listed(e));
                if (all.Count == 0) continue;
                // Slot 0 entries, and entries with no Gear or accepted by OwnHat, are usable when
                // IsOpen says so. Other entries count if tuning is on, the raven already wears
                // that prefab in the slot, or the player carries at least one.
                var mine = all.FindAll(e => !things || e.Gear == null || Outfits.OwnHat(e) ? Outfits.IsOpen(it, e) : (Outfits.Tuning || Outfits.Worn(it, e.Slot) == e.Prefab || Outfits.CountInBag(p, e) > 0));
                // Only slot 0 shows locked cells: entries not yet usable that have an unlock level
                // above zero and are not own hats.
                var lock_ = things ? new List<Outfits.Entry>() : all.FindAll(e => !mine.Contains(e) && Outfits.UnlockLevel(e) > 0 && !Outfits.OwnHat(e));
                // Slots 1 to 3 are dropped entirely when nothing is usable, so empty gear sections
                // never get a header.
                if (things && mine.Count == 0) continue;

                var head = Rect("Head", right); HBox(head, 6, TextAnchor.LowerLeft);
                T(head, Outfits.SlotTitles[s], 20f, Ink, F.Head, TextAlignmentOptions.TopLeft).textWrappingMode = TextWrappingModes.NoWrap;
                Spring(head);
                // The counter reads usable of listed, e.g. "4 із 11"; only slot 0 gets the tooltip
                // about what opens next.
                var n = T(head, mine.Count + " із " + all.Count, 14f, Brown, F.Body, TextAlignmentOptions.BottomRight);
                n.textWrappingMode = TextWrappingModes.NoWrap;
                if (!things) Tip(n.gameObject, () => OpensTip(slot));

                // Only slot 0 can get here, since other slots with nothing usable were skipped
                // above.
                if (mine.Count + lock_.Count == 0)
                {
                    T(right, "Поки нічого.", 14f, InkSoft, F.Italic, TextAlignmentOptions.TopLeft);
                    continue;
                }
                var row = Rect("Grid", right);
                var g = row.gameObject.AddComponent<GridLayoutGroup>();
                g.cellSize = new Vector2(78f, 78f); g.spacing = new Vector2(6, 6);
                // Six fixed columns of 78 px cells with 6 px gaps; usable cells come first, locked
                // ones after.
                g.constraint = GridLayoutGroup.Constraint.FixedColumnCount; g.constraintCount = 6;

                foreach (var e in mine) OutfitCell(row, e, it, m);
                foreach (var e in lock_) LockedCell(row, e);
            }

            // A pouch worn in slot 2 adds PouchRow after the sections.
            var ov = Outfits.Find(Outfits.WornOpen(it, 2));
            if (ov != null && RavenGear.IsPouch(ov.Prefab))
                PouchRow(right, m, it, ov);
        }

        /// <summary>
        /// Draws one worn-slot disc, 70 px across, inside an 88x96 column. With nameAbove the disc
        /// anchors to the column's bottom and the caption is top-aligned; otherwise the disc hangs
        /// from the top and the caption sits at the bottom. An occupied slot gets a gold ring, a
        /// dark fill, a tooltip and a click that takes the item off.
        /// </summary>
        private static void SlotCircle(RectTransform left, bool m, ItemDrop.ItemData it, int slot, float x, float y, bool nameAbove)
        {
            // on is null when nothing open is worn in the slot; that null gives the pale look and
            // skips the tooltip and click.
            var on = Outfits.Find(Outfits.WornOpen(it, slot));
            var col = Rect("Slot", left); At(col, x, y, 88f, 96f);

            const float R = 70f;
            var box = Rect("Circle", col);
            box.anchorMin = box.anchorMax = new Vector2(0.5f, nameAbove ? 0f : 1f);
            box.pivot = new Vector2(0.5f, nameAbove ? 0f : 1f);
            box.sizeDelta = new Vector2(R, R);
            box.anchoredPosition = Vector2.zero;

            // Drop shadow first, under everything, pushed a little off the disc
            // so it reads as a shadow.
            var shadow = Img(box, "Shade", BookArt.SoftDisc, new Color(0, 0, 0, 0.40f));
            // These offsets make the shadow 12 px wider and 12 px taller than the disc, with its
            // centre shifted 4 px down.
            Stretch(shadow.rectTransform, Vector2.zero, Vector2.one, new Vector2(-6, -10), new Vector2(6, 2));

            Img(box, "Ring", BookArt.Circle, on != null ? C("#a8843a") : new Color(0.227f, 0.141f, 0.078f, 0.5f));
            var inner = Img(box, "Fill", BookArt.Circle, on != null ? C("#3a2c1c") : C("#efe3c4"));
            // The 2 px inset leaves the Ring sprite showing as the outline.
            Stretch(inner.rectTransform, Vector2.zero, Vector2.one, new Vector2(2, 2), new Vector2(-2, -2));

            var icon = Outfits.IconOf(on);
            if (on != null && icon != null)
            {
                var art = Img(box, "Icon", icon, Color.white);
                Stretch(art.rectTransform, Vector2.zero, Vector2.one, new Vector2(12, 12), new Vector2(-12, -12));
                art.preserveAspect = true;
            }
            else
            {
                // Title text, if and only if the selected outfit has no usable icon.
                var name = T(box, on != null ? on.Name : "—", 14f, on != null ? Paper : Caption, F.Body, TextAlignmentOptions.Center);
                Stretch(name.rectTransform, Vector2.zero, Vector2.one, new Vector2(6, 6), new Vector2(-6, -6));
                // Auto-sizing between 10 and 14 keeps long names inside the disc.
                name.enableAutoSizing = true;
                name.fontSizeMin = 10; name.fontSizeMax = 14;
            }

            // Capitalises the first character of the slot's location word for the caption.
            var cap = T(col, Outfits.SlotWhere[slot].Substring(0, 1).ToUpper() + Outfits.SlotWhere[slot].Substring(1), 15f, Ink, F.Head,
                nameAbove ? TextAlignmentOptions.Top : TextAlignmentOptions.Bottom);
            Stretch(cap.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);

            if (on == null) return;
            int s = slot; bool pouch = RavenGear.IsPouch(on.Prefab);
            // For a pouch the tooltip also lists RavenPouch.Describe, or the word for empty when
            // that returns an empty string.
            Tip(box.gameObject, () => "<b>" + on.Name + "</b>"
                + (pouch ? "\n" + (RavenPouch.Describe(it).Length > 0 ? RavenPouch.Describe(it) : "порожня") : "")
                + "\nклік — зняти");
            Clickable(box.gameObject, () =>
            {
                // TakeOff returning null clears the slot's choice; any string is shown through
                // Tell instead. Either way the tab is rebuilt afterwards.
                string was = Outfits.TakeOff(Player.m_localPlayer, m, s);
                if (was == null) Outfits.Choose(m, s, null);
                else Tell(was);
                Show(_tab, true);
            });
        }

        /// <summary>
        /// Builds the nickname card: open nicks are split by kind into four lists, with a tab per
        /// kind, a 3x2 page of names between arrows, a page track and, for one's own raven, the
        /// rename price. Nothing is drawn when no nick is open.
        /// </summary>
        private static void NickBlock(Transform col, bool m, ItemDrop.ItemData it)
        {
            var have = Nicks.Open(it);
            if (have.Count == 0) return;

            var cur = Nicks.Current(it);
            var stranger = Trust.Stranger(it, Player.m_localPlayer);
            // who indexes the per-raven kind and page arrays: 0 when m is false, 1 when true.
            int who = m ? 1 : 0;
            // The four kinds each in their own list; the tab lists are what the
            // player sees, and what the arrows page through.
            var kinds = new List<Nicks.Nick>[4];
            for (int k = 0; k < 4; k++) kinds[k] = new List<Nicks.Nick>();
            // Each nick's K, cast to int, must lie in 0..3 to index kinds.
            foreach (var nk in have) kinds[(int)nk.K].Add(nk);

            int shown = _nickKind[who];
            // With no stored kind, or one that has emptied, it falls back to the current nick's
            // kind, then the first non-empty kind, and jumps to the page holding the current nick.
            // Example: the current nick at index 8 gives page 8 / 6 = 1.
            if (shown < 0 || kinds[shown].Count == 0)
            {
                shown = cur != null ? (int)cur.K : 0;
                if (kinds[shown].Count == 0)
                    for (int k = 0; k < 4; k++) if (kinds[k].Count > 0) { shown = k; break; }
                _nickKind[who] = shown;
                int idx = cur != null ? kinds[shown].IndexOf(cur) : -1;
                _nickPage[who] = idx >= 0 ? idx / 6 : 0;
            }

            var list = kinds[shown];
            // Ceiling division with at least one page: 13 names give (13 + 5) / 6 = 3 pages. The
            // stored page is then clamped so a shorter list cannot leave it past the end.
            int pages = Mathf.Max(1, (list.Count + 6 - 1) / 6);
            int page = _nickPage[who] = Mathf.Clamp(_nickPage[who], 0, pages - 1);

            var rows = Rect("NickCard", col);
            VBox(rows, 12, TextAnchor.UpperLeft, 16, 16, 12, 14);
            Box(rows, 8f, new Color(0, 0, 0, 0), BookArt.CardLine);

            var head = Rect("Head", rows); HBox(head, 6, TextAnchor.LowerLeft);
            T(head, "Прізвисько", 20f, Ink, F.Head, TextAlignmentOptions.TopLeft).textWrappingMode = TextWrappingModes.NoWrap;
            Spring(head);
            var nav = T(head, "стор. " + (page + 1) + " / " + pages + " · " + list.Count + " " + Memory.Plural(list.Count, "прізвисько", "прізвиська", "прізвиськ"), 13f, Brown, F.Body, TextAlignmentOptions.BottomRight);
            nav.textWrappingMode = TextWrappingModes.NoWrap;
            Tip(nav.gameObject, () => "<b><color=#E6C77C>Прізвиська</color></b>\n\nВсього відкрито: " + have.Count
                + ".\n\nПрості й за норовом ворон має одразу. Інші він заслужить сам — справами, які ви зробите разом. "
                + "Які саме — побачиш, коли заслужить.\n\nОбране прізвисько бачать інші гравці: над головою, у чаті й у розмовах воронів.");

            var tabs = Rect("Kinds", rows); HBox(tabs, 8, TextAnchor.MiddleLeft);
            for (int k = 0; k < 4; k++)
            {
                bool fresh = false;
                foreach (var nk in kinds[k]) if (Nicks.IsNew(it, nk)) { fresh = true; break; }
                NickKindTab(tabs, m, k, k == shown, kinds[k].Count, fresh);
            }
            // A baseline running out past the tabs.
            var line = Img(tabs, "Line", BookArt.Fade(false), A(Brown, 0.45f));
            Fixed(line.gameObject, -1, 2); line.gameObject.GetComponent<LayoutElement>().flexibleWidth = 1f;

            // The page: arrows at both sides, the names in a grid between them.
            var body = Rect("Body", rows); HBox(body, 10, TextAnchor.MiddleCenter);

            // The arrow callbacks capture page, so each step is relative to the page this rebuild
            // drew.
            NickArrow(body, "‹", page > 0, () => { _nickPage[who] = page - 1; Show(_tab, true); });

            var names = Rect("Names", body);
            // Height 91 fits two 42 px rows and a 7 px gap; the cell width takes the two 7 px
            // column gaps off PopupW before dividing by three.
            Fixed(names.gameObject, PopupW, 91f);
            var grid = names.gameObject.AddComponent<GridLayoutGroup>();
            grid.cellSize = new Vector2((PopupW - 14f) / 3f, 42f); grid.spacing = new Vector2(7, 7);
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            grid.constraintCount = 3;
            // At most six names per page, from page * 6 to the list's end.
            for (int i = page * 6; i < Mathf.Min(list.Count, (page + 1) * 6); i++)
                NickCell(names, list[i], ReferenceEquals(list[i], cur), Nicks.IsNew(it, list[i]), m, it, stranger);

            NickArrow(body, "›", page < pages - 1, () => { _nickPage[who] = page + 1; Show(_tab, true); });

            // Foot: the page track, indented by an arrow's width plus its gap,
            // and the kind's caption beside it.
            var foot = Rect("Foot", rows); HBox(foot, 14, TextAnchor.MiddleLeft, 44);
            var track = Rect("Track", foot); Fixed(track.gameObject, -1, 4); track.gameObject.GetComponent<LayoutElement>().flexibleWidth = 1f;
            var rail = Img(track, "Line", BookArt.RoundFine(2f, false), A(Brown, 0.2f));
            rail.type = Image.Type.Sliced; rail.pixelsPerUnitMultiplier = 4f;
            var fill = Img(track, "Fill", BookArt.RoundFine(2f, false), A(Brown, 0.7f));
            fill.type = Image.Type.Sliced; fill.pixelsPerUnitMultiplier = 4f;
            // The fill grows with the page: page 0 of 3 covers a third of the track, the last page
            // all of it.
            fill.rectTransform.anchorMax = new Vector2((page + 1f) / pages, 1);
            var kind = T(foot, NickCaption[shown], 13f, Brown, F.Italic, TextAlignmentOptions.MidlineRight);
            kind.textWrappingMode = TextWrappingModes.NoWrap;

            // Breathing room under the card.
            var breath = Rect("Gap", col); Fixed(breath.gameObject, -1, 8);

            // The rename price, only for one's own raven.
            if (!stranger)
            {
                // Parented to the card, so it shows inside it even though it is built after the
                // gap.
                var price = T(rows, RenameLine(it, m), 14f, Ink, F.Body, TextAlignmentOptions.Center);
                price.textWrappingMode = TextWrappingModes.NoWrap;
                Tip(price.gameObject, RenameRules);
                var who_ = it;
                // Live keeps refreshing the price text; Unity's null comparison makes the callback
                // do nothing once the label is destroyed.
                Live.Add(() => { if (price != null) price.text = RenameLine(who_, m); });
            }

        }

        /// <summary>
        /// Draws one 58x44 kind tab. The selected tab sits on the dark plate, and empty tabs fade
        /// to 45% through a CanvasGroup. Only non-empty, unselected tabs take clicks.
        /// </summary>
        private static void NickKindTab(Transform row, bool m, int k, bool on, int count, bool fresh)
        {
            var r = Rect("Kind" + k, row); Fixed(r.gameObject, 58, 44);
            bool empty = count == 0;
            // The chosen tab sits on the dark plate, the others on paper; empty
            // ones are drawn fainter.
            Box(r, 6, on ? NickDark : NickPaper, on ? NickRing : A(Brown, 0.5f), on ? 2f : 1f);
            if (empty) r.gameObject.AddComponent<CanvasGroup>().alpha = 0.45f;
            var col = empty ? C("#a49c90") : C(NickGem[k]);

            // A gem: a rounded square turned 45°, a darker edge behind the face
            // and a quiet highlight across the top
            var glow = Rect("Gem", r); glow.anchorMin = glow.anchorMax = new Vector2(.5f, .5f);
            glow.sizeDelta = new Vector2(15, 15); glow.anchoredPosition = new Vector2(0, 5);
            glow.localRotation = Quaternion.Euler(0, 0, 45);
            var edge = Img(glow, "Edge", BookArt.RoundFine(2f, false), Color.Lerp(col, Color.black, .45f));
            edge.type = Image.Type.Sliced; edge.pixelsPerUnitMultiplier = 4f;
            var face = Img(glow, "Face", BookArt.RoundFine(2f, false), col);
            face.type = Image.Type.Sliced; face.pixelsPerUnitMultiplier = 4f;
            Stretch(face.rectTransform, Vector2.zero, Vector2.one, new Vector2(1.5f, 1.5f), new Vector2(-1.5f, -1.5f));
            var shine = Img(glow, "Shine", BookArt.RoundFine(1f, false), new Color(1, 1, 1, .35f));
            shine.type = Image.Type.Sliced; shine.pixelsPerUnitMultiplier = 4f;
            Stretch(shine.rectTransform, new Vector2(0, .5f), new Vector2(.5f, 1), new Vector2(2.5f, 0), new Vector2(0, -2.5f));

            // One dot per step of the kind's rank, along the tab's foot.
            for (int i = 0; i <= k; i++)
            {
                var w = Img(r, "Dot", BookArt.Circle, on ? NickRing : A(Brown, .75f));
                w.rectTransform.anchorMin = w.rectTransform.anchorMax = new Vector2(0.5f, 0); w.rectTransform.sizeDelta = Vector2.one * 4;
                // Draws k + 1 dots 7 px apart and centred: for k = 3 they sit at -10.5, -3.5, 3.5
                // and 10.5.
                w.rectTransform.anchoredPosition = new Vector2((i - k / 2f) * 7f, 8f);
            }

            if (fresh && !empty) // a name of this kind he has not heard yet
            {
                var nu = Img(r, "New", BookArt.Circle, NickRing);
                // The marker is pinned 4 px in from the tab's top-right corner.
                nu.rectTransform.anchorMin = nu.rectTransform.anchorMax = nu.rectTransform.pivot = new Vector2(1, 1);
                nu.rectTransform.sizeDelta = Vector2.one * 7f; nu.rectTransform.anchoredPosition = new Vector2(-4, -4);
            }

            // The tooltip is attached even to empty and selected tabs.
            Tip(r.gameObject, () => NickKindTip(m, k, count));
            if (empty || on) return;
            // Choosing a kind resets that raven's page to the first.
            Clickable(r.gameObject, () => { _nickKind[m ? 1 : 0] = k; _nickPage[m ? 1 : 0] = 0; Show(_tab, true); });
        }

        /// <summary>
        /// Returns the tooltip for kind k: its coloured title, then either the count with its
        /// plural form and a description, or, when count is zero or less, a placeholder plus a
        /// remark in the raven's colour. When m is true the remark comes from huf, otherwise from
        /// none. k must be 0..3 to index the arrays.
        /// </summary>
        private static string NickKindTip(bool m, int k, int count)
        {
            string s = "<b><color=" + Nicks.Hex((Nicks.Kind)k) + ">" + NickKindTitle[k] + "</color></b> · ";
            if (count <= 0)
            {
                string[] none = { "«Без імені? Дивно. Зазвичай навіть я з якимось приходжу.»", "«Мою вдачу ще треба заслужити побачити. Я поки придивляюся до твоєї.»",
                    "«Віха? Спершу зроби щось, гідне запису. Я почекаю. Я терплячий.»", "«Легенди пишуть про героїв. Я поки пишу про те, як ти падаєш з даху.»" };
                string[] huf = { "«Імені нема. І не треба. Звик, що мене кличуть \"ей ти\".»", "«Норов? Покажу, коли розізлиш як слід. Тобто скоро.»",
                    "«Віху тобі? Зроби хоч щось, крім того, щоб гепатися на рівному місці.»", "«Легенда? З тобою? Не смішіть моє пір'я.»" };
                string[] nothing = { "Тут з'являться прості імена.", "Тут з'являться імена за його характер, хист і примху.",
                    "Тут з'являться імена за довгі спільні справи. Які саме — секрет, доки він їх не заслужить.", "Тут з'являться найрідкісніші імена. Які саме — секрет, і він довгий." };
                return s + "ще жодного\n\n" + nothing[k] + "\n\n<color=" + RavenHex(m) + ">" + Plugin.RavenName(m) + ":</color> <i>" + (m ? huf : none)[k] + "</i>";
            }
            string[] has = { "Імена, з якими ворон до тебе прийшов, і ті, що він заробив буденною працею поруч: дрова, ягоди, двері, каміння.",
                "Імена за його вдачею: характер, хист і примха. Яким він є, таким і зветься.",
                "Віхи довгої спільної дороги: боси, дні разом, сотні влучних ударів. За що саме — у підказці кожного імені.",
                "Подвиг або сотні годин разом. Такі імена скальди пам'ятають довше, ніж самих героїв." };
            return s + count + " " + Memory.Plural(count, "відкрите", "відкриті", "відкритих") + "\n\n" + has[k];
        }

        // A round page arrow: a ring with a dark face and the glyph on top.
        // When it cannot move it stays in place as a faint disc.
        private static void NickArrow(Transform row, string glyph, bool can, Action click)
        {
            // The 34 px width plus the body's 10 px gap makes the 44 px indent used by the foot.
            var box = Rect("Arrow", row); Fixed(box.gameObject, 34f, 34f);
            if (can)
            {
                var glow = Img(box, "Shadow", BookArt.SoftDisc, new Color(0, 0, 0, 0.30f));
                Stretch(glow.rectTransform, Vector2.zero, Vector2.one, new Vector2(-4, -7), new Vector2(4, 1));
            }
            var ring = Img(box, "Ring", BookArt.Circle, can ? NickRing : A(C("#b8a07c"), 0.7f));
            // The ring is the raycast and tint target of the button added below.
            ring.raycastTarget = true;
            var face = Img(box, "Face", BookArt.Circle, can ? NickDark : A(C("#b8a07c"), 0.7f));
            Stretch(face.rectTransform, Vector2.zero, Vector2.one, new Vector2(2, 2), new Vector2(-2, -2));
            var art = T(box, glyph, 20f, can ? NickLight : A(C("#efe3c4"), 0.9f), F.Head, TextAlignmentOptions.Center);
            Stretch(art.rectTransform, Vector2.zero, Vector2.one, new Vector2(0, 2), Vector2.zero);
            if (!can) return; // held visually, non-interactive
            var btn = ring.gameObject.AddComponent<Button>(); btn.targetGraphic = ring; Tint(btn);
            btn.onClick.AddListener(() => click());
        }
    }
}
