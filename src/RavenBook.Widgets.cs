/*
 * Builds and drives the small widgets of the raven book: number fields that edit outfit fit
 * values, a tooltip that follows hovered elements, text and font helpers, decorated backgrounds
 * (rounded, torn, pinned) and three button styles. An edit to a fit goes through Change, which
 * applies it and then refreshes the fit label and every field that is not being typed in. Tooltips
 * are driven by RavenBookHover components calling HoverOn, HoverMove and HoverOff; ShowTip fills
 * and sizes the tip, and MoveTip places it and rebuilds it once its one-second renew time has
 * passed. The helpers share static state of the partial class, mainly _tip, _tipText, _tipIcons,
 * _hover, _pointer, _over and _cam.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace WeldaVex
{
    internal static partial class RavenBook
    {
        /// <summary>
        /// Applies change to the fit of ed for side m and redraws from the fresh fit. Each entry of
        /// _fitFields pairs an input field with a getter for one value. Fields that have focus are
        /// skipped so the text being typed is not overwritten mid-edit.
        /// </summary>
        static void Change(Outfits.Entry ed, bool m, Action<Outfits.Fit> change)
        {
            // Nudge runs before FitFor so the fit read back already includes this change.
            Outfits.Nudge(ed, change, m);
            var f = Outfits.FitFor(ed, m);
            if (_fitLabel != null) _fitLabel.text = FitText(ed, m);
            foreach (var e in _fitFields)
                if (e.Key != null && !e.Key.isFocused) e.Key.text = Num(e.Value(f));
        }

        /// <summary>
        /// Values within 0.0005 of zero become exactly 0, so -0.0003 prints as "0" rather than a
        /// signed near-zero. "0.###" keeps at most three decimals: 1.23456 gives "1.235" and 2.5
        /// gives "2.5". The invariant culture always uses a dot.
        /// </summary>
        static string Num(float v) { return (Mathf.Abs(v) < 0.0005f ? 0f : v)
            .ToString("0.###", System.Globalization.CultureInfo.InvariantCulture); }

        /// <summary>
        /// Turning the component off and on makes Unity run its OnDisable and OnEnable again, so it
        /// restarts with the select-all setting just changed.
        /// </summary>
        static void CaretReady(TMP_InputField f) {
            f.onFocusSelectAll = false;
            f.enabled = false; f.enabled = true;
        }

        /// <summary>
        /// Builds a torn-paper box of the given width and 26 high. Inside it is an area inset 5 by
        /// 2 that clips a centred, single-line text, and a TMP_InputField wired to both. set is
        /// called only when the committed text parses.
        /// </summary>
        static TMP_InputField NumberField(Transform parent, float width, string value, Action<float> set)
        {
            var box = Rect("Field", parent);
            Torn(box, new Color(1f, 0.97f, 0.89f, 0.6f), BookArt.CardLine, 1f);
            Fixed(box.gameObject, width, 26f);

            var area = Rect("Area", box);
            Stretch(area, Vector2.zero, Vector2.one, new Vector2(5f, 2f), new Vector2(-5f, -2f));
            // Clips text that scrolls past the inset area while a long number is typed.
            area.gameObject.AddComponent<RectMask2D>();
            var txt = T(area, value, TalkHang, Ink, F.Body, TextAlignmentOptions.Center);
            txt.textWrappingMode = TextWrappingModes.NoWrap;
            Stretch(txt.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);

            var f = box.gameObject.AddComponent<TMP_InputField>();
            f.textViewport = area;
            f.textComponent = txt;
            // Uses the Image that Torn just put on the box, so the field's tint colours the paper.
            f.targetGraphic = box.GetComponent<Image>();
            f.contentType = TMP_InputField.ContentType.DecimalNumber;
            f.customCaretColor = true; f.caretColor = Ink;
            f.selectionColor = new Color(0.66f, 0.52f, 0.23f, 0.35f);
            // Колко не стрибало до кнопок на сусідню сторінку
            var nav = f.navigation; nav.mode = Navigation.Mode.None; f.navigation = nav;
            // The initial text is assigned before CaretReady restarts the component.
            f.text = value;
            CaretReady(f);
            // onEndEdit fires when the edit is committed or focus is lost. Null becomes empty,
            // which fails to parse. Commas become dots, so "1,5" yields 1.5. Text that is not a
            // number never reaches set, and the stored value stays as it was.
            f.onEndEdit.AddListener(s => {
                if (float.TryParse((s ?? "").Replace(',', '.'),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var v)) set(v);
            });
            return f;
        }

        /// <summary>
        /// m picks which of the two raven names fills the second slot; the third comes from
        /// Outfits.Status.
        /// </summary>
        static string FitText(Outfits.Entry ed, bool m)
            => Lang.F("Підгонка «{0}» на {1} ({2})",          // {0} назва, {1} хто, {2} стан
                      ed.Name,
                      m ? Lang.T("Муніні") : Lang.T("Хугіні"),
                      Outfits.Status(ed, m));

        /// <summary>
        /// Does nothing until a local player exists. _dressMunin picks h, otherwise m, from the two
        /// values Worn returns. That same value feeds both Outfits.Code and RavenWear.Code.
        /// </summary>
        static void TickOutfit()
        {
            var p = Player.m_localPlayer;
            if (p == null) return;
            RavenItem.Worn(p, out var m, out var h);
            OutfitStage.Tick(Outfits.Code(_dressMunin ? h : m),
                             RavenWear.Code(_dressMunin ? h : m));
        }

        // ----- Короткий довідник світлиці --------------------------------------

        static string HelpFor(int tab)
        {
            // The heading uses the heading font's name (empty if no font is loaded), size 26, gold
            // colour and the tab's title. tab must be a valid index into TabNames.
            var head = "<font=\"" + HeadName() + "\"><size=26><color=" + GoldHex + ">" + TabNames[tab]
                     + "</color></size></font>\n\n";
            // Cases 0, 1, 2, 4 and 5 have their own text. Every other tab, including 3, falls to
            // the default equipment help.
            switch (tab)
            {
                // {1} receives RavenAbilities.R(15f), which the text shows as the satiety
                // threshold.
                case 0: return Lang.F("{0}Ліва сторінка — Мунін, ворон пам'яті, бойовий: сидить на лівому плечі. Права — Хугін, ворон думки, мандрівний: на правому. Обох продає Хальдор; правий клік на вороні в сумці садить його на плече, а знімає кнопка на його сторінці.\n\n<b>Довіра, Сила, Ситість.</b> Сила витрачається на дари: Хугін заряджається в мирі, Мунін — у бою. Ситість нижче {1} — ворон не слухає наказів. Наведи на золоті слова, щоб побачити все.\n\n<b>Благо й тягар</b> кожен ворон отримує випадково при покупці; Камінь долі в Хальдора перекидає їх. <b>Норов</b> — його характер, хист і примха.\n\n<b>Що далі</b> — найважливіша справа для ворона саме зараз: годування, ритуал чи наступна ціль. Печатка праворуч її робить.",
                                   head, RavenAbilities.R(15f));
                // {1} is the gold colour for the key label, and {2} is the readable label of
                // whatever key is bound to "gifts".
                case 1: return Lang.F("{0}Дари викликаються з кола дарів (<color={1}>{2}</color>), з G → Ворони або своїми клавішами. Кожен коштує сили й має перезарядку; наведи на дар — побачиш усе про нього.\n\n<b>Клавіші</b> — за бажанням. Клікни поле на картці дару й натисни клавішу (можна з Shift, Ctrl чи Alt); Esc — скасувати, Backspace — прибрати. Або ПКМ по дару в колі. Клавіші воронів <b>нічого не забирають</b> у гри й інших модів: якщо клавіша вже зайнята, спрацює і те, і дар. <color=#FF6B6B>!</color> показує, хто ще на ній.\n\nТочка на картці: <color=#5a9a4a>●</color> готовий · <color=#d8a83a>●</color> чекає · <color=#b8322a>●</color> бракує сили. <b>Пасивні</b> дари діють самі. Закриті відкриваються з довірою.",
                                   head, GoldHex, RavenKeys.Label(RavenKeys.Get("gifts")));
                // Only this tab joins two sections: the nest help, a blank line, then the rune
                // help with an empty heading.
                case 4: return NestHelp(head) + "\n\n" + RunesHelp("");
                case 5: return Lang.F("{0}<b>Літопис.</b> Ліва сторінка — світ: те, що сталося тут для всіх, з днем і з іменами тих, хто це бачив. Чого ти сам{{|а}} не бачи{{в|ла}}, те лишається чуткою, поки тобі не розкажуть люди. Права сторінка — твій шлях: угорі — що робити зараз, нижче — що ти вже пройш{{ов|ла}}, по черзі.\n\n<b>Люди, Місця, Знання.</b> Те, що ти знаєш про цей світ. Записи з'являються й доповнюються самі: коли щось побачиш, прочитаєш або розпитаєш у розмові. Ім'я, якого ти ще не знаєш, книга теж не знає.",
                                   head);
                // {1} is Backup.RestoreDays, the minimum number of days between restore rites.
                case 2: return Lang.F("{0}<b>Довіра.</b> Ворон звикає до того, з ким мандрує. Довіра росте, коли годуєш його, голодного (улюблена їжа — удвічі), і коли ви разом живете — і в мирі, і в бою. Коли шкала повна, вона замерзає й чекає ритуалу: принеси трофеї наступного боса до Жертовних каменів, де висить трофей цього боса. Ворон з'їсть їх, полетить до Одіна й повернеться на новому рівні: більше сили, сильніші дари, нове вбрання.\nДовіра тане, коли ти гинеш, знімаєш ворона з плеча чи він голодує (ситість 0). На 1–2 рівнях ворон ще дичиться й іноді відлітає на кілька хвилин.\n\n<b>Вишкіл</b> — сила удару ворона («Удар в очі», «Кігті»). Кожен виліт, що когось вразив, додає досвіду. Сила не залежить від твоєї зброї: вона росте з вишколом, довірою та за кожного боса, якого ти переміг із ним на плечі.\n\n<b>Повернення.</b> Загиблого чи зниклого ворона можна повернути обрядом біля каменів (на сторінці ворона), не частіше ніж раз на {1} днів.",
                                   head, Backup.RestoreDays);
                // Slots {1} to {4} are literals: unlock level 3, advanced-item level 5, bag
                // capacity 5 and travel bag capacity 10, in the order the text uses them.
                default: return Lang.F("{0}Спорядження відкривається на {1}-му рівні довіри. У ворона чотири місця: голова, шия, спина, лапи.\n\n<b>Голова.</b> Шапки й шоломи відкриваються з рівнями, а інші ворон приносить від Одіна після ритуалу — по одній, і в кожного ворона свої.\n\n<b>Шия, спина, лапи.</b> Тут речі для ворона, які лежать у твоїй сумці. Клік надіває річ (вона переходить із сумки на ворона), клік по круглому слоту — знімає назад у сумку. Речі з воронячого столу дають ворону свою силу; речі з просунутого столу він дасть надіти лише з {2}-го рівня довіри.\n\n<b>Торба</b> (на спині). Кнопка «Торба» відкриває її поруч із сумкою: поклади їжу для цього ворона, до {3} шматків (у похідній — до {4}). Коли він зголодніє, поїсть із неї сам.\n\nВорона у вікні можна крутити мишею. Точка — річ, якої ти ще не бачи{{в|ла}}.",
                                   head, 3, 5, 5, 10);
            }
        }
        /// <summary>
        /// Takes over the tip for h at once, replacing any earlier hover.
        /// </summary>
        internal static void HoverOn(RavenBookHover h, Vector2 screen)
        { _hover = h; _pointer = screen; ShowTip(); }
        /// <summary>
        /// Moves reported by an element that is not the current hover are ignored. MoveTip reads
        /// _pointer later.
        /// </summary>
        internal static void HoverMove(RavenBookHover h, Vector2 screen)
        { if (_hover == h) _pointer = screen; }   // Підказку не перемальовую кожен кадр
        /// <summary>
        /// On leaving a nested element, the tip falls back to the nearest enabled RavenBookHover
        /// above it, so the outer element's tip comes back. The search starts from the parent
        /// because GetComponentInParent also checks the object itself.
        /// </summary>
        internal static void HoverOff(RavenBookHover h)
        {
            // A stale exit from an element that has already lost the hover must not hide the new
            // owner's tip.
            if (_hover != h) return;

            var outer = h != null && h.isActiveAndEnabled && h.transform.parent != null
                ? h.transform.parent.GetComponentInParent<RavenBookHover>() : null;
            if (outer != null && outer.isActiveAndEnabled) { _hover = outer; ShowTip(); }
            else HideTip();
        }

        static void ShowTip()
        {
            // Without a tip object or a text source there is nothing to show. Exceptions from the
            // Text or Icons delegates are swallowed and treated as no text or no icons.
            if (_tip == null || _hover == null || _hover.Text == null) { HideTip(); return; }
            string text;
            try { text = _hover.Text(); } catch { text = null; }
            if (string.IsNullOrEmpty(text)) { HideTip(); return; }
            text = Grammar.Fix(text);
            _tipText.text = text;

            List<RavenBookHover.Icon> icons = null;
            try { if (_hover.Icons != null) icons = _hover.Icons(); } catch { icons = null; }
            int count = icons != null ? icons.Count : 0;
            int cols = Mathf.Min(TipIconCols, count);
            // This is ceiling division. With 7 icons and 4 columns, rows = (7+3)/4 = 2. With 3
            // icons, cols = min(TipIconCols, 3) = 3 and rows = 1.
            int rows = cols > 0 ? (count + cols - 1) / cols : 0;

            // The text is first measured with a width limit of 420. Width is the narrower of 420
            // and that measure, but at least the icon grid's width, plus 28 padding. The text is
            // then measured again at the final inner width to get its wrapped height. Text that
            // prefers 600 becomes a 448-wide tip wrapping at 420.
            var wide = _tipText.GetPreferredValues(text, 420f, 0f);
            float width = Mathf.Max(Mathf.Min(420f, wide.x), cols * TipIconCell) + 28f;
            var fit = _tipText.GetPreferredValues(text, width - 28f, 0f);
            // Adds an 8-pixel gap between the text and the icon rows below it.
            float iconsH = rows > 0 ? rows * TipIconCell + 8f : 0f;
            _tip.sizeDelta = new Vector2(width, fit.y + 24f + iconsH);
            // Lifts the bottom of the text by the icon strip's height, so the text sits above the
            // icons at the tip's bottom.
            _tipText.rectTransform.offsetMin = new Vector2(TalkHang, GiftGap + iconsH);
            TipIcons(icons, cols);
            _tip.gameObject.SetActive(true);
            // As the last sibling the tip draws above every other child of its parent.
            _tip.SetAsLastSibling();
            // unscaledTime ignores timeScale, so the tip text still refreshes each second while
            // the game is paused.
            _tipRenew = Time.unscaledTime + 1f;
            MoveTip();
        }

        static void HideTip()
        {
            _hover = null;
            if (_tip != null) _tip.gameObject.SetActive(false);
        }

        static void MoveTip()
        {
            if (_tip == null || !_tip.gameObject.activeSelf) return;
            // A hovered element that was disabled or destroyed takes its tip away with it.
            if (_hover == null || !_hover.isActiveAndEnabled) { HideTip(); return; }
            // ShowTip ends by calling MoveTip, so the rebuild also handles placement.
            if (Time.unscaledTime >= _tipRenew) { ShowTip(); return; }
            // Converts the pointer into _over's local space. If that fails, the tip keeps its last
            // position.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_over, _pointer, _cam, out var local)) return;

            var size = _tip.sizeDelta;
            // The bounds are in _over's local units. The code treats anchoredPosition as the tip's
            // top-left corner.
            float left = -612f, right = 612f, bottom = -58f, top = 806f;
            float x = local.x + 18f;
            float y = local.y - 18f;
            // Flips the tip to the pointer's left when it would pass the right edge. At pointer x
            // 500 with width 300: 518 + 300 = 818 > 612, so x becomes 500 - 18 - 300 = 182.
            if (x + size.x > right) x = local.x - 18f - size.x;
            // Pushes the tip up when it would pass the bottom. At pointer y 0 with height 200:
            // -218 < -58, so y becomes 142.
            if (y - size.y < bottom) y = bottom + size.y;
            // The left and top clamps run last, so they win when the tip is larger than the space.
            x = Mathf.Max(left, x);
            y = Mathf.Min(top, y);
            _tip.anchoredPosition = new Vector2(x, y);
        }

        static void TipIcons(List<RavenBookHover.Icon> icons, int cols)
        {
            // The icon strip is created once, anchored across the tip's bottom edge. It is inset
            // TalkHang on the left, 14 on the right, and raised by GiftGap.
            if (_tipIcons == null)
            {
                _tipIcons = Rect("Icons", _tip);
                _tipIcons.anchorMin = new Vector2(0f, 0f);
                _tipIcons.anchorMax = new Vector2(1f, 0f);
                _tipIcons.pivot = new Vector2(0f, 0f);
                _tipIcons.offsetMin = new Vector2(TalkHang, GiftGap);
                _tipIcons.offsetMax = new Vector2(-14f, GiftGap);
            }
            for (int i = _tipIcons.childCount - 1; i >= 0; i--)
            {
                var old = _tipIcons.GetChild(i).gameObject;
                // Destroy only takes effect at the end of the frame, so old icons are hidden first
                // to keep them from drawing alongside the new ones.
                old.SetActive(false);
                UnityEngine.Object.Destroy(old);
            }

            int count = icons != null ? icons.Count : 0;
            int rows = cols > 0 ? (count + cols - 1) / cols : 0;
            _tipIcons.sizeDelta = new Vector2(0f, rows * TipIconCell);
            for (int i = 0; i < count; i++)
            {
                var cell = Rect("Icon", _tipIcons);
                cell.anchorMin = cell.anchorMax = new Vector2(0f, 1f);
                cell.pivot = new Vector2(0f, 1f);
                cell.sizeDelta = new Vector2(TipIconCell - 4f, TipIconCell - 4f);
                // Icon i goes to column i % cols and row i / cols, counted down from the top. With
                // 4 columns, icon 5 sits one cell right and one cell down. Cells are 4 smaller
                // than the step, leaving a 4-pixel gap.
                cell.anchoredPosition = new Vector2(i % cols * TipIconCell, -(i / cols) * TipIconCell);
                var img = cell.gameObject.AddComponent<Image>();
                img.sprite = icons[i].Sprite;
                img.preserveAspect = true;
                img.raycastTarget = false;
                // Icons that are not lit are drawn at 30% opacity.
                img.color = icons[i].Lit ? Color.white : new Color(1f, 1f, 1f, 0.3f);
                // The star is laid over the whole cell and aligned to its top-right corner.
                if (icons[i].Star)
                {
                    var star = T(cell, "★", TalkHang, Gold, F.Body, TextAlignmentOptions.TopRight);
                    Stretch(star.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
                }
            }
        }

        static void TipIcons(GameObject g, Func<string> text, Func<List<RavenBookHover.Icon>> icons)
        {
            // Tip makes sure the RavenBookHover exists, so it can safely be fetched here to set
            // the icon source.
            Tip(g, text);
            g.GetComponent<RavenBookHover>().Icons = icons;
        }

        /// <summary>
        /// The object must take raycasts to get hover events. An existing Graphic is switched on
        /// for that; otherwise a fully transparent Image is added as the hit area. An existing
        /// hover component is reused, so a second call replaces the text.
        /// </summary>
        static void Tip(GameObject g, Func<string> text)
        {
            var graphic = g.GetComponent<Graphic>();
            if (graphic != null) graphic.raycastTarget = true;
            else g.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
            var hover = g.GetComponent<RavenBookHover>();
            if (hover == null) hover = g.AddComponent<RavenBookHover>();
            hover.Text = text;
        }

        /// <summary>
        /// Each style falls back first to the body font, then to _gameFont. The result is null only
        /// if all of them are missing.
        /// </summary>
        static TMP_FontAsset FontOf(F f)
        {
            switch (f)
            {
                case F.Head: return BookArt.Heading ?? BookArt.Body ?? _gameFont;
                case F.Italic: return BookArt.Italic ?? BookArt.Body ?? _gameFont;
                case F.Rune: return BookArt.Runic ?? BookArt.Body ?? _gameFont;
                default: return BookArt.Body ?? _gameFont;
            }
        }

        static string HeadName()
        {
            var font = FontOf(F.Head);
            return font != null ? font.name : "";
        }

        /// <summary>
        /// Creates a child named "Text" that wraps, reads rich text, and runs its text through
        /// Grammar.Fix. It does not take raycasts, so it never steals hover from its parent.
        /// </summary>
        static TMP_Text T(Transform parent, string text, float size, Color color,
                          F font = F.Body, TextAlignmentOptions align = TextAlignmentOptions.TopLeft)
        {
            var r = Rect("Text", parent);
            var asset = FontOf(font);
            var t = SpeechCard.NewText(r.gameObject, asset);
            // When no italic font is loaded, FontOf gave the body or game font, so italic is faked
            // with the font style.
            if (font == F.Italic && BookArt.Italic == null) t.fontStyle = FontStyles.Italic;
            t.fontSize = size;
            t.alignment = align;
            t.color = color;
            t.richText = true;
            t.textWrappingMode = TextWrappingModes.Normal;
            t.raycastTarget = false;
            t.text = Grammar.Fix(text);
            return t;
        }

        /// <summary>
        /// Makes the text a single line that ends in an ellipsis. A zero minimum and preferred
        /// width with a flexible width of at least 1 makes layouts give it leftover space, not its
        /// full text width. BookFit gets the range from min up to the current size, with Min capped
        /// at the current size: size 18 with min 22 gives 18 to 18.
        /// </summary>
        static TMP_Text Shrink(TMP_Text t, float min)
        {
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.enableAutoSizing = false;
            t.overflowMode = TextOverflowModes.Ellipsis;
            var le = t.GetComponent<LayoutElement>();
            if (le == null) le = t.gameObject.AddComponent<LayoutElement>();
            le.minWidth = 0f;
            le.preferredWidth = 0f;
            if (le.flexibleWidth < 1f) le.flexibleWidth = 1f;
            var fit = t.gameObject.AddComponent<BookFit>();
            fit.Text = t;
            fit.Max = t.fontSize;
            fit.Min = Mathf.Min(min, t.fontSize);
            return t;
        }

        /// <summary>
        /// The child copies the parent's layer. SetParent with false keeps its local defaults
        /// rather than its world position.
        /// </summary>
        static RectTransform Rect(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.layer = parent.gameObject.layer;
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        /// <summary>
        /// A full-stretch image that takes no raycasts.
        /// </summary>
        static Image Img(Transform parent, string name, Sprite sprite, Color color)
        {
            var img = Rect(name, parent).gameObject.AddComponent<Image>();
            Stretch(img.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            img.sprite = sprite;
            img.color = color;
            img.raycastTarget = false;
            return img;
        }

        /// <summary>
        /// Fills r with a sliced rounded sprite. An outline child is added only when width &gt; 0
        /// and the line colour is visible. The outline ignores layout, so layout groups on r do not
        /// treat it as an element.
        /// </summary>
        static void Box(RectTransform r, float radius, Color fill, Color line, float width)
        {
            var img = r.gameObject.GetComponent<Image>();
            if (img == null) img = r.gameObject.AddComponent<Image>();
            img.sprite = BookArt.RoundFine(radius, false);
            img.type = Image.Type.Sliced;
            img.color = fill;
            if (width <= 0f || line.a <= 0f) return;

            var edge = Rect("Line", r).gameObject.AddComponent<Image>();
            Stretch(edge.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            edge.sprite = BookArt.FrameFine(radius, width, false);
            edge.type = Image.Type.Sliced;
            edge.color = line;
            edge.raycastTarget = false;
            edge.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
        }

        /// <summary>
        /// The pattern seed starts at the sibling index and becomes seed*31 + ch for each name
        /// character; overflow wraps and the sign bit is then cleared. For name "Ab" at index 1:
        /// (1*31+65)*31+98 = 3074. Moving a rect to another index changes its pattern.
        /// </summary>
        static void Torn(RectTransform r, Color fill, Color line, float width = 1f)
        {
            var img = r.gameObject.GetComponent<Image>();
            if (img == null) img = r.gameObject.AddComponent<Image>();
            int seed = r.GetSiblingIndex();
            foreach (char ch in r.name) seed = seed * 31 + ch;
            seed &= int.MaxValue;
            img.sprite = BookArt.TornFill(seed);
            img.type = Image.Type.Tiled;
            img.color = fill;
            if (width <= 0f || line.a <= 0f) return;

            var edge = Rect("Line", r).gameObject.AddComponent<Image>();
            Stretch(edge.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            // The standard card line colour is faded to 32% alpha on torn edges.
            if (line == BookArt.CardLine) line = A(line, 0.32f);
            edge.sprite = BookArt.TornLine(width, seed);
            edge.type = Image.Type.Tiled;
            edge.color = line;
            edge.raycastTarget = false;
            edge.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
        }

        /// <summary>
        /// The tilt is ((hash &amp; int.MaxValue) % 5 - 2) * 0.6 degrees, one of -1.2, -0.6, 0, 0.6
        /// or 1.2. A null or empty seed gives hash 0, so -2 * 0.6 = -1.2 degrees.
        /// </summary>
        static void Pinned(RectTransform r, Color fill, Color corners, string seed)
        {
            int hash = 0;
            foreach (char ch in seed ?? "") hash = hash * 31 + ch;
            r.localRotation = Quaternion.Euler(0f, 0f, ((hash & int.MaxValue) % 5 - 2) * 0.6f);

            var sheet = Img(r, "Sheet", BookArt.SheetFill, fill);
            sheet.type = Image.Type.Tiled;
            sheet.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;

            // Corners run top-left, top-right, bottom-right, bottom-left, matching the index
            // passed to PhotoCorner.
            var at = new[] { new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f), new Vector2(0f, 0f) };
            for (int i = 0; i < 4; i++)
            {
                var corner = Img(r, "Corner" + i, BookArt.PhotoCorner(i), corners);
                var cr = corner.rectTransform;
                cr.anchorMin = cr.anchorMax = cr.pivot = at[i];
                cr.sizeDelta = new Vector2(ChipTitleH, ChipTitleH);
                // Shifts each corner 4 pixels outward on both axes, so it sits over the sheet's
                // edge.
                cr.anchoredPosition = new Vector2(at[i].x > 0.5f ? 4f : -4f, at[i].y > 0.5f ? 4f : -4f);
                corner.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            }
        }

        /// <summary>
        /// A square wax seal of the given size. alpha below 1 fades the whole seal through a
        /// CanvasGroup. The shadow reaches 12 below and 4 above the seal. kind picks the wax
        /// colours for "munin", "hugin", "stone" or any other value.
        /// </summary>
        static RectTransform SealButton(Transform parent, string caption, string kind, float size, float font,
                                        Action click, bool enabled, float alpha)
        {
            var seal = Rect("Seal", parent);
            Fixed(seal.gameObject, size, size);
            if (alpha < 1f) seal.gameObject.AddComponent<CanvasGroup>().alpha = alpha;

            var shadow = Img(seal, "Shadow", BookArt.SoftDisc, new Color(0f, 0f, 0f, 0.35f));
            Stretch(shadow.rectTransform, Vector2.zero, Vector2.one, new Vector2(-8f, -12f), new Vector2(8f, 4f));

            var wax = kind == "munin" ? BookArt.Seal(BookArt.Munin, BookArt.MuninDark)
                    : kind == "hugin" ? BookArt.Seal(BookArt.Hugin, BookArt.HuginDark)
                    : kind == "stone" ? BookArt.Seal(C("#8a7a5a"), C("#5a4a30"))
                    : BookArt.Seal(C("#6a5a40"), C("#5a4a30"));
            var face = Img(seal, "Face", wax, Color.white);
            face.raycastTarget = true;

            var label = T(face.transform, caption, font, SealInk, F.Head, TextAlignmentOptions.Center);
            Stretch(label.rectTransform, Vector2.zero, Vector2.one,
                    new Vector2(size * 0.12f, size * 0.1f), new Vector2(-size * 0.12f, -size * 0.1f));
            label.enableAutoSizing = true;
            label.fontSizeMin = Mathf.Min(11f, font);
            label.fontSizeMax = font;
            // Negative line spacing keeps captions that wrap to two lines within the seal.
            label.lineSpacing = -18f;

            // With no click and enabled set, the seal is a glowing marker with no Button at all. A
            // null click with enabled false gives a greyed, non-clickable button instead.
            if (click == null && enabled)
            {
                face.gameObject.AddComponent<BookGlow>();
                return seal;
            }

            var button = face.gameObject.AddComponent<Button>();
            button.targetGraphic = face;
            Tint(button);
            button.interactable = enabled;
            if (click != null) button.onClick.AddListener(() => click());
            return seal;
        }

        /// <summary>
        /// A pill-shaped button sized by its caption through a horizontal layout. When disabled it
        /// has a transparent fill and grey ink, and it ignores clicks.
        /// </summary>
        static RectTransform OutlineButton(Transform parent, string caption, Action click, bool enabled = true)
        {
            var r = Rect("Button", parent);
            HBox(r, 0f, TextAnchor.MiddleCenter, 16, 16, 5, 6);
            var ink = enabled ? Ink : InkGrey;
            Box(r, 6f, enabled ? BookArt.Initial : new Color(0f, 0f, 0f, 0f), ink, 1.5f);
            T(r, caption, BoardDown, ink, F.Head, TextAlignmentOptions.Center).textWrappingMode = TextWrappingModes.NoWrap;

            var button = r.gameObject.AddComponent<Button>();
            button.targetGraphic = r.GetComponent<Image>();
            Tint(button);
            button.interactable = enabled;
            button.onClick.AddListener(() => click());
            return r;
        }

        /// <summary>
        /// An ink-filled button with paper-coloured text. Zero width and a transparent line skip
        /// the outline. It is always interactable.
        /// </summary>
        static RectTransform DarkButton(Transform parent, string caption, Action click)
        {
            var r = Rect("Button", parent);
            HBox(r, 0f, TextAnchor.MiddleCenter, 14, 14, 5, 6);
            Box(r, 6f, Ink, new Color(0f, 0f, 0f, 0f), 0f);
            T(r, caption, BoardDown, Paper, F.Head, TextAlignmentOptions.Center).textWrappingMode = TextWrappingModes.NoWrap;

            var button = r.gameObject.AddComponent<Button>();
            button.targetGraphic = r.GetComponent<Image>();
            Tint(button);
            button.onClick.AddListener(() => click());
            return r;
        }
    }
}
