/*
 * Builds the mail and rune pages of the raven book with Unity UI and TextMeshPro. The mail half
 * makes the letter field and the parcel card, and sends through Post. It keeps the draft, the
 * counter, the error line and the chosen raven, kind and recipient in shared static fields
 * (_mText, _mCount, _mErr, _mRaven, _mKind, _mTo). MailStanding keeps the error line in step with
 * whatever currently blocks sending, and MailError overrides it for four seconds. The rune half
 * copies the player's RuneBook data into grids of rune, gold and bind cells, and each cell's click
 * opens a card that changes the data and then rebuilds the tab through Show.
 */
using System;
using BepInEx;
using Splatform;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace WeldaVex
{
    /// <summary>
    /// Книга ворона: пошта (лист чи посилка), сторінка рун, золоті руни й в'язі.
    /// </summary>
    internal static partial class RavenBook
    {
        /// <summary>Лист: розграфлене поле з пером, під ним — запас пергаменту й лічильник знаків.</summary>
        private static void MailText(RectTransform paper, Player p)
        {
            // Number of ruled lines; the field height below is lines * MailRuleH plus 10 pixels of
            // padding, so the field holds exactly this many ruled rows.
            int lines = 8;

            RectTransform field = Rect("Field", paper);
            Fixed(field.gameObject, -1, lines * MailRuleH + 10);
            // A fully transparent Image gives the field a raycast target, and later becomes the
            // input's targetGraphic so clicks anywhere on the paper focus the field.
            field.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0);

            // Поля — вертикальна межа зліва.
            Image margin = Img(field, "Margin", null, C("#c89069"));
            margin.rectTransform.anchorMin = Vector2.zero;
            margin.rectTransform.anchorMax = new Vector2(0, 1);
            margin.rectTransform.pivot = new Vector2(0, 0.5f);
            margin.rectTransform.sizeDelta = new Vector2(1.5f, 0);
            margin.rectTransform.anchoredPosition = Vector2.zero;

            // Смуга тексту: RectMask2D відсіче зайве.
            RectTransform textBox = Rect("Area", field);
            // Text starts 30 px from the left, the same inset the rules use, so writing sits to
            // the right of the margin line.
            Stretch(textBox, Vector2.zero, Vector2.one, new Vector2(30, 0), new Vector2(-2, -2));
            textBox.gameObject.AddComponent<RectMask2D>();

            // Rich text is off so typed angle brackets show as written instead of being parsed as
            // tags.
            TMP_Text text = T(textBox, "", MailTextSize, PInk, F.Italic, TextAlignmentOptions.TopLeft);
            text.richText = false;
            Stretch(text.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            TMP_Text hint = T(textBox, Lang.T("Напиши кілька слів…"), MailTextSize, A(PSoft, 0.75f), F.Italic, TextAlignmentOptions.TopLeft);
            Stretch(hint.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);

            // Міжрядковий інтервал підганяється під крок лінійки.
            float ascent = 0.8f * MailTextSize;
            if (text.font != null && text.font.faceInfo.pointSize > 0)
            {
                // Scales the font's design-unit metrics to the pixel size. For example, pointSize
                // 40 and MailTextSize 20 give scl 0.5, so a lineHeight of 48 becomes h = 24.
                float scl = MailTextSize / text.font.faceInfo.pointSize;
                float h = text.font.faceInfo.lineHeight * scl;
                ascent = text.font.faceInfo.ascentLine * scl;
                // Converts the gap between rule pitch and natural line height into TMP line
                // spacing, measured in hundredths of the font size. For example, MailRuleH 30, h
                // 24 and size 20 give (30-24)/20*100 = 30. Each text line then advances exactly
                // one rule.
                text.lineSpacing = hint.lineSpacing = (MailRuleH - h) / MailTextSize * 100f;
            }

            for (int i = 0; i < lines; i++)
            {
                Image rule = Img(field, "Rule", null, PRule);
                RectTransform ruleRT = rule.rectTransform;
                ruleRT.anchorMin = new Vector2(0, 1);
                ruleRT.anchorMax = new Vector2(1, 1);
                ruleRT.pivot = new Vector2(0.5f, 0.5f);
                ruleRT.offsetMin = new Vector2(30, 0);
                ruleRT.offsetMax = Vector2.zero;
                ruleRT.sizeDelta = new Vector2(ruleRT.sizeDelta.x, 1.2f);
                // Each rule is placed from the top edge: 2 px top padding plus the ascent puts it
                // at the baseline of line i, and the extra 6 px drops it just below the letters.
                ruleRT.anchoredPosition = new Vector2(ruleRT.anchoredPosition.x,
                    -(2f + ascent + 6f + i * MailRuleH));
            }

            TMP_InputField input = field.gameObject.AddComponent<TMP_InputField>();
            input.textViewport = textBox;
            input.textComponent = text;
            input.placeholder = hint;
            input.targetGraphic = field.GetComponent<Image>();
            input.transition = Selectable.Transition.None;
            input.lineType = TMP_InputField.LineType.MultiLineNewline;
            // The 300-character limit matches the literal 300 in both counter texts, so change all
            // three together.
            input.characterLimit = 300;
            input.richText = false;
            input.customCaretColor = true;
            input.caretColor = PInk;
            input.caretWidth = 2;
            input.selectionColor = new Color(0.66f, 0.52f, 0.23f, 0.35f);

            // Enter — новий рядок; відправка — кнопкою.
            Navigation nav = input.navigation;
            // Navigation is turned off so arrow keys move the caret inside the text instead of
            // jumping focus to other selectables.
            nav.mode = Navigation.Mode.None;
            input.navigation = nav;
            // The saved draft is set before the listener is attached, so restoring it fires no
            // cleanup and touches no counter.
            input.text = _mText;

            input.onValueChanged.AddListener(s =>
            {
                string clean = Post.Clean(s, text.font);
                // SetTextWithoutNotify writes the cleaned text back without calling this listener
                // again. The caret then moves to the end because removed characters would leave it
                // past the new length.
                if (clean != s) { input.SetTextWithoutNotify(clean); input.MoveTextEnd(false); }

                _mText = clean;
                // _mCount is created only at the end of this method, so the null check covers any
                // change event raised before it exists.
                if (_mCount != null) _mCount.text = clean.Length + " / " + 300;
            });
            _mField = input;

            // Під пергаментом — запас пергаменту й лічильник знаків.
            RectTransform under = Rect("Under", paper);
            HBox(under, 8, TextAnchor.MiddleLeft);
            // Parchment count decides the line: the stock in the bag when positive, otherwise a
            // red warning with the shop price.
            int letters = Post.Letters(p);
            T(under, letters > 0
                    ? Lang.F("Пергаменту в сумці: <b><color=#2a1c10>{0}</color></b>", letters)
                    : Lang.F("<color=#8E1E1E>Нема пергаменту</color> — Хальдор продає по {0} монет.", RavenItem.LetterPrice),
              15, PSoft, F.Body, TextAlignmentOptions.TopLeft);
            Spring(under);
            // The counter starts from the restored draft length, so a reopened page shows the
            // right count before any typing.
            _mCount = T(under, _mText.Length + " / " + 300, 15, PSoft, F.Body, TextAlignmentOptions.MidlineRight);
            _mCount.textWrappingMode = TextWrappingModes.NoWrap;
        }

        private static void MailParcel(RectTransform paper, Player p)
        {
            // A null item means nothing is packed yet. It switches the border, the icon, the title
            // colour and the button label to the empty state.
            ItemDrop.ItemData item = Post.ParcelOf(p);
            RectTransform card = Rect("Parcel", paper);
            HBox(card, 14, TextAnchor.MiddleLeft, 0, 0, 6, 6);

            // Комірка — там, де лежить покладена річ.
            RectTransform cell = Rect("Cell", card);
            Fixed(cell.gameObject, 68, 68);
            // The gold, thicker edge marks a filled cell; the plain 1.5 px edge marks an empty
            // one.
            Box(cell, 6, new Color(1, 1, 1, 0.25f), item != null ? PGoldLine : PEdge, item != null ? 2 : 1.5f);

            // Any exception while getting or smoothing the icon leaves ic null, and the
            // placeholder glyph is drawn instead.
            Sprite ic = null; try { ic = item != null ? BookArt.Smooth(item.GetIcon()) : null; } catch { ic = null; }
            if (ic != null)
            {
                Image top = Img(cell, "Icon", ic, Color.white);
                top.preserveAspect = true;
                Stretch(top.rectTransform, Vector2.zero, Vector2.one, new Vector2(7, 7), new Vector2(-7, -7));
            }
            else
            {
                TMP_Text glyph = T(cell, "ᛒ", RowPerks, A(PSoft, 0.5f), F.Rune, TextAlignmentOptions.Center);
                Stretch(glyph.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            }

            RectTransform words = Rect("Words", card);
            VBox(words, 2, TextAnchor.MiddleLeft);
            words.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1;
            T(words, item != null ? Post.NameOf(item) : Lang.T("Порожньо"), 21, item != null ? PInk : PSoft,
                F.Head, TextAlignmentOptions.TopLeft);
            // The coin limit is MaxWeight divided by 0.01, floored, and the extra 0.001 absorbs
            // float error. With MaxWeight 0.5 this gives 50 rather than a possible 49.
            T(words, Lang.F("Одна дрібна річ до {0} кг (монети — до {1}). Без зброї, обладунків і руди.",
                    Satiety.Num(Post.MaxWeight), Mathf.FloorToInt(Post.MaxWeight / 0.01f + 0.001f)), 14,
                PSoft, F.Italic, TextAlignmentOptions.TopLeft);

            InkButton(card, item != null ? Lang.T("Змінити") : Lang.T("Покласти річ"), () =>
            {
                // PostParcel.Open returns a reason string when it cannot open and null otherwise;
                // only a reason is shown.
                string why = PostParcel.Open(Player.m_localPlayer);
                if (why != null) MailError(why);
            });
        }

        private static void MailError(string why)
        {
            // Null or empty reasons are ignored, so callers can pass a result straight through.
            if (string.IsNullOrEmpty(why)) return;
            // Inside the mail page the reason replaces the error line for four seconds of unscaled
            // time, so it still runs while the game is paused. Newlines are flattened to keep it
            // on one row. Without that line it falls back to Tell.
            if (_mErr != null) { _mErr.text = why.Replace("\n", " "); _mErrUntil = Time.unscaledTime + 4f; }
            else Tell(why);
        }

        /// <summary>Чому зараз не вийде відправити ворона; null — коли нічого не заважає.</summary>
        private static string MailStandingWhy()
        {
            Player p = Player.m_localPlayer;
            // With no local player or no raven worn on either side, nothing is reported. Missing
            // ravens are shown elsewhere as "no raven to carry".
            if (p == null) return null;
            bool worn = Trust.Worn(false) != null || Trust.Worn(true) != null;
            if (!worn) return null;

            string why = Post.PlaceWhyNot(p);
            // The place check goes first. The raven check runs only when a raven is picked
            // (_mRaven 0 or 1, where 1 selects the second raven), and it also gets the mail kind.
            if (why == null && _mRaven >= 0) why = Post.RavenWhyNot(p, _mRaven == 1, _mKind);
            return why;
        }

        private static void MailStanding()
        {
            // Only works while the mail page's error line exists.
            if (_mErr == null) return;
            string why = MailStandingWhy();
            if (why != _mStandWas)
            {
                // Any change of the standing reason re-picks the raven and rebuilds the raven list
                // and the price. The reason is then computed again, because the re-pick can change
                // _mRaven and so the raven check.
                bool fresh = _mStandWas != null || why != null;
                _mStandWas = why;
                if (fresh && _mWho != null)
                {
                    Player p = Player.m_localPlayer;
                    if (p != null) MailPickRaven(p, false);
                    MailRavens(); MailPrice();
                    why = _mStandWas = MailStandingWhy();
                }
            }
            // A MailError message keeps the line until _mErrUntil; after that the standing reason,
            // or an empty line, takes over again.
            if (Time.unscaledTime >= _mErrUntil) _mErr.text = why != null ? why.Replace("\n", " ") : "";
        }

        private static void MailSend()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            // With no raven picked, sending stops here with a message and Post.Send is never
            // reached.
            if (_mRaven < 0) { MailError(Lang.T("Нема ворона, щоб нести.")); return; }

            // The recipient is looked up by _mTo in the current peer list; a missing uid leaves it
            // null, and Post.Send gets it as is.
            Post.Peer to = Post.Peers.Find(x => x.Uid == _mTo);

            // Текст — з поля, щоб відправити те, що бачить гравець.
            string text = _mField != null ? _mField.text : _mText;
            string why = Post.Send(p, _mRaven == 1, _mKind, to, text);
            // Post.Send returns null on success. Only then is the draft cleared, and only when
            // _mKind is 0; the popup and the book close afterwards. Any other result is shown as
            // an error.
            if (why == null) { if (_mKind == 0) _mText = ""; ClosePopup(); Close(); }
            else MailError(why);
        }

        /// <summary>Сторінка рун: відкриті руни за видами, золоті руни й в'язі.</summary>
        private static void PageRunes()
        {
            Player p = Player.m_localPlayer; if (p == null) return;
            ErrandSide(p);
            // Waiting runes are filled in before the data is read, so the counts and grids below
            // already include them.
            RuneBook.FillWaiting(p);
            RuneBook.Data d = RuneBook.Of(p);
            // New ids are copied into _freshRunes before Seen clears them, so the gold "new" dot
            // survives rebuilds of this page.
            foreach (string id in d.New) if (!_freshRunes.Contains(id)) _freshRunes.Add(id);
            RuneBook.Seen(p);            // «нова» горить до першого перегляду сторінки

            RectTransform right = Column("Right", 644f, NwColTop, ColumnW, 8f);

            RectTransform head = Rect("Head", right);
            HBox(head, 8, TextAnchor.LowerLeft);
            T(head, Lang.T("Руни"), RowPerks, Ink, F.Head, TextAlignmentOptions.TopLeft)
                .textWrappingMode = TextWrappingModes.NoWrap;
            Spring(head);
            T(head, Lang.F("відкрито {0} із {1}", d.Opened, RuneBook.All.Length), 15, Brown, F.Body,
              TextAlignmentOptions.BottomRight).textWrappingMode = TextWrappingModes.NoWrap;
            Stick(right, d);

            // One heading and one 8-column grid of 56×62 cells for each of the three rune kinds.
            // Runes are sorted into them by comparing (int)r.Kind with g.
            for (int g = 0; g < 3; g++)
            {
                RectTransform kind = Rect("Kind", right);
                HBox(kind, 6, TextAnchor.LowerLeft, 0, 0, 6, 0);
                T(kind, Lang.T(RuneBook.KindTitles[g]), 20, Ink, F.Head, TextAlignmentOptions.TopLeft)
                    .textWrappingMode = TextWrappingModes.NoWrap;
                Spring(kind);
                T(kind, Lang.T(RuneBook.KindWhat[g]), 14, Brown, F.Italic, TextAlignmentOptions.BottomRight)
                    .textWrappingMode = TextWrappingModes.NoWrap;

                RectTransform grid = Rect("Grid", right);
                GridLayoutGroup gg = grid.gameObject.AddComponent<GridLayoutGroup>();
                gg.cellSize = new Vector2(56, 62);
                gg.spacing = new Vector2(6, 6);
                gg.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
                gg.constraintCount = 8;
                foreach (RuneDef r in RuneBook.All) if ((int)r.Kind == g) RuneCell(grid, p, d, r);
            }

            // Until any gold rune has ever been earned (GoldEver 0) only a hint line shows;
            // afterwards the full gold section appears.
            if (d.GoldEver == 0)
                T(right, Lang.T("Кажуть, в Одіна є й золоті руни — для тих, хто служить йому найвірніше."),
                        15, InkSoft, F.Italic, TextAlignmentOptions.TopLeft);
            else
            {
                RectTransform gh = Rect("Gold", right);
                HBox(gh, 6, TextAnchor.LowerLeft, 0, 0, 6, 0);
                T(gh, Lang.T("Золоті руни"), 20, GoldInk, F.Head, TextAlignmentOptions.TopLeft)
                    .textWrappingMode = TextWrappingModes.NoWrap;
                Spring(gh);
                T(gh, Lang.F("у тебе {0} · усього {1}", d.Gold, d.GoldEver), 14, Brown, F.Body,
                  TextAlignmentOptions.BottomRight).textWrappingMode = TextWrappingModes.NoWrap;

                RectTransform gg2 = Rect("GoldGrid", right);
                GridLayoutGroup gold = gg2.gameObject.AddComponent<GridLayoutGroup>();
                gold.cellSize = new Vector2(56, 62);
                gold.spacing = new Vector2(6, 6);
                gold.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
                gold.constraintCount = 8;
                // One cell is made for each gold rune still in hand. Spent ones are added below in
                // the same grid.
                for (int i = 0; i < d.Gold; i++) GoldCell(gg2);

                // Золоті руни, вже вкладені в дари обох воронів.
                int shown = 0;
                ItemDrop.ItemData h7, h8; RavenItem.Worn(p, out h7, out h8);
                foreach (bool munin in new[] { false, true })
                {
                    ItemDrop.ItemData it = munin ? h8 : h7;
                    // A raven item that is not there, or that Trust.Stranger marks for this
                    // player, is skipped.
                    if (it == null || Trust.Stranger(it, p)) continue;
                    // For each gift with level n, cells 1..n are drawn. A gift at level 3 adds
                    // three spent cells with k = 1, 2, 3.
                    foreach (var kv in GiftUp.Of(it))
                        for (int k = 1; k <= kv.Value; k++)
                        {
                            SpentGoldCell(gg2, munin, kv.Key, k);
                            shown++;
                        }
                }
                // The "all spent" line shows only when none are in hand and none were drawn as
                // spent. This can still happen with GoldEver above zero, for example when the
                // gifted items are not worn.
                if (d.Gold == 0 && shown == 0)
                    T(right, Lang.T("Усі золоті руни вже вкладені в дари."),
                        14, InkSoft, F.Italic, TextAlignmentOptions.TopLeft);
            }
            if (d.Binds.Count > 0)
            {
                RectTransform bh = Rect("Binds", right);
                HBox(bh, 6, TextAnchor.LowerLeft, 0, 0, 6, 0);
                T(bh, Lang.T("В'язі"), 20, Ink, F.Head, TextAlignmentOptions.TopLeft)
                    .textWrappingMode = TextWrappingModes.NoWrap;
                Spring(bh);
                T(bh, Lang.F("знайдено: {0}", d.Binds.Count), 14, Brown, F.Body, TextAlignmentOptions.BottomRight)
                    .textWrappingMode = TextWrappingModes.NoWrap;
                RectTransform bg = Rect("BindGrid", right);
                GridLayoutGroup bind = bg.gameObject.AddComponent<GridLayoutGroup>();
                bind.cellSize = new Vector2(118, NwColTop);
                bind.spacing = new Vector2(6, 6);
                bind.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
                bind.constraintCount = 4;
                // Bind ids that WearCatalog cannot resolve are skipped silently, so the grid can
                // hold fewer tiles than the "found" count.
                foreach (string id in d.Binds)
                {
                    WearDef def = WearCatalog.FindBind(id);
                    if (def != null) BindCell(bg, p, def);
                }
            }
            else if (d.Opened >= 2)
                T(right, Lang.T("Десь у світі ростуть Воронячі дерева. Біля їхнього коріння руни сплітаються у в'язі."),
                    14, InkSoft, F.Italic, TextAlignmentOptions.TopLeft);
        }

        // ── різа: зарубки до наступної руни ──
        private static void Stick(RectTransform col, RuneBook.Data d)
        {
            RectTransform row = Rect("Stick", col);
            HBox(row, 5, TextAnchor.MiddleLeft, 0, 0, 2, 4);
            T(row, Lang.T("Різа"), 15, GoldInk, F.Head, TextAlignmentOptions.TopLeft)
                .textWrappingMode = TextWrappingModes.NoWrap;
            // One cut is drawn for each notch needed per rune; the first d.Notches are filled. For
            // example, Notches 3 out of 5 fills the first three cuts.
            for (int i = 0; i < RuneBook.NotchesPerRune; i++)
            {
                RectTransform cut = Rect("Cut", row);
                Fixed(cut.gameObject, 8, 22);
                Box(cut, 2, i < d.Notches ? BookArt.Initial : A(Ink, 0.08f), A(Ink, 0.45f), 1);
            }
            TMP_Text notches = T(row, Lang.F("{0} / {1}", d.Notches, RuneBook.NotchesPerRune), 14,
                                 InkSoft, F.Body, TextAlignmentOptions.TopLeft);
            notches.textWrappingMode = TextWrappingModes.NoWrap;
            Spring(row);
            Tip(row.gameObject, () => Lang.F("<b>Різа</b>\n\nЗа кожне виконане доручення Одіна на різі з'являються зарубки. Коли їх {0}, загоряється одна руна, навмання з тих, що ще не відкриті, і разом з нею — її сила.", RuneBook.NotchesPerRune));
        }

        // ── руна: камінь або плитка з гліфом; крапка — на якому вороні, золота крапка — нова ──
        private static void RuneCell(Transform grid, Player p, RuneBook.Data d, RuneDef r)
        {
            // by is 0 when the rune hangs on no raven, and 1 or 2 for Hugin or Munin as the
            // tooltip text reads. It is looked up only for open runes.
            bool open = d.Has(r.Id);
            WearDef eff = open ? RuneBook.EffectOf(d, r.Id) : null;
            int by = open ? RuneBook.WornBy(p, r.Id) : 0;

            RectTransform cell = Rect("Rune_" + r.Id, grid);
            // RuneStone gets state 0 for closed, 1 for open and 2 for open and worn. When it
            // returns false, a torn tile with a plain glyph is drawn instead, using the same three
            // states.
            if (!RuneStone(cell, (int)r.Kind, r.Glyph,
                           !open ? 0 : by != 0 ? 2 : 1, 13, 22))
            {
                Torn(cell, open ? (by != 0 ? new Color(0.66f, 0.52f, 0.23f, 0.25f) : BookArt.Card)
                                : A(Ink, 0.05f),
                     open ? C("#a8843a") : A(Ink, 0.22f), 1.5f);
                // An open rune whose effect is still unknown gets the muted glyph colour instead
                // of gold.
                TMP_Text g = T(cell, r.Glyph, 30, open ? (eff != null ? GoldInk : Muted) : A(Ink, 0.22f),
                               F.Rune, TextAlignmentOptions.Center);
                Stretch(g.rectTransform, Vector2.zero, Vector2.one, new Vector2(0, 10), new Vector2(0, 0));
            }
            TMP_Text name = T(cell, Lang.T(r.Name), 11, open ? Brown : A(Ink, 0.3f), F.Body,
                              TextAlignmentOptions.Bottom);
            Stretch(name.rectTransform, Vector2.zero, Vector2.one, new Vector2(1, 3), new Vector2(-1, 0));
            name.textWrappingMode = TextWrappingModes.NoWrap;

            if (by != 0)
            {
                Image dot = Img(cell, "On", BookArt.Circle, by == 2 ? BookArt.Munin : BookArt.Hugin);
                dot.rectTransform.anchorMin = dot.rectTransform.anchorMax = dot.rectTransform.pivot = new Vector2(0, 1);
                dot.rectTransform.sizeDelta = new Vector2(10, 10);
                dot.rectTransform.anchoredPosition = new Vector2(5, -5);
            }
            // The fresh dot comes from _freshRunes, not from d.New, because Seen has already
            // cleared the data by the time cells are built.
            if (_freshRunes.Contains(r.Id))
            {
                Image dot = Img(cell, "New", BookArt.Circle, Gold);
                dot.rectTransform.anchorMin = dot.rectTransform.anchorMax = dot.rectTransform.pivot = new Vector2(1, 1);
                dot.rectTransform.sizeDelta = new Vector2(10, 10);
                dot.rectTransform.anchoredPosition = new Vector2(-4, -4);
            }
            string kind = Lang.T(RuneBook.KindTitles[(int)r.Kind]);
            // The tooltip is built lazily when shown, from values captured at build time. A
            // rebuild through Show refreshes it.
            Tip(cell.gameObject, () =>
            {
                string head = "<b>" + Glyph(r) + Lang.T(r.Name) + "</b> · " + kind;
                if (!open)
                    return head + "\n\n" + Lang.F("Ще не відкрита. Руни загоряються за доручення Одіна: {0} зарубок на різі — одна руна, навмання.", RuneBook.NotchesPerRune);
                if (eff == null)
                    return head + "\n\n" + Lang.T("Руна горить, але її сила ще не проявилась.");
                string on = by == 1 ? Lang.T("Зараз на Хугіні.") : by == 2 ? Lang.T("Зараз на Муніні.") : Lang.T("Зараз ні на кому.");
                return head + "\n\n<color=#E6C77C>" + eff.Name + "</color>"
                    + (eff.Desc.Length > 0 ? "\n" + eff.Desc : "") + "\n\n" + on
                    + "\n" + Lang.T("Клік — на якого ворона повісити.");
            });
            // Only open runes with a known effect can be clicked; closed ones and runes without an
            // effect only show a tooltip.
            if (open && eff != null) Clickable(cell.gameObject, () => RuneAsk(cell, r, eff));
        }

        // ── в'язь: плитка з назвою; крапка — на якому вороні ──
        private static void BindCell(Transform grid, Player p, WearDef w)
        {
            // on is 0, 1 or 2 as in RuneCell: nowhere, Hugin or Munin.
            int on = RuneBook.BindOn(p, w.Id);
            RectTransform cell = Rect("Bind_" + w.Id, grid);
            Torn(cell, on != 0 ? new Color(0.66f, 0.52f, 0.23f, 0.25f) : BookArt.Card, C("#7a5ab0"), 1.5f);
            TMP_Text name = T(cell, w.Name, 13, Ink, F.Head, TextAlignmentOptions.Center);
            Stretch(name.rectTransform, Vector2.zero, Vector2.one, new Vector2(4, 2), new Vector2(-4, -2));
            // Auto-sizing shrinks long names from 13 down to 9 points to fit inside the 118-wide
            // tile.
            name.enableAutoSizing = true;
            name.fontSizeMin = 9;
            name.fontSizeMax = 13;

            if (on != 0)
            {
                Image dot = Img(cell, "On", BookArt.Circle, on == 2 ? BookArt.Munin : BookArt.Hugin);
                dot.rectTransform.anchorMin = dot.rectTransform.anchorMax = dot.rectTransform.pivot = new Vector2(0, 1);
                dot.rectTransform.sizeDelta = new Vector2(9, 9);
                dot.rectTransform.anchoredPosition = new Vector2(4, -4);
            }
            Tip(cell.gameObject, () =>
                "<b>" + w.Name + "</b> · " + Lang.T("в'язь") + " · " + Lang.T(WearCatalog.KindNames[(int)w.Kind])
                + "\n\n" + w.Desc + "\n\n"
                + (on == 1 ? Lang.T("Зараз на Хугіні.") : on == 2 ? Lang.T("Зараз на Муніні.") : Lang.T("Зараз ні на кому."))
                + "\n" + Lang.T("Клік — на якого ворона повісити."));
            Clickable(cell.gameObject, () => BindAsk(cell, w));
        }

        /// <summary>Картка в'язі: зняти або повісити на одного з воронів.</summary>
        private static void BindAsk(RectTransform cell, WearDef w)
        {
            // The previous popup and tooltip close first, so only one card is open at a time.
            ClosePopup();
            HideTip();
            Player p = Player.m_localPlayer;
            if (_root == null || p == null) return;

            int held = RuneBook.BindOn(p, w.Id);
            Card card = OpenCard("BindAsk", Lang.T("В'язь"), 440, true, false);
            RectTransform paper = card.Paper;
            T(paper, Lang.F("В'язь «{0}»", w.Name), 21, PInk, F.Head, TextAlignmentOptions.TopLeft);
            T(paper, Lang.T("Одна в'язь — на одному вороні; вона стає замість того, що ворон носив у цьому шарі."),
                15, PInk, F.Body, TextAlignmentOptions.TopLeft);

            RectTransform foot = card.Foot;
            // The remove button is shown only while the bind hangs on a raven. After removing, the
            // tab rebuilds even when TakeOffBind returned a reason.
            if (held != 0)
                AskButton(foot, Lang.T("Зняти"), false, () =>
                {
                    ClosePopup();
                    string why = RuneBook.TakeOffBind(p, w.Id);
                    if (why != null) Tell(why);
                    Show(_tab, true);
                });

            // One button for each worn raven, the second raven first; ravens that are not worn get
            // no button.
            foreach (bool munin in new[] { true, false })
            {
                if (Trust.Worn(munin) == null) continue;
                bool on = held == (munin ? 2 : 1);
                // The raven already carrying the bind is marked with a check mark, and its button
                // gets false for the flag passed as !on. Clicking it only closes the card and
                // rebuilds.
                AskButton(foot, (on ? "✓ " : "") + Plugin.RavenName(munin), !on, () =>
                {
                    ClosePopup();
                    if (!on)
                    {
                        string why = RuneBook.PutBind(p, w.Id, munin);
                        if (why != null) Tell(why);
                        else _dressMunin = munin;
                    }
                    Show(_tab, true);
                });
            }
            PlaceCard(card, cell, false, null);
        }

        private static void GoldCell(Transform grid)
        {
            RectTransform cell = Rect("Gold", grid);
            // Gold cells use RuneStone kind 3 in state 2, with a drawn box as the fallback when it
            // returns false.
            if (!RuneStone(cell, 3, "ᚨ", 2, 4, RowPerks))
            {
                Box(cell, 6, new Color(0.9f, 0.75f, 0.35f, 0.30f), C("#a8843a"), 2);
                TMP_Text g = T(cell, "ᚨ", 30, GoldInk, F.Rune, TextAlignmentOptions.Center);
                Stretch(g.rectTransform, Vector2.zero, Vector2.one, new Vector2(0, 4), Vector2.zero);
            }
            // The limits in the tooltip, 5 gold runes per raven and 3 levels per gift, are
            // literals here; they must change together with the code that enforces them.
            Tip(cell.gameObject, () => Lang.F(
                "<b>Золота руна</b>\n\nВкладається в один дар одного ворона — назавжди: дар стає сильнішим. У ворона до {0} золотих рун, у дару до {1} рівнів.\nКлік — у який дар вкласти.",
                5,
                3));
            // GoldAsk gets two nulls here, for a rune in hand, unlike spent cells, which carry a
            // raven and a gift.
            Clickable(cell.gameObject, () => GoldAsk(cell, null, null));
        }
    }
}
