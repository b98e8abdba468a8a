/*
 * Builds the mail and rune pages of the raven book UI: a lined letter field, a parcel slot,
 * sending, and grids of rune, gold-rune and bind cells with their tooltips and click popups. The
 * mail builders keep their state in shared static fields. `_mText` holds the letter text,
 * `_mField` the live input and `_mCount` the counter, and `MailSend` reads these back when a
 * letter is sent. The rune page first refreshes and reads `RuneBook` data, then lays out one
 * column. Cell helpers attach lazy tooltips and click handlers. The click popups end by calling
 * `Show(_tab, true)`, so the page is rebuilt from fresh data.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WeldaVex
{
    internal static partial class RavenBook
    {
        /// <summary>
        /// Builds a ruled, multi-line letter field under `paper`, followed by a row showing the
        /// parchment supply and a character counter. Typed text is passed through `Post.Clean` and
        /// saved in `_mText`, so it persists between rebuilds of the page.
        /// </summary>
        private static void MailText(RectTransform paper, Player p)
        {
            int Rows = 8;
            RectTransform word = Rect("Field", paper);
            // The height fits all eight ruled rows plus 10 units of slack; a width of -1 is passed
            // for the width.
            Fixed(word.gameObject, -1f, Rows * MailRuleH + 10f);
            // A fully transparent image gives the field a graphic, which is later set as the input
            // field's `targetGraphic`.
            word.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0f);

            // A thin vertical margin line, 1.5 units wide, pinned to the left edge over the full
            // height.
            Image margin = Img(word, "Margin", null, C("#c89069"));
            margin.rectTransform.anchorMin = Vector2.zero;
            margin.rectTransform.anchorMax = new Vector2(0f, 1f);
            margin.rectTransform.pivot = new Vector2(0f, 0.5f);
            margin.rectTransform.sizeDelta = new Vector2(1.5f, 0f);
            margin.rectTransform.anchoredPosition = Vector2.zero;

            RectTransform area = Rect("Area", word);
            // The text area is inset 30 units from the left and 2 from the top and right. The
            // rules below start at the same 30-unit offset, so text and lines share a left edge.
            Stretch(area, Vector2.zero, Vector2.one, new Vector2(30f, 0f), new Vector2(-2f, -2f));
            // Clips typed text to the area so overflow doesn't draw outside the paper.
            area.gameObject.AddComponent<RectMask2D>();

            TMP_Text body = T(area, "", MailTextSize, PInk, F.Italic, TextAlignmentOptions.TopLeft);
            // Rich text is off, so characters such as angle brackets typed by the player show
            // literally; the input field is set the same way below.
            body.richText = false;
            Stretch(body.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            TMP_Text placeholder = T(area, Lang.T("Напиши кілька слів…"), MailTextSize,
                A(PSoft, 0.75f), F.Italic, TextAlignmentOptions.TopLeft);
            Stretch(placeholder.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);

            // `Clear` is the first line's ascent in layout units. It falls back to 15.2 when the
            // font or its point size is unusable.
            float Clear = 15.2f;
            if (body.font != null && body.font.faceInfo.pointSize > 0f)
            {
                // `Scratch` scales font units to the display size. For example, with a scale of
                // 0.02 and an ascent line of 760, `Clear` becomes 15.2.
                float Scratch = MailTextSize / body.font.faceInfo.pointSize;
                float LineH = body.font.faceInfo.lineHeight * Scratch;
                Clear = body.font.faceInfo.ascentLine * Scratch;
                // Converts the gap between the natural line height and 28 into TMP `lineSpacing`
                // by dividing by 0.19. For example, a `LineH` of 24.2 gives 3.8 / 0.19 = 20. Text
                // and placeholder get the same spacing so they stay aligned.
                body.lineSpacing = placeholder.lineSpacing = (28f - LineH) / 0.19f;
            }

            // Draws one horizontal rule per row, anchored to the top edge and stretched from the
            // 30-unit margin to the right edge.
            for (int l = 0; l < Rows; l++)
            {
                Image rule = Img(word, "Rule", null, PRule);
                RectTransform rr = rule.rectTransform;
                rr.anchorMin = new Vector2(0f, 1f); rr.anchorMax = new Vector2(1f, 1f);
                rr.pivot = new Vector2(0.5f, 0.5f);
                rr.offsetMin = new Vector2(30f, 0f); rr.offsetMax = Vector2.zero;
                rr.sizeDelta = new Vector2(rr.sizeDelta.x, 1.2f);
                // The vertical offset is 2 (top inset) + `Clear` (ascent) + 6 + `l` × `MailRuleH`,
                // placing each rule just under a text line. With `Clear` 15.2, the first rule sits
                // at -23.2 and each later rule sits `MailRuleH` lower.
                rr.anchoredPosition = new Vector2(rr.anchoredPosition.x, -(2f + Clear + 6f + l * MailRuleH));
            }

            // The input field is added after its viewport, text and placeholder children exist, so
            // it can be wired to them directly.
            TMP_InputField board = word.gameObject.AddComponent<TMP_InputField>();
            board.textViewport = area;
            board.textComponent = body;
            board.placeholder = placeholder;
            board.targetGraphic = word.GetComponent<Image>();
            board.transition = Selectable.Transition.None;
            board.lineType = TMP_InputField.LineType.MultiLineNewline;
            board.characterLimit = 300;
            board.richText = false;
            board.customCaretColor = true;
            board.caretColor = PInk;
            board.caretWidth = 2;
            board.selectionColor = new Color(0.66f, 0.52f, 0.23f, 0.35f);
            // Navigation mode None stops arrow keys or a gamepad from moving focus out of the
            // field while the player is typing.
            Navigation none = board.navigation; none.mode = Navigation.Mode.None; board.navigation = none;
            // The saved text is restored before the listener is attached, so this assignment does
            // not run the cleaning handler.
            board.text = _mText;
            board.onValueChanged.AddListener((string s) =>
            {
                // `Post.Clean` receives the field's font. When it changes the text, the cleaned
                // text is written back without notification, which avoids re-entering this
                // handler, and the caret is moved to the end.
                string kept = Post.Clean(s, body.font);
                if (kept != s) { board.SetTextWithoutNotify(kept); board.MoveTextEnd(false); }
                _mText = kept;
                // The counter label is created later in this method, so the handler checks it for
                // null.
                if (_mCount != null) _mCount.text = kept.Length + " / " + 300;
            });
            // Stored so that `MailSend` can read the live text instead of the cached copy.
            _mField = board;
            RectTransform slot = Rect("Under", paper);
            HBox(slot, 8f, TextAnchor.MiddleLeft, 0, 0, 0, 0);
            // Shows the parchment count when the player has letters, otherwise a warning with
            // `RavenItem.LetterPrice`.
            int sheets = Post.Letters(p);
            T(slot, sheets > 0 ? Lang.F("Пергаменту в сумці: <b><color=#2a1c10>{0}</color></b>", sheets)
                                : Lang.F("<color=#8E1E1E>Нема пергаменту</color> — Хальдор продає по {0} монет.", RavenItem.LetterPrice),
              15f, PSoft, F.Body, TextAlignmentOptions.TopLeft);
            Spring(slot);
            // The counter starts from the restored text's length and uses the same 300 limit as
            // `characterLimit`.
            _mCount = T(slot, _mText.Length + " / " + 300, 15f,
                PSoft, F.Body, TextAlignmentOptions.MidlineRight);
            _mCount.textWrappingMode = TextWrappingModes.NoWrap;
        }

        /// <summary>
        /// Builds the parcel row: a 68-unit icon cell, the item name and limits, and a button that
        /// opens the parcel picker. Its look depends on whether `Post.ParcelOf` returns an item.
        /// </summary>
        private static void MailParcel(RectTransform paper, Player p)
        {
            ItemDrop.ItemData gift = Post.ParcelOf(p);
            RectTransform row = Rect("Parcel", paper);
            HBox(row, 14f, TextAnchor.MiddleLeft, 0, 0, 6, 6);

            RectTransform copy = Rect("Cell", row);
            Fixed(copy.gameObject, 68f, 68f);
            // A filled slot gets the gold outline at width 2; an empty slot gets the plain edge at
            // width 1.5.
            Box(copy, 6f, new Color(1f, 1f, 1f, 0.25f), gift != null ? PGoldLine : PEdge,
                gift != null ? 2f : 1.5f);
            Sprite icon = null;
            // Any exception while getting or smoothing the icon is swallowed, and the cell falls
            // back to a rune glyph.
            try { icon = gift != null ? BookArt.Smooth(gift.GetIcon()) : null; } catch { icon = null; }
            if (icon != null)
            {
                Image ico = Img(copy, "Icon", icon, Color.white);
                ico.preserveAspect = true;
                Stretch(ico.rectTransform, Vector2.zero, Vector2.one, new Vector2(7f, 7f), new Vector2(-7f, -7f));
            }
            else
            {
                TMP_Text rune = T(copy, "ᛒ", RowPerks, A(PSoft, 0.5f),
                    F.Rune, TextAlignmentOptions.Center);
                Stretch(rune.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            }

            RectTransform words = Rect("Words", row);
            VBox(words, 2f, TextAnchor.MiddleLeft, 0, 0, 0, 0);
            words.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            T(words, gift != null ? Post.NameOf(gift) : Lang.T("Порожньо"),
              21f, gift != null ? PInk : PSoft, F.Head, TextAlignmentOptions.TopLeft);
            // The coin cap is `MaxWeight` / 0.01, floored. The 0.001 added before flooring stops
            // float error from dropping a whole unit; for example, 1.5 gives 150 rather than 149.
            T(words, Lang.F("Одна дрібна річ до {0} кг (монети — до {1}). Без зброї, обладунків і руди.",
                                Satiety.Num(Post.MaxWeight), Mathf.FloorToInt(Post.MaxWeight / 0.01f + 0.001f)),
              14f, PSoft, F.Italic, TextAlignmentOptions.TopLeft);

            InkButton(row, gift != null ? Lang.T("Змінити") : Lang.T("Покласти річ"), delegate
            {
                // The click reads `Player.m_localPlayer` at click time instead of the captured
                // `p`. A non-null return is an error message, which is shown in the mail panel.
                string why = PostParcel.Open(Player.m_localPlayer);
                if (why != null) MailError(why);
            });
        }

        /// <summary>
        /// Shows an error in the mail panel's `_mErr` label when that label exists, otherwise
        /// through `Tell`. Null or empty messages are ignored.
        /// </summary>
        private static void MailError(string why)
        {
            if (string.IsNullOrEmpty(why)) return;
            if (_mErr != null) { _mErr.text = why; return; }
            Tell(why);
        }

        private static void MailSend()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            // A negative `_mRaven` means no raven is selected. A value of 1 is passed to
            // `Post.Send` as true, any other non-negative value as false.
            if (_mRaven < 0) { MailError(Lang.T("Нема ворона, щоб нести.")); return; }
            // The recipient is looked up by `Uid`. If no peer matches `_mTo`, null is passed on
            // and `Post.Send` decides what happens.
            Post.Peer to = Post.Peers.Find(delegate (Post.Peer x) { return x.Uid == _mTo; });
            string text = _mField != null ? _mField.text : _mText;
            string why = Post.Send(p, _mRaven == 1, _mKind, to, text);
            if (why == null)
            {
                // Only kind 0 clears the saved letter text on success; then the popup and the
                // whole book are closed. A failure leaves everything open and shows the reason.
                if (_mKind == 0) _mText = "";
                ClosePopup();
                Close();
            }
            else MailError(why);
        }

        /// <summary>
        /// Builds the rune page column: the notch stick, one grid per rune kind, the gold-rune
        /// section, and the binds section or a hint.
        /// </summary>
        private static void PageRunes()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            // `ErrandSide` and `RuneBook.FillWaiting` run before `RuneBook.Of`, so the data read
            // next reflects their updates.
            ErrandSide(p);
            RuneBook.FillWaiting(p);
            RuneBook.Data data = RuneBook.Of(p);
            // New rune ids are copied into `_freshRunes` without duplicates before `RuneBook.Seen`
            // runs. `RuneCell` reads this list, not `data.New`, to place its marker.
            foreach (string fresh in data.New)
                if (!_freshRunes.Contains(fresh)) _freshRunes.Add(fresh);
            RuneBook.Seen(p);

            RectTransform col = Column("Right", 644f, 40f, ColumnW, 8f);
            RectTransform head = Rect("Head", col);
            HBox(head, 8f, TextAnchor.LowerLeft, 0, 0, 0, 0);
            T(head, Lang.T("Руни"), RowPerks, Ink, F.Head, TextAlignmentOptions.TopLeft).textWrappingMode = TextWrappingModes.NoWrap;
            Spring(head);
            T(head, Lang.F("відкрито {0} із {1}", data.Opened, RuneBook.All.Length), 15f, Brown, F.Body,
                TextAlignmentOptions.BottomRight).textWrappingMode = TextWrappingModes.NoWrap;
            Stick(col, data);

            // Kinds 0 to 2 each get a header and an 8-column grid of 56×62 cells. A rune appears
            // only in the grid whose index equals its `Kind`.
            for (int ki = 0; ki < 3; ki++)
            {
                RectTransform kind = Rect("Kind", col);
                HBox(kind, 6f, TextAnchor.LowerLeft, 0, 0, 6, 0);
                T(kind, Lang.T(RuneBook.KindTitles[ki]), 20f, Ink, F.Head, TextAlignmentOptions.TopLeft)
                    .textWrappingMode = TextWrappingModes.NoWrap;
                Spring(kind);
                TMP_Text what = T(kind, Lang.T(RuneBook.KindWhat[ki]),
                    14f, Brown, F.Italic, TextAlignmentOptions.BottomRight);
                what.textWrappingMode = TextWrappingModes.NoWrap;

                RectTransform grid = Rect("Grid", col);
                GridLayoutGroup g = grid.gameObject.AddComponent<GridLayoutGroup>();
                g.cellSize = new Vector2(56f, 62f);
                g.spacing = new Vector2(6f, 6f);
                g.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
                g.constraintCount = 8;
                foreach (RuneDef r in RuneBook.All)
                    if ((int)r.Kind == ki) RuneCell(grid, p, data, r);
            }

            // Until any gold rune has been earned (`GoldEver` is 0), only a hint line is shown.
            if (data.GoldEver == 0)
            {
                T(col, Lang.T("Кажуть, в Одіна є й золоті руни — для тих, хто служить йому найвірніше."),
                    15f, InkSoft, F.Italic, TextAlignmentOptions.TopLeft);
            }
            else
            {
                RectTransform glabel = Rect("Gold", col);
                HBox(glabel, 6f, TextAnchor.LowerLeft, 0, 0, 6, 0);
                T(glabel, Lang.T("Золоті руни"), 20f, GoldInk, F.Head, TextAlignmentOptions.TopLeft)
                    .textWrappingMode = TextWrappingModes.NoWrap;
                Spring(glabel);
                T(glabel, Lang.F("у тебе {0} · усього {1}", data.Gold, data.GoldEver), 14f, Brown, F.Body,
                    TextAlignmentOptions.BottomRight).textWrappingMode = TextWrappingModes.NoWrap;

                RectTransform goldRow = Rect("GoldGrid", col);
                GridLayoutGroup gg = goldRow.gameObject.AddComponent<GridLayoutGroup>();
                gg.cellSize = new Vector2(56f, 62f);
                gg.spacing = new Vector2(6f, 6f);
                gg.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
                gg.constraintCount = 8;
                // One unspent gold cell per rune in `data.Gold`.
                for (int gi = 0; gi < data.Gold; gi++) GoldCell(goldRow);

                int spent = 0;
                // The two worn ravens are checked in order. The second one (`v` == 1) is drawn
                // with `munin` set to true.
                ItemDrop.ItemData vis, vis2; RavenItem.Worn(p, out vis, out vis2);
                for (int v = 0; v < 2; v++)
                {
                    ItemDrop.ItemData raven = v == 0 ? vis : vis2;
                    // Missing ravens and those for which `Trust.Stranger` is true add no spent
                    // cells.
                    if (raven == null || Trust.Stranger(raven, p)) continue;
                    foreach (KeyValuePair<string, int> up in GiftUp.Of(raven))
                        for (int lvl = 1; lvl <= up.Value; lvl++)
                        {
                            SpentGoldCell(goldRow, v == 1, up.Key, lvl); spent++;
                        }
                }
                // Shown when no gold rune is left unspent and none is found in a worn raven's
                // gifts, even though some were earned.
                if (data.Gold == 0 && spent == 0)
                    T(col, Lang.T("Усі золоті руни вже вкладені в дари."),
                        14f, InkSoft, F.Italic, TextAlignmentOptions.TopLeft);
            }

            // Binds are listed only once at least one is found. Otherwise a hint appears, but only
            // when two or more runes are open.
            if (data.Binds.Count > 0)
            {
                RectTransform blabel = Rect("Binds", col);
                HBox(blabel, 6f, TextAnchor.LowerLeft, 0, 0, 6, 0);
                T(blabel, Lang.T("В'язі"), 20f, Ink, F.Head, TextAlignmentOptions.TopLeft)
                    .textWrappingMode = TextWrappingModes.NoWrap;
                Spring(blabel);
                T(blabel, Lang.F("знайдено {0} із {1}", data.Binds.Count, WearCatalog.Binds().Count),
                    14f, Brown, F.Body, TextAlignmentOptions.BottomRight).textWrappingMode = TextWrappingModes.NoWrap;

                RectTransform binds = Rect("BindGrid", col);
                GridLayoutGroup bg = binds.gameObject.AddComponent<GridLayoutGroup>();
                bg.cellSize = new Vector2(118f, 40f);
                bg.spacing = new Vector2(6f, 6f);
                bg.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
                bg.constraintCount = 4;
                foreach (string id in data.Binds)
                {
                    // Ids that `WearCatalog.FindBind` can't resolve are skipped, so the grid may
                    // hold fewer cells than the count in the header.
                    WearDef w = WearCatalog.FindBind(id);
                    if (w != null) BindCell(binds, p, w);
                }
            }
            else if (data.Opened >= 2)
                T(col, Lang.T("Десь у світі ростуть Воронячі дерева. Біля їхнього коріння руни сплітаються у в'язі."),
                    14f, InkSoft, F.Italic, TextAlignmentOptions.TopLeft);
        }

        /// <summary>
        /// Draws the notch stick: `NotchesPerRune` cuts, with the first `d.Notches` filled. For
        /// example, with 5 per rune and 3 notches, three cuts are filled, two are faint, and the
        /// label reads "3 / 5".
        /// </summary>
        private static void Stick(RectTransform col, RuneBook.Data d)
        {
            RectTransform row = Rect("Stick", col);
            HBox(row, 5f, TextAnchor.MiddleLeft, 0, 0, 2, 4);
            T(row, Lang.T("Різа"), 15f, GoldInk,
                F.Head, TextAlignmentOptions.TopLeft).textWrappingMode = TextWrappingModes.NoWrap;
            for (int i = 0; i < RuneBook.NotchesPerRune; i++)
            {
                RectTransform cut = Rect("Cut", row);
                Fixed(cut.gameObject, 8f, 22f);
                Box(cut, 2f, i < d.Notches ? BookArt.Initial : A(Ink, 0.08f),
                    A(Ink, 0.45f), 1f);
            }
            TMP_Text n = T(row, Lang.F("{0} / {1}", d.Notches, RuneBook.NotchesPerRune),
                14f, InkSoft, F.Body, TextAlignmentOptions.TopLeft);
            n.textWrappingMode = TextWrappingModes.NoWrap;
            Spring(row);
            Tip(row.gameObject, delegate
            {
                return Lang.F("<b>Різа</b>\n\nЗа кожне виконане доручення Одіна на різі з'являються зарубки. "
                    + "Коли їх {0}, загоряється одна руна, навмання з тих, що ще не відкриті, і разом з нею — її сила.",
                    RuneBook.NotchesPerRune);
            });
        }

        /// <summary>
        /// Builds one rune cell. Its look has three states: closed (0), open (1), and open and worn
        /// by a raven (2). `WornBy` returns 1 or 2 for the raven and 0 for neither, matching the
        /// tooltip text.
        /// </summary>
        private static void RuneCell(Transform grid, Player p, RuneBook.Data d, RuneDef r)
        {
            bool open = d.Has(r.Id);
            WearDef eff = open ? RuneBook.EffectOf(d, r.Id) : null;
            int by = open ? RuneBook.WornBy(p, r.Id) : 0;
            RectTransform cell = Rect("Rune_" + r.Id, grid);
            // When `RuneStone` returns false, a plain box and glyph are drawn instead. A worn rune
            // gets a gold tint; an open rune whose effect is still unknown gets a muted glyph.
            if (!RuneStone(cell, (int)r.Kind, r.Glyph,
                !open ? 0 : (by != 0 ? 2 : 1), 13f, 22f))
            {
                Box(cell, 6f, open ? (by != 0 ? new Color(0.66f, 0.52f, 0.23f, 0.25f) : BookArt.Card) : A(Ink, 0.05f),
                    open ? C("#a8843a") : A(Ink, 0.22f), 1.5f);
                TMP_Text glyph = T(cell, r.Glyph, 30f,
                    open ? (eff != null ? GoldInk : Muted) : A(Ink, 0.22f),
                    F.Rune, TextAlignmentOptions.Center);
                Stretch(glyph.rectTransform, Vector2.zero, Vector2.one, new Vector2(0f, 10f), new Vector2(0f, 0f));
            }
            TMP_Text name = T(cell, Lang.T(r.Name), 11f, open ? Brown : A(Ink, 0.3f),
                F.Body, TextAlignmentOptions.Bottom);
            Stretch(name.rectTransform, Vector2.zero, Vector2.one, new Vector2(1f, 3f), new Vector2(-1f, 0f));
            name.textWrappingMode = TextWrappingModes.NoWrap;

            // A small corner dot shows which raven wears the rune: the Munin colour for 2, the
            // Hugin colour otherwise.
            if (by != 0)
            {
                Image dot = Img(cell, "On", BookArt.Circle, by == 2 ? BookArt.Munin : BookArt.Hugin);
                dot.rectTransform.anchorMin = dot.rectTransform.anchorMax = dot.rectTransform.pivot = new Vector2(0f, 1f);
                dot.rectTransform.sizeDelta = new Vector2(10f, 10f);
                dot.rectTransform.anchoredPosition = new Vector2(5f, -5f);
            }
            // A gold spark marks runes collected into `_freshRunes` by `PageRunes`.
            if (_freshRunes.Contains(r.Id))
            {
                Image spark = Img(cell, "New", BookArt.Circle, Gold);
                spark.rectTransform.anchorMin = spark.rectTransform.anchorMax = spark.rectTransform.pivot = new Vector2(1f, 1f);
                spark.rectTransform.sizeDelta = new Vector2(10f, 10f);
                spark.rectTransform.anchoredPosition = new Vector2(-4f, -4f);
            }

            string kind = Lang.T(RuneBook.KindTitles[(int)r.Kind]);
            // The tooltip text is built on demand, but `open`, `eff` and `by` are captured when
            // the cell is built, so it reflects state as of the last rebuild.
            Tip(cell.gameObject, delegate
            {
                string head = "<b>" + Glyph(r) + Lang.T(r.Name) + "</b> · " + kind;
                if (!open)
                    return head + "\n\n" + Lang.F("Ще не відкрита. Руни загоряються за доручення Одіна: {0} зарубок на різі — одна руна, навмання.",
                        RuneBook.NotchesPerRune);
                if (eff == null) return head + "\n\n" + Lang.T("Руна горить, але її сила ще не проявилась.");
                string who = by == 1 ? Lang.T("Зараз на Хугіні.") : by == 2 ? Lang.T("Зараз на Муніні.") : Lang.T("Зараз ні на кому.");
                return head + "\n\n<color=#E6C77C>" + eff.Name + "</color>" + (eff.Desc.Length > 0 ? "\n" + eff.Desc : "") + "\n\n" + who
                    + "\n" + Lang.T("Клік — на якого ворона повісити.");
            });
            // Only an open rune with a known effect can be clicked to pick a raven.
            if (open && eff != null) Clickable(cell.gameObject, delegate { RuneAsk(cell, r, eff); });
        }

        /// <summary>
        /// Builds one bind cell: tinted when worn, with a raven dot and a tooltip. Unlike rune
        /// cells, it is always clickable.
        /// </summary>
        private static void BindCell(Transform grid, Player p, WearDef w)
        {
            int on = RuneBook.BindOn(p, w.Id);
            RectTransform cell = Rect("Bind_" + w.Id, grid);
            Box(cell, 6f, on != 0 ? new Color(0.66f, 0.52f, 0.23f, 0.25f) : BookArt.Card, C("#7a5ab0"), 1.5f);
            TMP_Text name = T(cell, w.Name, 13f, Ink, F.Head, TextAlignmentOptions.Center);
            Stretch(name.rectTransform, Vector2.zero, Vector2.one, new Vector2(4f, 2f), new Vector2(-4f, -2f));
            // Auto-sizing shrinks long names from 13 down to 9 so they fit the 118×40 cell.
            name.enableAutoSizing = true; name.fontSizeMin = 9f; name.fontSizeMax = 13f;
            if (on != 0)
            {
                Image dot = Img(cell, "On", BookArt.Circle, on == 2 ? BookArt.Munin : BookArt.Hugin);
                dot.rectTransform.anchorMin = dot.rectTransform.anchorMax = dot.rectTransform.pivot = new Vector2(0f, 1f);
                dot.rectTransform.sizeDelta = new Vector2(9f, 9f);
                dot.rectTransform.anchoredPosition = new Vector2(4f, -4f);
            }
            Tip(cell.gameObject, delegate
            {
                return "<b>" + w.Name + "</b> · " + Lang.T("в'язь") + " · " + Lang.T(WearCatalog.KindNames[(int)w.Kind]) + "\n\n" + w.Desc
                    + "\n\n" + (on == 1 ? Lang.T("Зараз на Хугіні.") : on == 2 ? Lang.T("Зараз на Муніні.") : Lang.T("Зараз ні на кому."))
                    + "\n" + Lang.T("Клік — на якого ворона повісити.");
            });
            Clickable(cell.gameObject, delegate { BindAsk(cell, w); });
        }

        /// <summary>
        /// Opens a popup for assigning a bind. It offers "take off" when the bind is worn, plus one
        /// button per raven currently worn.
        /// </summary>
        private static void BindAsk(RectTransform cell, WearDef w)
        {
            // Any open popup and tooltip are closed first, so only one card is shown. The method
            // does nothing when there is no root or local player.
            ClosePopup(); HideTip();
            Player p = Player.m_localPlayer;
            if (_root == null || p == null) return;
            int on = RuneBook.BindOn(p, w.Id);

            Card c = OpenCard("BindAsk", Lang.T("В'язь"), 440f, true, false);
            RectTransform paper = c.Paper;
            T(paper, Lang.F("В'язь «{0}»", w.Name), 21f, PInk, F.Head, TextAlignmentOptions.TopLeft);
            T(paper, Lang.T("Одна в'язь — на одному вороні; вона стає замість того, що ворон носив у цьому шарі."),
                15f, PInk, F.Body, TextAlignmentOptions.TopLeft);

            RectTransform foot = c.Foot;
            if (on != 0)
                AskButton(foot, Lang.T("Зняти"), false, delegate
                {
                    ClosePopup();
                    string why = RuneBook.TakeOffBind(p, w.Id);
                    if (why != null) Tell(why);
                    // After removal, whether it succeeded or not, the current tab is rebuilt so
                    // the cells show the new state.
                    Show(_tab, true);
                });
            // Munin's button comes first. A raven that isn't worn gets no button.
            foreach (bool munin in new bool[] { true, false })
                if (Trust.Worn(munin) != null)
                {
                    // The raven that already wears the bind gets a check mark, is passed `false`
                    // for the third argument, and does nothing except rebuild when clicked.
                    bool here = on == (munin ? 2 : 1);
                    AskButton(foot, (here ? "✓ " : "") + Plugin.RavenName(munin), !here, delegate
                    {
                        ClosePopup();
                        if (!here)
                        {
                            string why = RuneBook.PutBind(p, w.Id, munin);
                            if (why != null) Tell(why);
                            else _dressMunin = munin;
                        }
                        Show(_tab, true);
                    });
                }

            PlaceCard(c, cell, false);
        }

        /// <summary>
        /// Draws one unspent gold rune: always stone state 2, with a glow component. Clicking it
        /// opens `GoldAsk` with no raven or gift chosen.
        /// </summary>
        private static void GoldCell(Transform grid)
        {
            RectTransform cell = Rect("Gold", grid);
            if (!RuneStone(cell, 3, "ᚨ", 2, 4f, RowPerks))
            {
                Box(cell, 6f, new Color(0.90f, 0.75f, 0.35f, 0.30f), C("#a8843a"), 2f);
                TMP_Text g = T(cell, "ᚨ", 30f, GoldInk, F.Rune, TextAlignmentOptions.Center);
                Stretch(g.rectTransform, Vector2.zero, Vector2.one, new Vector2(0f, 4f), Vector2.zero);
            }
            cell.gameObject.AddComponent<BookGlow>();
            Tip(cell.gameObject, delegate
            {
                return Lang.F("<b>Золота руна</b>\n\nВкладається в один дар одного ворона — назавжди: дар стає сильнішим. "
                    + "У ворона до {0} золотих рун, у дару до {1} рівнів.\nКлік — у який дар вкласти.",
                    5, 3);
            });
            Clickable(cell.gameObject, delegate { GoldAsk(cell, null, null); });
        }

        /// <summary>
        /// Draws a gold rune already placed into a raven's gift, tinted with that raven's ink and
        /// labelled with the level in Roman numerals.
        /// </summary>
        private static void SpentGoldCell(Transform grid, bool munin, string gift, int level)
        {
            RectTransform cell = Rect("GoldIn", grid);
            Color ink = BookArt.RavenInk(munin);
            if (!RuneStone(cell, 3, "ᚨ", 1, 13f, 22f))
            {
                Box(cell, 6f, new Color(ink.r, ink.g, ink.b, 0.12f), new Color(ink.r, ink.g, ink.b, 0.6f), 2f);
                TMP_Text g = T(cell, "ᚨ", 30f, ink, F.Rune, TextAlignmentOptions.Center);
                Stretch(g.rectTransform, Vector2.zero, Vector2.one, new Vector2(0f, 4f), Vector2.zero);
            }
            TMP_Text num = T(cell, GiftUp.Roman(level), 11f, ink, F.Body, TextAlignmentOptions.Bottom);
            Stretch(num.rectTransform, Vector2.zero, Vector2.one, new Vector2(0f, 2f), Vector2.zero);
            RavenAbility ab = RavenAbilities.Find(gift);
            // When `RavenAbilities.Find` returns null, the raw gift key is shown as the name.
            string name = ab != null ? ab.Plain : gift;
            Tip(cell.gameObject, delegate
            {
                return Lang.F("<b>Золота руна · вкладена</b>\n\n{0}, дар «{1}» — рівень {2}.",
                    Plugin.RavenName(munin), name, GiftUp.Roman(level));
            });
        }
    }
}
