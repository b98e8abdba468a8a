/*
 * Builds the raven book's nickname card, its confirmation popup and tooltips, plus the back-pouch
 * row and one fixed tooltip text. NickBlock sorts the item's opened nicknames into four kinds,
 * picks a kind tab and a page of six names, and lays out the header, kind tabs, paged grid,
 * progress track and rename price. Each tab, arrow and name cell is given a click action that
 * writes _nickKind or _nickPage (index 1 when m is true, else 0) and then rebuilds through
 * Show(_tab, reset: true), so the chosen tab and page must live in those arrays to survive the
 * rebuild. A name click goes through Nicks.RenameBlock, then NickAsk's popup, then Nicks.Choose.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace WeldaVex
{
    internal static partial class RavenBook
    {
        private static void NickBlock(Transform col, bool m, ItemDrop.ItemData item)
        {
            // An item with no opened nicknames gets no card at all, not even the trailing gap.
            List<Nicks.Nick> opened = Nicks.Open(item);
            if (opened.Count == 0) return;
            Nicks.Nick current = Nicks.Current(item);
            bool stranger = Trust.Stranger(item, Player.m_localPlayer);
            int w = m ? 1 : 0;
            // Four buckets indexed by (int)n.K, so every nickname kind must cast to 0..3 or the
            // Add below throws.
            var byKind = new[] { new List<Nicks.Nick>(), new List<Nicks.Nick>(), new List<Nicks.Nick>(),
                                 new List<Nicks.Nick>() };
            foreach (var n in opened) byKind[(int)n.K].Add(n);
            int kind = _nickKind[w];
            // The stored tab is kept only while it still has names; otherwise it is re-chosen and
            // the page is recomputed once.
            if (kind < 0 || byKind[kind].Count == 0)
            {
                // Falls back to the current nickname's kind, then to the first non-empty kind.
                // Because opened is non-empty, the loop always finds one.
                kind = current != null ? (int)current.K : 0;
                if (byKind[kind].Count == 0)
                    for (int k = 0; k < 4; k++) { if (byKind[k].Count > 0) { kind = k; break; } }
                _nickKind[w] = kind;
                int at = current != null ? byKind[kind].IndexOf(current) : -1;
                // Opens on the page that holds the current name, e.g. index 8 gives page 8 / 6 =
                // 1, the second page.
                _nickPage[w] = at >= 0 ? at / 6 : 0;
            }
            var list = byKind[kind];
            // Ceiling of Count / 6 with a floor of one page, e.g. 13 names give (13 + 5) / 6 = 3
            // pages.
            int pages = Mathf.Max(1, (list.Count + 6 - 1) / 6);
            // The stored page is clamped and written back, so a page left over from a longer list
            // cannot point past the end.
            int page = _nickPage[w] = Mathf.Clamp(_nickPage[w], 0, pages - 1);

            var card = Rect("NickCard", col);
            VBox(card, 12, TextAnchor.UpperLeft, 16, 16, 12, 14);
            Box(card, 8, new Color(0, 0, 0, 0), BookArt.CardLine);

            var head = Rect("Head", card);
            HBox(head, 6, TextAnchor.LowerLeft);
            T(head, Lang.T("Прізвисько"), 20, Ink, F.Head, TextAlignmentOptions.TopLeft).textWrappingMode = TextWrappingModes.NoWrap;
            if (Nicks.HasNew(item)) NewDotInline(head);
            Spring(head);
            // The label is one-based: page index 1 of 3 shows as 2 / 3, followed by the count of
            // names in the shown kind.
            var pageLabel = T(head, Lang.F("стор. {0} / {1} · {2}", page + 1, pages, Lang.N(list.Count,
                "прізвисько|прізвиська|прізвиськ")),
                13, Brown, F.Body, TextAlignmentOptions.BottomRight);
            pageLabel.textWrappingMode = TextWrappingModes.NoWrap;
            // The tooltip counts all opened names across every kind, not just the shown tab.
            Tip(pageLabel.gameObject, () => Lang.F(
                "<b><color={0}>Прізвиська</color></b>\n\n"
                + "Всього відкрито: {1}.\n\n"
                + "Прості й за норовом ворон має одразу. Інші він заслужить сам — "
                + "справами, які ви зробите разом. Які саме — побачиш, коли заслужить.\n\n"
                + "Обране прізвисько бачать інші гравці: над головою, у чаті "
                + "й у розмовах воронів.", GoldHex, (object)opened.Count));

            var kinds = Rect("Kinds", card);
            HBox(kinds, 8, TextAnchor.MiddleLeft);
            for (int k = 0; k < 4; k++)
            {
                bool fresh = false;
                // A tab gets the new marker if any name of that kind is new; the scan stops at the
                // first one.
                foreach (var n in byKind[k]) if (Nicks.IsNew(item, n)) { fresh = true; break; }
                NickKindTab(kinds, m, k, k == kind, byKind[k].Count, fresh);
            }
            // The line after the tabs takes all remaining row width through flexibleWidth.
            var line = Img(kinds, "Line", BookArt.Fade(false), A(Brown, 0.45f));
            Fixed(line.gameObject, -1, 2);
            line.gameObject.GetComponent<LayoutElement>().flexibleWidth = 1;

            var body = Rect("Body", card);
            HBox(body, 10, TextAnchor.MiddleCenter);

            // Width of three 122-wide columns with two 7-pixel gaps: 366 + 14 = 380.
            float namesWide = 3 * 122 + 2 * 7;
            // Despite its name this holds the index of the first new name in the list, or -1.
            var newerKind = list.FindIndex(n => Nicks.IsNew(item, n));
            // The back arrow gets a new marker only when that first new name sits on an earlier
            // page, i.e. below page * 6.
            bool newerBack = newerKind >= 0 && newerKind < page * 6;
            // The click captures the page drawn now, so it always moves one page back from this
            // render.
            NickArrow(body, "‹", page > 0, () => { _nickPage[w] = page - 1; Show(_tab, reset: true); }, newerBack);
            var names = Rect("Names", body);
            // Two rows of 42 with one 7-pixel gap give 91, so a page holds at most 3 × 2 = 6
            // cells.
            Fixed(names.gameObject, namesWide, 2 * 42 + 7);
            var grid = names.gameObject.AddComponent<GridLayoutGroup>();
            // (380 − 14) / 3 = 122, which keeps the cells matching namesWide exactly.
            grid.cellSize = new Vector2((namesWide - 14) / 3f, 42);
            grid.spacing = new Vector2(7, 7);
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            grid.constraintCount = 3;
            // Slice bounds for this page, e.g. page 2 of 13 names draws indices 12 to 12 only.
            int from = page * 6, to = Mathf.Min(list.Count, (page + 1) * 6);
            for (int i = from; i < to; i++)
                NickCell(names, list[i], list[i] == current, Nicks.IsNew(item, list[i]), m, item, stranger);
            // The forward arrow is marked when the last new name lies at or beyond the next page's
            // first index.
            bool newerFwd = list.FindLastIndex(n => Nicks.IsNew(item, n)) >= (page + 1) * 6;
            NickArrow(body, "›", page < pages - 1, () => { _nickPage[w] = page + 1; Show(_tab, reset: true); }, newerFwd);

            var foot = Rect("Foot", card);
            HBox(foot, 14, TextAnchor.MiddleLeft, 44, 0, 0, 0);
            var track = Rect("Track", foot);
            Fixed(track.gameObject, -1, 4);
            track.gameObject.GetComponent<LayoutElement>().flexibleWidth = 1;
            var trk = Img(track, "Line", BookArt.RoundFine(2, false), A(Brown, 0.2f));
            trk.type = Image.Type.Sliced; trk.pixelsPerUnitMultiplier = 4f;
            var fil = Img(track, "Fill", BookArt.RoundFine(2, false), A(Brown, 0.7f));
            fil.type = Image.Type.Sliced; fil.pixelsPerUnitMultiplier = 4f;
            // The fill width is the page fraction, e.g. the second page of three stretches to 2 /
            // 3 of the track.
            fil.rectTransform.anchorMax = new Vector2((page + 1f) / pages, 1f);
            var tag = T(foot, NickCaption[kind], 13, Brown, F.Italic, TextAlignmentOptions.MidlineRight);
            tag.textWrappingMode = TextWrappingModes.NoWrap;
            // The rename price only shows for the player's own raven, matching NickCell, which
            // gives strangers no click.
            if (!stranger)
            {
                var price = T(card, RenameLine(item, m), 14, Ink, F.Body, TextAlignmentOptions.Center);
                price.textWrappingMode = TextWrappingModes.NoWrap;
                Tip(price.gameObject, RenameRules);
                ItemDrop.ItemData it = item;
                // The closure re-reads RenameLine on each Live tick so waits and costs stay
                // current; the null check covers a label that was destroyed by a rebuild.
                Live.Add(() => { if (price != null) price.text = RenameLine(it, m); });
            }
            var gap = Rect("Gap", col);
            Fixed(gap.gameObject, -1, 8);
        }

        /// <summary>
        /// Draws one kind tab: a square tilted 45 degrees as a gem, k + 1 dots under it, an
        /// optional new marker, and a click only for tabs that are neither empty nor already
        /// active.
        /// </summary>
        private static void NickKindTab(Transform row, bool m, int k, bool on, int count, bool fresh)
        {
            var cell = Rect("Kind" + k, row);
            Fixed(cell.gameObject, 58, 44);
            bool empty = count == 0;
            Box(cell, 6, on ? NickDark : NickPaper, on ? NickRing : A(Brown, 0.5f), on ? 2 : 1);
            // Empty tabs are dimmed as a whole through a CanvasGroup rather than by recolouring
            // each piece.
            if (empty) cell.gameObject.AddComponent<CanvasGroup>().alpha = 0.45f;
            Color stripe = empty ? C("#a49c90") : C(NickGem[k]);

            var heart = Rect("Gem", cell);
            heart.anchorMin = heart.anchorMax = new Vector2(0.5f, 0.5f);
            heart.sizeDelta = new Vector2(15, 15);
            heart.anchoredPosition = new Vector2(0, 5);
            heart.localRotation = Quaternion.Euler(0, 0, 45);
            var hBody = Img(heart, "Edge", BookArt.RoundFine(2, false), Color.Lerp(stripe, Color.black, 0.45f));
            hBody.type = Image.Type.Sliced; hBody.pixelsPerUnitMultiplier = 4f;
            var hFace = Img(heart, "Face", BookArt.RoundFine(2, false), stripe);
            hFace.type = Image.Type.Sliced; hFace.pixelsPerUnitMultiplier = 4f;
            // The face is inset 1.5 pixels per side so the darker edge image shows as a rim.
            Stretch(hFace.rectTransform, Vector2.zero, Vector2.one, new Vector2(1.5f, 1.5f), new Vector2(-1.5f, -1.5f));
            var shineDot = Img(heart, "Shine", BookArt.RoundFine(1, false), new Color(1, 1, 1, AppearTime));
            shineDot.type = Image.Type.Sliced; shineDot.pixelsPerUnitMultiplier = 4f;
            Stretch(shineDot.rectTransform, new Vector2(0, 0.5f), new Vector2(0.5f, 1), new Vector2(2.5f, 0), new Vector2(0, -2.5f));
            for (int i = 0; i <= k; i++)
            {
                var dot = Img(cell, "Dot", BookArt.Circle, on ? NickRing : A(Brown, 0.75f));
                dot.rectTransform.anchorMin = dot.rectTransform.anchorMax = new Vector2(0.5f, 0);
                dot.rectTransform.sizeDelta = new Vector2(4, 4);
                // Dots are centred on the tab, e.g. k = 2 gives x = −7, 0, 7 and k = 3 gives
                // −10.5, −3.5, 3.5, 10.5.
                dot.rectTransform.anchoredPosition = new Vector2((i - k / 2f) * 7, 8);
            }
            // Empty tabs never show the new marker even if fresh is passed.
            if (fresh && !empty) NewDot(cell, 11, 4);
            Tip(cell.gameObject, () => NickKindTip(m, k, count));
            if (empty || on) return;
            // Switching kind always starts at page 0, which avoids the index lookup in NickBlock
            // since the new kind is non-empty.
            Clickable(cell.gameObject, () => { _nickKind[m ? 1 : 0] = k; _nickPage[m ? 1 : 0] = 0; Show(_tab, reset: true); });
        }

        /// <summary>
        /// Tooltip for a kind tab: a coloured title, then either the count and an explanation of
        /// that kind, or, when the kind is empty, a placeholder plus a quoted line whose set is
        /// chosen by m.
        /// </summary>
        private static string NickKindTip(bool m, int k, int count)
        {
            string head = "<b><color=" + Nicks.Hex((Nicks.Kind)k) + ">" + NickKindTitle[k] + "</color></b> · ";
            if (count > 0)
            {
                string[] explain =
                {
                    Lang.T("Імена, з якими ворон до тебе прийшов, і ті, що він заробив буденною працею поруч: "
                    + "дрова, ягоди, двері, каміння."),
                    Lang.T("Імена за його вдачею: характер, хист і примха. Яким він є, таким і зветься."),
                    Lang.T("Віхи довгої спільної дороги: боси, дні разом, сотні влучних ударів. "
                    + "За що саме — у підказці кожного імені."),
                    Lang.T("Подвиг або сотні годин разом. Такі імена скальди пам'ятають довше, ніж самих героїв.")
                };
                // explain, hide, hideRaven and nothing are all indexed by k, so each must keep
                // four entries in kind order.
                return head + Lang.N(count, "") + "\n\n" + explain[k];
            }
            string[] hide =
            {
                Lang.T("«Без імені? Дивно. Зазвичай навіть я з якимось приходжу.»"),
                Lang.T("«Мою вдачу ще треба заслужити побачити. Я поки придивляюся до твоєї.»"),
                Lang.T("«Віха? Спершу зроби щось, гідне запису. Я почекаю. Я терплячий.»"),
                Lang.T("«Легенди пишуть про героїв. Я поки пишу про те, як ти падаєш з даху.»"),
            };
            string[] hideRaven =
            {
                Lang.T("«Імені нема. І не треба. Звик, що мене кличуть \"ей ти\".»"),
                Lang.T("«Норов? Покажу, коли розізлиш як слід. Тобто скоро.»"),
                Lang.T("«Віху тобі? Зроби хоч щось, крім того, щоб гепатися на рівному місці.»"),
                Lang.T("«Легенда? З тобою? Не смішіть моє пір'я.»"),
            };
            string[] nothing =
            {
                Lang.T("Тут з'являться прості імена."),
                Lang.T("Тут з'являться імена за його характер, хист і примху."),
                Lang.T("Тут з'являться імена за довгі спільні справи. Які саме — секрет, доки він їх не заслужить."),
                Lang.T("Тут з'являться найрідкісніші імена. Які саме — секрет, і він довгий."),
            };
            // For an empty kind the speaker colour and name come from RavenHex(m) and
            // Plugin.RavenName(m), and the quote comes from hideRaven when m is true, else from
            // hide.
            return Lang.F("{0}ще жодного\n\n{1}\n\n<color={2}>{3}:</color> <i>{4}</i>",
                head, nothing[k],
                RavenHex(m), Plugin.RavenName(m), m ? hideRaven[k] : hide[k]);
        }

        /// <summary>
        /// Round page arrow; when can is false it is drawn greyed, with no shadow, new marker or
        /// Button, so it ignores clicks.
        /// </summary>
        private static void NickArrow(Transform row, string glyph,
            bool can, System.Action click, bool fresh)
        {
            var arrow = Rect("Arrow", row);
            Fixed(arrow.gameObject, 34, 34);
            if (can)
            {
                var shade = Img(arrow, "Shadow", BookArt.SoftDisc, new Color(0, 0, 0, 0.3f));
                Stretch(shade.rectTransform, Vector2.zero, Vector2.one, new Vector2(-4, -7), new Vector2(4, 1));
            }
            var ring = Img(arrow, "Ring", BookArt.Circle, can ? NickRing
                : A(C("#b8a07c"), 0.7f));
            // The ring is the raycast target and the Button's target graphic, so it takes the
            // clicks and shows the tint.
            ring.raycastTarget = true;
            var face = Img(arrow, "Face", BookArt.Circle, can ? NickDark
                : A(C("#b8a07c"), 0.7f));
            Stretch(face.rectTransform, Vector2.zero, Vector2.one, new Vector2(2, 2), new Vector2(-2, -2));
            var label = T(arrow, glyph, 20, can ? NickLight : A(C("#efe3c4"), 0.9f),
                F.Head, TextAlignmentOptions.Center);
            Stretch(label.rectTransform, Vector2.zero, Vector2.one, new Vector2(0, 2), Vector2.zero);
            if (!can) return;
            if (fresh) NewDot(arrow, 11, 2);
            var button = ring.gameObject.AddComponent<Button>();
            button.targetGraphic = ring;
            Tint(button);
            button.onClick.AddListener(() => click());
        }

        /// <summary>
        /// One name cell in the grid. The chosen name is drawn dark with a thicker ring, and Deed
        /// kinds and above, or the chosen name, use the heading font.
        /// </summary>
        private static void NickCell(Transform grid, Nicks.Nick n, bool chosen, bool fresh,
            bool m, ItemDrop.ItemData item, bool stranger)
        {
            var cell = Rect("Nick_" + n.Id, grid);
            Color paper = C(Nicks.PaperHex(n.K));
            Box(cell, 6, chosen ? NickDark : NickPaper,
                chosen ? NickRing : A(Brown, 0.5f), chosen ? 2 : 1);
            var label = T(cell, n.Name, 16, chosen ? NickLight : paper,
                n.K >= Nicks.Kind.Deed || chosen ? F.Head : F.Italic, TextAlignmentOptions.Center);
            Stretch(label.rectTransform, Vector2.zero, Vector2.one, new Vector2(6, 2), new Vector2(-6, -2));
            label.textWrappingMode = TextWrappingModes.NoWrap;
            // Auto-sizing lets long names shrink from 16 down to 11 points instead of wrapping.
            label.enableAutoSizing = true; label.fontSizeMin = 11; label.fontSizeMax = 16;
            if (fresh) NewDot(cell, 11, -3);
            Tip(cell.gameObject, () => NickTip(n, chosen, stranger, m, item));
            // The current name and any name on a stranger's raven stay passive and only show a
            // tooltip.
            if (chosen || stranger) return;
            Clickable(cell.gameObject, () =>
            {
                // обидва правила пояснює сама підказка до кліку
                string blocked = Nicks.RenameBlock(Player.m_localPlayer, item, m);
                // RenameBlock is checked again at click time, so a block that began after the grid
                // was drawn still stops the popup.
                if (blocked != null) { Tell(blocked); return; }
                NickAsk(cell, n, m, item);
            });
        }

        /// <summary>
        /// Confirmation popup for a rename. It shows the price from the same free, cost and trust
        /// checks as the tooltip and runs Nicks.Choose only when the player accepts.
        /// </summary>
        private static void NickAsk(RectTransform cell, Nicks.Nick n, bool m, ItemDrop.ItemData item)
        {
            // Any open popup and tooltip are closed first; with no book root there is nothing to
            // attach the card to.
            ClosePopup(); HideTip();
            if (_root == null) return;
            Nicks.Nick current = Nicks.Current(item);
            bool free = Nicks.FreeRename(item);
            // A free rename forces the cost to 0, so the Yes button below drops the trust figure.
            int cost = free ? 0 : Nicks.RenameCost(item);
            string raven = m ? Lang.T("Муніна") : Lang.T("Хугіна");
            var card = OpenCard("NickAsk", Lang.T("Ім'я"), 440, anchorTop: true);
            var col = card.Paper;
                var lead = T(col, Lang.F("Назвати {0} «<color={1}>{2}</color>»?",
                    raven, Nicks.PaperHex(n.K), n.Name),
                    21, PInk, F.Head, TextAlignmentOptions.TopLeft);
                lead.textWrappingMode = TextWrappingModes.Normal;
                // Three cases: free; a trust cost; or no cost, where the reason is picked in order
                // full trust bar, top level (Need <= 0), else nothing to take.
                string low = free
                    ? Lang.F("<color={0}>★ Безкоштовно</color> — без втрати довіри й без очікування.\n"
                        + "Після неї наступне нове ім'я коштуватиме довіри (ще одну безкоштовну "
                        + "дасть лише заслужене золоте чи легендарне прізвисько).", "#2f5a2a")
                    : cost > 0
                        ? Lang.F("<color={0}>Довіра −{1}</color> ({2}% шкали до наступного рівня). Рівень не впаде.",
                            BadHex, cost, 20)
                        : Lang.F("<color={0}>Довіра не зменшиться</color> — {1}", "#2f5a2a",
                            Trust.Full(item) ? Lang.T("шкала повна й чекає ритуалу.")
                            : Trust.Need(item) <= 0 ? Lang.T("рівень уже найвищий.")
                            : Lang.T("на шкалі довіри зараз нічого забрати."));
                var price = T(col, low, 15, PInk, F.Body, TextAlignmentOptions.TopLeft);
                T(col, free
                    ? Lang.T("Очікування після неї не почнеться: якщо передумаєш, знову зміниш одразу, але "
                        + "вже з утратою довіри.")
                    : Lang.F("Наступне нове ім'я — лише через {0} ігрові доби.", 3),
                    15, PInk, F.Body, TextAlignmentOptions.TopLeft);
                T(col, Lang.F("Нове ім'я бачитимуть інші гравці: над головою ворона, у чаті й у розмовах воронів.{0}",
                    current != null ? Lang.F(" «{0}» лишиться у списку — до нього "
                        + "можна повернутись за тими ж правилами.", current.Name) : ""),
                    14, PSoft, F.Italic, TextAlignmentOptions.TopLeft);
                System.Action confirm = () =>
                {
                    ClosePopup();
                    // A non-null result from Choose is an error to report; the book is rebuilt
                    // either way to show the new state.
                    string err = Nicks.Choose(Player.m_localPlayer, item, m, n.Id);
                    if (err != null) Tell(err);
                    Show(_tab, reset: true);
                };
                AskButton(card.Foot, Lang.T("Ні"), false, ClosePopup);
                AskButton(card.Foot, cost > 0 ? Lang.F("Так, довіра −{0}", cost) : Lang.T("Так"),
                    true, confirm);
                // Keeps the same confirm action as the Yes button in _nickYes.
                _nickYes = confirm;
            PlaceCard(card, cell, false);
        }

        private static void AskButton(Transform row, string caption, bool main, System.Action click)
        {
            CardButton(row, caption, main, click, "ᚱ", true);
        }

        // підказка по слову: яким воно є і що трапиться з довір'єм.
        private static string NickTip(Nicks.Nick n, bool chosen, bool stranger,
            bool m, ItemDrop.ItemData item)
        {
            // The "for what" prefix only appears when Earned is set; a name with no Why falls back
            // to the plain-name text.
            string why = n.Why != null
                ? ((n.Earned != null ? Lang.T("За що: ") : "") + n.Why)
                : Lang.T("Просте ім'я, з яким ворон до тебе прийшов.");
            string fact;
            // Priority: current name, then stranger, then a rename block in red, then free, then a
            // trust cost, then a rename with no trust loss.
            if (chosen) fact = Lang.T("Зараз його так звуть.");
            else if (stranger) fact = Lang.T("Чужий ворон: ім'я йому дав власник.");
            else
            {
                string blocked = Nicks.RenameBlock(Player.m_localPlayer, item, m);
                int cost = Nicks.RenameCost(item);
                fact = blocked != null ? "<color=#FF6B6B>" + blocked + "</color>"
                    : Nicks.FreeRename(item) ? Lang.F("Клік — назвати так. <color={0}>Безкоштовно.</color> "
                        + "Перед зміною спитає.", OkHex)
                    : cost > 0
                        ? Lang.F("Клік — назвати так: <color=#FF6B6B>довіра −{0}</color>, далі нове ім'я лише через {1} "
                            + "доби. Перед зміною спитає.", cost, 3)
                        : Lang.F("Клік — назвати так. Довіра не зменшиться (шкала повна або найвищий рівень), "
                            + "але далі нове ім'я лише через {0} доби. Перед зміною спитає.", 3);
            }
            return "<b><color=" + Nicks.Hex(n.K) + ">" + n.Name + "</color></b> · " + Nicks.KindName(n.K)
                + "\n\n" + why + "\n\n" + fact;
        }

        // підпис: яким буде наступне ім'я і чого воно коштуватиме.
        private static string RenameLine(ItemDrop.ItemData item, bool m)
        {
            // Checked in order: free, raven away, remaining wait, then cost, so a running wait
            // hides the cost until it ends.
            if (Nicks.FreeRename(item))
                return Lang.F("<color={0}>★ Нове ім'я зараз безкоштовне</color>", "#2f5a2a");
            if (Trust.Away(item))
                return Lang.F("<color={0}>Нове ім'я — коли ворон повернеться</color>", MutedHex);
            float wait = Nicks.RenameWait(item);
            if (wait > 0) return Lang.F("<color={0}>Нове ім'я — через {1}</color>",
                MutedHex, Nicks.WaitText(wait));
            int cost = Nicks.RenameCost(item);
            return cost > 0
                ? Lang.F("Нове ім'я: <color={0}>довіра −{1}</color> · далі раз на {2} доби",
                    BadHex, cost, 3)
                : Lang.F("Нове ім'я: без втрати довіри · далі раз на {0} доби", 3);
        }

        // правила зміни імен
        private static string RenameRules()
        {
            // Format slots: 0 title colour, 1 percent of the trust bar, 2 days of waiting, 3 free
            // colour, 4 and 5 the Deed and Legend kind colours.
            return Lang.F("<b><color={0}>Зміна імені</color></b>\n\n"
                + "Ворон звикає до свого імені. Нове ім'я забирає <color=#FF6B6B>{1}% шкали довіри</color> до наступного "
                + "рівня (рівень не падає), а наступне можна дати лише через {2} ігрові доби.\n\n"
                + "<color={3}>Безкоштовно</color> — без втрати довіри і без очікування:\n"
                + "• перший вибір імені;\n"
                + "• один раз після того, як ворон заслужить <color={4}>золоте</color> чи <color={5}>легендарне</color> "
                + "прізвисько. Кілька заслужених поспіль дають лише одну безкоштовну зміну.\n\n"
                + "Коли шкала довіри повна (чекає ритуалу) чи рівень найвищий, довіра не зменшується — лишається "
                + "тільки очікування.",
                GoldHex, Mathf.RoundToInt(20), 3, OkHex, Nicks.Hex(Nicks.Kind.Deed), Nicks.Hex(Nicks.Kind.Legend));
        }

        // ---- торба на спині ------------------------------------------
        private static void PouchRow(Transform col, bool m, ItemDrop.ItemData item, Outfits.Entry pouch)
        {
            // Back-pouch row: icon, title, a capacity line with the current contents, and a button
            // that opens the pouch.
            var row = Rect("Pouch", col);
            HBox(row, 12, TextAnchor.MiddleLeft, 10, 10, 8, 8);
            Box(row, 8, BookArt.Card, BookArt.CardLine);
            var icon = Rect("Icon", row);
            Fixed(icon.gameObject, 44, 44);
            Box(icon, 6, new Color(0, 0, 0, 0), C("#a8843a"), 1.5f);
            var sprite = Outfits.IconOf(pouch);
            // Without an icon sprite the framed slot stays empty.
            if (sprite != null)
            {
                var pic = Img(icon, "Pic", sprite, Color.white);
                pic.preserveAspect = true;
                Stretch(pic.rectTransform, Vector2.zero, Vector2.one, new Vector2(5, 5), new Vector2(-5, -5));
            }
            var labels = Rect("Words", row);
            VBox(labels, 0, TextAnchor.MiddleLeft);
            labels.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1;
            T(labels, Lang.T("Торба на спині"), 18, Ink, F.Head, TextAlignmentOptions.TopLeft);
            string now = RavenPouch.Describe(item);
            // An empty Describe result is shown as the empty-pouch wording instead of a blank
            // "now" phrase.
            T(labels, Lang.F("1 клітинка · до {0} шматків їжі · {1}", 5,
                now.Length > 0 ? Lang.F("зараз {0}", now) : Lang.T("порожня")),
                14, Brown, F.Body, TextAlignmentOptions.TopLeft);
            var open = DarkButton(row, Lang.T("Торба"), () =>
            {
                // Open returns an error text or null; only an error is reported.
                string err = RavenPouch.Open(Player.m_localPlayer, m);
                if (err != null) Tell(err);
            });
            Tip(open.gameObject, () => Lang.F("Відкрити торбу поруч із сумкою: поклади їжу (до {0} шматків). "
                + "Голодний ворон поїсть із неї сам.", 5));
        }

        /// <summary>
        /// Fixed tooltip text that takes no item or raven state.
        /// </summary>
        private static string OpensTip()
        {
            return Lang.T("<b>Що відкриється</b>\n\nЩо ще він згодиться вдягти — загадка. "
                        + "Довіра й Одін відкривають нове: у кожного ворона свій набір.");
        }
    }
}
