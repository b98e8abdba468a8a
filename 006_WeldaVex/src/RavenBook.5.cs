/*
 * Builds two parts of the raven book page: one circular equipment slot, and the nickname card
 * where names are browsed and a rename is confirmed. SlotCircle draws a slot with its icon or
 * name, a tooltip, and a click that takes the item off. NickBlock sorts owned names into four kind
 * buckets and keeps the open kind and page per m in _nickKind and _nickPage. It lays out tabs,
 * arrows, a 3×2 page of cells and a rename line, using NickKindTab, NickArrow and NickCell. A cell
 * click goes through Nicks.RenameBlock and then NickAsk, and every change redraws through
 * Show(_tab, keep: true).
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
        /// <summary>
        /// Places an 88-tall cell at x, y and draws the slot ring, its contents and the slot
        /// caption. nameAbove decides whether the ring hugs the bottom or the top of the cell, so
        /// the caption gets the other end.
        /// </summary>
        private static void SlotCircle(RectTransform left, bool m, ItemDrop.ItemData item, int slot, float x, float y, bool nameAbove)
        {
            // A null worn means the slot is empty. That choice drives the ring colours and the
            // dash text, and the early return below skips the tooltip and click for empty slots.
            var worn = Outfits.Find(Outfits.WornOpen(item, slot));
            var cell = Rect("Slot", left);
            At(cell, x, y, 88f, RowNext);
            var ring = Rect("Circle", cell);
            ring.anchorMin = ring.anchorMax = new Vector2(0.5f, nameAbove ? 0f : 1f);
            ring.pivot = new Vector2(0.5f, nameAbove ? 0f : 1f);
            ring.sizeDelta = new Vector2(ArcSpan, ArcSpan);
            ring.anchoredPosition = Vector2.zero;
            var shade = Img(ring, "Shade", BookArt.SoftDisc, new Color(0, 0, 0, 0.40f));
            // The offsets reach 10 below but only 2 above, so the soft disc shows mostly under the
            // ring as a drop shadow.
            Stretch(shade.rectTransform, Vector2.zero, Vector2.one, new Vector2(-6f, -10f), new Vector2(6f, 2f));
            Img(ring, "Ring", BookArt.Circle, worn != null ? C("#a8843a") : new Color(0.227f, 0.141f, 0.078f, 0.5f));
            var fill = Img(ring, "Fill", BookArt.Circle, worn != null ? C("#3a2c1c") : C("#efe3c4"));
            Stretch(fill.rectTransform, Vector2.zero, Vector2.one, new Vector2(2f, 2f), new Vector2(-2f, -2f));
            var icon = Outfits.IconOf(worn);
            // An icon is drawn only when both the item and its icon exist. Otherwise a text
            // fallback shows the worn item's name, or a dash for an empty slot.
            if (worn != null && icon != null)
            {
                var pic = Img(ring, "Icon", icon, Color.white);
                Stretch(pic.rectTransform, Vector2.zero, Vector2.one, new Vector2(12f, 12f), new Vector2(-12f, -12f));
                pic.preserveAspect = true;
            }
            else
            {
                var words = T(ring, worn != null ? worn.Name : "—", 14f, worn != null ? Paper : Caption, F.Body, TextAlignmentOptions.Center);
                Stretch(words.rectTransform, Vector2.zero, Vector2.one, new Vector2(6f, 6f), new Vector2(-6f, -6f));
                // Auto sizing from 10 to 14 lets long item names shrink to fit inside the ring
                // instead of overflowing it.
                words.enableAutoSizing = true;
                words.fontSizeMin = 10f; words.fontSizeMax = 14f;
            }
            var name = T(cell, Lang.UpperFirst(Outfits.SlotWhere[slot]), 15f, Ink, F.Head, nameAbove ? TextAlignmentOptions.Top : TextAlignmentOptions.Bottom);
            Stretch(name.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            if (worn == null) return;
            var s = slot;
            bool pouch = RavenGear.IsPouch(worn.Prefab);
            // The tooltip text is built each time it is shown. For pouch items it appends
            // RavenPouch.Describe(item), or the translated word for empty when Describe returns a
            // zero-length string.
            Tip(ring.gameObject, () => Lang.F("<b>{0}</b>{1}\nклік — зняти", worn.Name,
                pouch ? "\n" + (RavenPouch.Describe(item).Length > 0 ? RavenPouch.Describe(item) : Lang.T("порожня")) : ""));
            Clickable(ring.gameObject, () =>
            {
                // TakeOff returns null on success and a message otherwise. Only on success is the
                // slot choice cleared through Choose(m, s, null), and the book is redrawn with its
                // state kept in both cases.
                string blocked = Outfits.TakeOff(Player.m_localPlayer, m, s);
                if (blocked == null) Outfits.Choose(m, s, null);
                else Tell(blocked);
                Show(_tab, keep: true);
            });
        }

        // Naming UI: family tabs and a six-name page
        private static string[] NickKindTitle => Lang.Arr(NickKindTitleSrc);
        private static string[] NickCaption => Lang.Arr(NickCaptionSrc);
        /// <summary>
        /// Does nothing when the item owns no names. Otherwise it appends the nickname card and a
        /// gap to col.
        /// </summary>
        private static void NickBlock(Transform col, bool m, ItemDrop.ItemData item)
        {
            var owned = Nicks.Open(item);
            if (owned.Count == 0) return;
            var current = Nicks.Current(item);
            bool stranger = Trust.Stranger(item, Player.m_localPlayer);
            // mi turns m into 0 or 1, so each of the two values keeps its own open kind and page
            // across redraws.
            int mi = m ? 1 : 0;
            // Four buckets indexed by (int)n.K, so every kind value must fall in 0 to 3.
            var byKind = new List<Nicks.Nick>[4];
            for (int k = 0; k < 4; k++) byKind[k] = new List<Nicks.Nick>();
            foreach (var n in owned) byKind[(int)n.K].Add(n);
            // the kind that opens first: the raven's current family, or the first owned one
            if (_nickKind[mi] < 0 || byKind[_nickKind[mi]].Count == 0)
            {
                _nickKind[mi] = current != null ? (int)current.K : 0;
                // If the chosen bucket is empty, the first non-empty kind is taken. One must
                // exist, because owned.Count > 0 was checked above.
                if (byKind[_nickKind[mi]].Count == 0)
                    for (int k = 0; k < 4; k++)
                        if (byKind[k].Count > 0) { _nickKind[mi] = k; break; }
                int i = current != null ? byKind[_nickKind[mi]].IndexOf(current) : -1;
                _nickPage[mi] = i >= 0 ? i / 6 : 0;
            }
            var list = byKind[_nickKind[mi]];
            // The page count is the ceiling of count / 6 and at least 1. For 13 names it is (13 +
            // 5) / 6 = 3. The clamp then writes back a valid page in case the list shrank since
            // the last draw.
            int pages = Mathf.Max(1, (list.Count + 5) / 6);
            int page = _nickPage[mi] = Mathf.Clamp(_nickPage[mi], 0, pages - 1);

            var card = Rect("NickCard", col);
            VBox(card, 12f, TextAnchor.UpperLeft, 16, 16, 12, 14);
            Box(card, 8f, new Color(0, 0, 0, 0), BookArt.CardLine, 1f);
            var head = Rect("Head", card);
            HBox(head, 6f, TextAnchor.LowerLeft, 0, 0, 0, 0);
            T(head, Lang.T("Прізвисько"), 20f, Ink, F.Head, TextAlignmentOptions.TopLeft).textWrappingMode = TextWrappingModes.NoWrap;
            if (Nicks.HasNew(item)) NewDotInline(head);
            Spring(head);
            var count = T(head, Lang.F("стор. {0} / {1} · {2}", page + 1, pages, Lang.N(list.Count, "прізвисько|прізвиська|прізвиськ")), 13f, Brown, F.Body, TextAlignmentOptions.BottomRight);
            count.textWrappingMode = TextWrappingModes.NoWrap;
            // This tooltip reports owned.Count, which counts names across all kinds, not just the
            // open tab.
            Tip(count.gameObject, () => Lang.F("<b><color={0}>Прізвиська</color></b>\n\nВсього відкрито: {1}.\n\nПрості й за норовом ворон має одразу. Інші він заслужить сам — справами, які ви зробите разом. Які саме — побачиш, коли заслужить.\n\nОбране прізвисько бачать інші гравці: над головою, у чаті й у розмовах воронів.",
                GoldHex, owned.Count));
            // one doorway per family
            var kinds = Rect("Kinds", card);
            HBox(kinds, 8f, TextAnchor.MiddleLeft, 0, 0, 0, 0);
            for (int k = 0; k < 4; k++)
            {
                // A tab gets the new-dot when any name in its bucket is still new according to
                // Nicks.IsNew.
                bool fresh = false;
                foreach (var n in byKind[k])
                    if (Nicks.IsNew(item, n)) { fresh = true; break; }
                NickKindTab(kinds, m, k, k == _nickKind[mi], byKind[k].Count, fresh);
            }
            var divider = Img(kinds, "Line", BookArt.Fade(false), A(Brown, 0.45f));
            Fixed(divider.gameObject, -1f, 2f);
            // The divider takes all the width left after the four 58-wide tabs.
            divider.gameObject.GetComponent<LayoutElement>().flexibleWidth = 1f;

            var body = Rect("Body", card);
            HBox(body, 10f, TextAnchor.MiddleCenter, 0, 0, 0, 0);
            // Three columns of (380 − 14) / 3 ≈ 122 plus two gaps of 7 fill exactly the 380 width
            // given to Names below.
            const float grid = 380f;
            // the arrows mark fresh names on the pages before and after this one
            int pickedIndex = list.FindIndex(x => Nicks.IsNew(item, x));
            bool pickedPast = pickedIndex >= 0 && pickedIndex < page * 6;
            // The lambda captures this draw's page value. A click stores page − 1 and rebuilds the
            // whole page.
            NickArrow(body, "‹", page > 0, () => { _nickPage[mi] = page - 1; Show(_tab, keep: true); }, pickedPast);
            var names = Rect("Names", body);
            Fixed(names.gameObject, grid, RowNext - 5f);
            var grids = names.gameObject.AddComponent<GridLayoutGroup>();
            grids.cellSize = new Vector2((grid - 14f) / 3f, 42f);
            grids.spacing = new Vector2(7f, 7f);
            grids.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            grids.constraintCount = 3;
            // Shows indices page × 6 up to but not including min(count, (page + 1) × 6), so the
            // last page may hold fewer than six cells.
            for (int i = page * 6; i < Mathf.Min(list.Count, (page + 1) * 6); i++)
                NickCell(names, list[i], ReferenceEquals(list[i], current), Nicks.IsNew(item, list[i]), m, item, stranger);
            // The right arrow gets a dot if the last new name sits beyond this page, at index
            // (page + 1) × 6 or higher.
            bool pickedFuture = list.FindLastIndex(x => Nicks.IsNew(item, x)) >= (page + 1) * 6;
            NickArrow(body, "›", page < pages - 1, () => { _nickPage[mi] = page + 1; Show(_tab, keep: true); }, pickedFuture);
            // the page track and the caption of the open family
            var foot = Rect("Foot", card);
            HBox(foot, 14f, TextAnchor.MiddleLeft, 44, 0, 0, 0);
            var track = Rect("Track", foot);
            Fixed(track.gameObject, -1f, 4f);
            track.gameObject.GetComponent<LayoutElement>().flexibleWidth = 1f;
            var rail = Img(track, "Line", BookArt.RoundFine(2f, false), A(Brown, 0.20f));
            rail.type = Image.Type.Sliced; rail.pixelsPerUnitMultiplier = 4f;
            var seen = Img(track, "Fill", BookArt.RoundFine(2f, false), A(Brown, 0.70f));
            seen.type = Image.Type.Sliced; seen.pixelsPerUnitMultiplier = 4f;
            // The fill spans (page + 1) / pages of the track. Page 0 of 3 fills a third, and the
            // last page fills all of it.
            seen.rectTransform.anchorMax = new Vector2((page + 1f) / pages, 1f);
            var hint = T(foot, NickCaption[_nickKind[mi]], 13f, Brown, F.Italic, TextAlignmentOptions.MidlineRight);
            hint.textWrappingMode = TextWrappingModes.NoWrap;
            // Rename pricing is shown only for the player's own raven. The Live callback rewrites
            // the line from RenameLine each time Live runs it, and skips the update once the label
            // object is destroyed, because Unity's null check treats destroyed objects as null.
            if (!stranger)
            {
                var price = T(card, RenameLine(item, m), 14f, Ink, F.Body, TextAlignmentOptions.Center);
                price.textWrappingMode = TextWrappingModes.NoWrap;
                Tip(price.gameObject, RenameRules);
                var inspected = item;
                Live.Add(() => { if (price != null) price.text = RenameLine(inspected, m); });
            }
            // breathing room before what follows
            var spacer = Rect("Gap", col);
            // The gap is added to col, not to the card, so it separates the card from whatever col
            // holds next.
            Fixed(spacer.gameObject, -1f, 8f);
        }
        // one family tab: a gem in the family's colour and one dot per rank
        private static void NickKindTab(Transform row, bool m, int k, bool on, int count, bool fresh)
        {
            var cell = Rect("Kind" + k, row);
            Fixed(cell.gameObject, 58f, 44f);
            bool none = count == 0;
            Box(cell, 6f, on ? NickDark : NickPaper, on ? NickRing : A(Brown, 0.5f), on ? 2f : 1f);
            if (none) cell.gameObject.AddComponent<CanvasGroup>().alpha = 0.45f;
            var seen = none ? C("#a49c90") : C(NickGem[k]);
            var gem = Rect("Gem", cell);
            gem.anchorMin = gem.anchorMax = new Vector2(0.5f, 0.5f);
            gem.sizeDelta = new Vector2(15f, 15f);
            gem.anchoredPosition = new Vector2(0f, 5f);
            // Rotating the square by 45° turns it into a diamond. The rim is the gem colour moved
            // 45% toward black, the face is inset by 1.5, and the shine covers the upper-left
            // quarter.
            gem.localRotation = Quaternion.Euler(0, 0, 45f);
            var rim = Img(gem, "Edge", BookArt.RoundFine(2f, false), Color.Lerp(seen, Color.black, 0.45f));
            rim.type = Image.Type.Sliced; rim.pixelsPerUnitMultiplier = 4f;
            var bird = Img(gem, "Face", BookArt.RoundFine(2f, false), seen);
            bird.type = Image.Type.Sliced; bird.pixelsPerUnitMultiplier = 4f;
            Stretch(bird.rectTransform, Vector2.zero, Vector2.one, new Vector2(1.5f, 1.5f), new Vector2(-1.5f, -1.5f));
            var lift = Img(gem, "Shine", BookArt.RoundFine(1f, false), new Color(1f, 1f, 1f, 0.35f));
            lift.type = Image.Type.Sliced; lift.pixelsPerUnitMultiplier = 4f;
            Stretch(lift.rectTransform, new Vector2(0f, 0.5f), new Vector2(0.5f, 1f), new Vector2(2.5f, 0f), new Vector2(0f, -2.5f));
            for (int d = 0; d <= k; d++)
            {
                var dot = Img(cell, "Dot", BookArt.Circle, on ? NickRing : A(Brown, 0.75f));
                dot.rectTransform.anchorMin = dot.rectTransform.anchorMax = new Vector2(0.5f, 0f);
                dot.rectTransform.sizeDelta = new Vector2(4f, 4f);
                // The dots are centred on the tab. For k = 2, d = 0, 1, 2 gives x = −7, 0 and 7.
                dot.rectTransform.anchoredPosition = new Vector2((d - k / 2f) * 7f, 8f);
            }
            if (fresh && !none) NewDot(cell, 11f, 4f);
            Tip(cell.gameObject, () => NickKindTip(m, k, count));
            if (none || on) return;
            // Choosing a kind always reopens that kind at its first page.
            Clickable(cell.gameObject, () => { _nickKind[m ? 1 : 0] = k; _nickPage[m ? 1 : 0] = 0; Show(_tab, keep: true); });
        }
        /// <summary>
        /// Builds the tab tooltip: a heading in the kind's colour with its title, then either the
        /// owned count with a description of the kind, or a none-yet note, a placeholder line, and
        /// one of four quips picked by k from the set that m selects.
        /// </summary>
        private static string NickKindTip(bool m, int k, int count)
        {
            string head = "<b><color=" + Nicks.Hex((Nicks.Kind)k) + ">" + NickKindTitle[k] + "</color></b> · ";
            if (count > 0)
            {
                string[] lore =
                {
                    Lang.T("Імена, з якими ворон до тебе прийшов, і ті, що він заробив буденною працею поруч: дрова, ягоди, двері, каміння."),
                    Lang.T("Імена за його вдачею: характер, хист і примха. Яким він є, таким і зветься."),
                    Lang.T("Віхи довгої спільної дороги: боси, дні разом, сотні влучних ударів. За що саме — у підказці кожного імені."),
                    Lang.T("Подвиг або сотні годин разом. Такі імена скальди пам'ятають довше, ніж самих героїв.")
                };
                return head + Lang.N(count, "") + "\n\n" + lore[k];
            }
            string[] huginSays =
            {
                Lang.T("«Без імені? Дивно. Зазвичай навіть я з якимось приходжу.»"),
                Lang.T("«Мою вдачу ще треба заслужити побачити. Я поки придивляюся до твоєї.»"),
                Lang.T("«Віха? Спершу зроби щось, гідне запису. Я почекаю. Я терплячий.»"),
                Lang.T("«Легенди пишуть про героїв. Я поки пишу про те, як ти падаєш з даху.»")
            };
            string[] muninSays =
            {
                Lang.T("«Імені нема. І не треба. Звик, що мене кличуть \"ей ти\".»"),
                Lang.T("«Норов? Покажу, коли розізлиш як слід. Тобто скоро.»"),
                Lang.T("«Віху тобі? Зроби хоч щось, крім того, щоб гепатися на рівному місці.»"),
                Lang.T("«Легенда? З тобою? Не смішіть моє пір'я.»")
            };
            string[] quiet =
            {
                Lang.T("Тут з'являться прості імена."),
                Lang.T("Тут з'являться імена за його характер, хист і примху."),
                Lang.T("Тут з'являться імена за довгі спільні справи. Які саме — секрет, доки він їх не заслужить."),
                Lang.T("Тут з'являться найрідкісніші імена. Які саме — секрет, і він довгий.")
            };
            return Lang.F("{0}ще жодного\n\n{1}\n\n<color={2}>{3}:</color> <i>{4}</i>", head, quiet[k], RavenHex(m), Plugin.RavenName(m), m ? muninSays[k] : huginSays[k]);
        }
        private static void NickArrow(Transform row, string glyph, bool can, Action click, bool fresh)
        {
            // Builds a 34×34 round arrow. When can is false it is drawn faded with no shadow,
            // new-dot or button, so it cannot be clicked.
            var pick = Rect("Arrow", row);
            Fixed(pick.gameObject, 34f, 34f);
            if (can)
            {
                var bed = Img(pick, "Shadow", BookArt.SoftDisc, new Color(0f, 0f, 0f, 0.30f));
                Stretch(bed.rectTransform, Vector2.zero, Vector2.one, new Vector2(-4f, -7f), new Vector2(4f, 1f));
            }
            var rim = Img(pick, "Ring", BookArt.Circle, can ? NickRing : A(C("#b8a07c"), 0.7f));
            // The Button sits on the rim image with raycastTarget enabled, so the whole circle
            // receives clicks.
            rim.raycastTarget = true;
            var skin = Img(pick, "Face", BookArt.Circle, can ? NickDark : A(C("#b8a07c"), 0.7f));
            Stretch(skin.rectTransform, Vector2.zero, Vector2.one, new Vector2(2f, 2f), new Vector2(-2f, -2f));
            // the glyph nudged to sit optically centered
            var sign = T(pick, glyph, 20f, can ? NickLight : A(C("#efe3c4"), 0.9f), F.Head, TextAlignmentOptions.Center);
            // A 2-unit bottom inset lifts the glyph to look centred in the circle.
            Stretch(sign.rectTransform, Vector2.zero, Vector2.one, new Vector2(0f, 2f), Vector2.zero);
            if (!can) return;
            if (fresh) NewDot(pick, 11f, 2f);
            var grabber = rim.gameObject.AddComponent<Button>();
            grabber.targetGraphic = rim;
            Tint(grabber);
            grabber.onClick.AddListener(() => click());
        }
        private static void NickCell(Transform grid, Nicks.Nick n, bool chosen, bool fresh, bool m, ItemDrop.ItemData item, bool stranger)
        {
            var cell = Rect("Nick_" + n.Id, grid);
            var seen = C(Nicks.PaperHex(n.K));
            Box(cell, 6f, chosen ? NickDark : NickPaper, chosen ? NickRing : A(Brown, 0.5f), chosen ? 2f : 1f);
            // earned and legendary names, and the chosen one, take the heading font
            var name = T(cell, n.Name, 16f, chosen ? NickLight : seen, n.K >= Nicks.Kind.Deed || chosen ? F.Head : F.Body, TextAlignmentOptions.Center);
            Stretch(name.rectTransform, Vector2.zero, Vector2.one, new Vector2(6f, 2f), new Vector2(-6f, -2f));
            name.textWrappingMode = TextWrappingModes.NoWrap;
            name.enableAutoSizing = true; name.fontSizeMin = 11f; name.fontSizeMax = 16f;
            if (fresh) NewDot(cell, 11f, -3f);
            // The hover effect gets the cell's Image as fill and a child named Line as outline.
            // The ?. leaves Line null if Box created no such child.
            var lift = cell.gameObject.AddComponent<NickHover>();
            lift.Fill = cell.GetComponent<Image>();
            lift.Line = cell.Find("Line")?.GetComponent<Image>();
            lift.FillOn = chosen ? NickDark : new Color(NickPaper.r, NickPaper.g, NickPaper.b, 0.18f);
            lift.LineOn = NickRing;
            Tip(cell.gameObject, () => NickTip(n, chosen, stranger, m, item));
            // The current name and every name on another player's raven only show a tooltip.
            if (chosen || stranger) return;
            ClickArea(cell.gameObject, () => // a blocked rename says why; otherwise it asks first
            {
                string blocked = Nicks.RenameBlock(Player.m_localPlayer, item, m);
                if (blocked != null) { Tell(blocked); return; }
                NickAsk(cell, n, m, item);
            });
        }
        // asks before renaming, saying what the new name costs
        private static void NickAsk(RectTransform cell, Nicks.Nick n, bool m, ItemDrop.ItemData item)
        {
            ClosePopup();
            HideTip();
            if (_root == null) return;
            var current = Nicks.Current(item);
            bool free = Nicks.FreeRename(item);
            int cost = free ? 0 : Nicks.RenameCost(item);
            string who = m ? Lang.T("Муніна") : Lang.T("Хугіна");
            var c = OpenCard("NickAsk", Lang.T("Ім'я"), 440f, true, false);
            var inside = c.Paper;
            var says = T(inside, Lang.F("Назвати {0} «<color={1}>{2}</color>»?", who, Nicks.PaperHex(n.K), n.Name),
                21f, PInk, F.Head, TextAlignmentOptions.TopLeft);
            says.textWrappingMode = TextWrappingModes.Normal;
            // There are three cases: free, a trust loss with the percent shown as the literal 20,
            // or no loss. In the last case Trust.Full and Trust.Need pick the reason shown.
            string falls = free
                ? Lang.F("<color={0}>★ Безкоштовно</color> — без втрати довіри й без очікування.\nПісля неї наступне нове ім'я коштуватиме довіри (ще одну безкоштовну дасть лише заслужене золоте чи легендарне прізвисько).", "#2f5a2a")
                : cost > 0
                    ? Lang.F("<color={0}>Довіра −{1}</color> ({2}% шкали до наступного рівня). Рівень не впаде.", BadHex, cost, 20)
                    : Lang.F("<color={0}>Довіра не зменшиться</color> — {1}", "#2f5a2a",
                        Trust.Full(item) ? Lang.T("шкала повна й чекає ритуалу.") :
                        Trust.Need(item) <= 0f ? Lang.T("рівень уже найвищий.") :
                        Lang.T("на шкалі довіри зараз нічого забрати."));
            T(inside, falls, 15f, PInk, F.Body, TextAlignmentOptions.TopLeft);
            T(inside, free ? Lang.T("Очікування після неї не почнеться: якщо передумаєш, знову зміниш одразу, але вже з утратою довіри.")
                : Lang.F("Наступне нове ім'я — лише через {0} ігрові доби.", 3),
                15f, PInk, F.Body, TextAlignmentOptions.TopLeft);
            T(inside, Lang.F("Нове ім'я бачитимуть інші гравці: над головою ворона, у чаті й у розмовах воронів.{0}",
                current != null ? Lang.F(" «{0}» лишиться у списку — до нього можна повернутись за тими ж правилами.", current.Name) : ""), 14f, PSoft, F.Italic, TextAlignmentOptions.TopLeft);
            // Nicks.Choose returns null or a message to show. The page is redrawn either way.
            Action say = () =>
            {
                ClosePopup();
                string blocked = Nicks.Choose(Player.m_localPlayer, item, m, n.Id);
                if (blocked != null) Tell(blocked);
                Show(_tab, keep: true);
            };
            AskButton(c.Foot, Lang.T("Ні"), false, ClosePopup);
            // The yes label mentions the trust loss only when cost is positive.
            AskButton(c.Foot, cost > 0 ? Lang.F("Так, довіра −{0}", cost) : Lang.T("Так"), true, say);
            // The same action is stored in _nickYes as well as on the yes button.
            _nickYes = say;
            PlaceCard(c, cell);
        }
        // the yes/no buttons of the card
        private static void AskButton(Transform row, string caption, bool main, Action click)
            => CardButton(row, caption, main, click, "ᚱ", true);
        /// <summary>
        /// Tooltip text is name, kind, reason and action. It falls back to a plain-name sentence
        /// when Why is null, and adds the prefix for earned reasons only when Earned is set.
        /// </summary>
        private static string NickTip(Nicks.Nick n, bool chosen, bool stranger, bool m, ItemDrop.ItemData item)
        {
            string why = n.Why != null ? (n.Earned != null ? Lang.T("За що: ") : "") + n.Why
                                       : Lang.T("Просте ім'я, з яким ворон до тебе прийшов.");
            string act;
            if (chosen) act = Lang.T("Зараз його так звуть.");
            else if (stranger) act = Lang.T("Чужий ворон: ім'я йому дав власник.");
            else
            {
                string blocked = Nicks.RenameBlock(Player.m_localPlayer, item, m);
                int cost = Nicks.RenameCost(item);
                // The checks run in order: a block reason in red, then a free rename, then a trust
                // cost, then the no-loss wording. The same RenameBlock is checked again at click
                // time.
                act = blocked != null ? "<color=#FF6B6B>" + blocked + "</color>"
                    : Nicks.FreeRename(item) ? Lang.F("Клік — назвати так. <color={0}>Безкоштовно.</color> Перед зміною спитає.", OkHex)
                    : cost > 0 ? Lang.F("Клік — назвати так: <color=#FF6B6B>довіра −{0}</color>, далі нове ім'я лише через {1} доби. Перед зміною спитає.", cost, 3)
                    : Lang.F("Клік — назвати так. Довіра не зменшиться (шкала повна або найвищий рівень), але далі нове ім'я лише через {0} доби. Перед зміною спитає.", 3);
            }
            return "<b><color=" + Nicks.Hex(n.K) + ">" + n.Name + "</color></b> · " + Nicks.KindName(n.K)
                 + "\n\n" + why + "\n\n" + act;
        }
        /// <summary>
        /// The order matters: a free rename shows even when the raven is away or a wait is running.
        /// Being away outranks the countdown, and the countdown outranks the cost.
        /// </summary>
        private static string RenameLine(ItemDrop.ItemData item, bool m)
        {
            if (Nicks.FreeRename(item))
                return Lang.F("<color={0}>★ Нове ім'я зараз безкоштовне</color>", "#2f5a2a");
            if (Trust.Away(item)) return Lang.F("<color={0}>Нове ім'я — коли ворон повернеться</color>", MutedHex);
            float wait = Nicks.RenameWait(item);
            if (wait > 0f) return Lang.F("<color={0}>Нове ім'я — через {1}</color>", MutedHex, Nicks.WaitText(wait));
            int cost = Nicks.RenameCost(item);
            return cost <= 0
                ? Lang.F("Нове ім'я: без втрати довіри · далі раз на {0} доби", 3)
                : Lang.F("Нове ім'я: <color={0}>довіра −{1}</color> · далі раз на {2} доби", BadHex, cost, 3);
        }
        /// <summary>
        /// Format slots 0 to 5 receive the gold colour, the 20 percent, the 3 days, the OK colour,
        /// and the Deed and Legend kind colours, in that order.
        /// </summary>
        private static string RenameRules() => Lang.F(
            "<b><color={0}>Зміна імені</color></b>\n\n" +
            "Ворон звикає до свого імені. Нове ім'я забирає <color=#FF6B6B>{1}% шкали довіри</color> до наступного рівня (рівень не падає), а наступне можна дати лише через {2} ігрові доби.\n\n" +
            "<color={3}>Безкоштовно</color> — без втрати довіри і без очікування:\n" +
            "• перший вибір імені;\n" +
            "• один раз після того, як ворон заслужить <color={4}>золоте</color> чи <color={5}>легендарне</color> прізвисько. Кілька заслужених поспіль дають лише одну безкоштовну зміну.\n\n" +
            "Коли шкала довіри повна (чекає ритуалу) чи рівень найвищий, довіра не зменшується — лишається тільки очікування.",
            GoldHex, 20, 3,
            OkHex, Nicks.Hex(Nicks.Kind.Deed), Nicks.Hex(Nicks.Kind.Legend));
    }
}
