using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WeldaVex
{
    internal static partial class RavenBook
    {
        private static void PageGifts(ItemDrop.ItemData hugin, ItemDrop.ItemData munin)
        {
            foreach (bool m in new[] { true/*Munin*/, false/*Hugin*/ })
            {
                ItemDrop.ItemData item = m ? munin : hugin;
                RectTransform col = Column(m ? "Munin" : "Hugin", ColumnX(m), RowNorov, ColumnW, 12);
                if (item != null) GiftsPage(col, m, item);
                else EmptyPage(col, m, false);
            }
        }

        // One raven's page: the heading, the ring of gifts around the raven,
        // and the passive and closed gifts below it.
        private static void GiftsPage(RectTransform col, bool m, ItemDrop.ItemData item)
        {
            RectTransform head = Rect("Head", col);
            HBox(head, 12, TextAnchor.LowerCenter, 0, 0, 2);
            T(head, Plugin.RavenName(m), 34, BookArt.RavenInk(m), F.Head, TextAlignmentOptions.TopLeft).textWrappingMode = TextWrappingModes.NoWrap;
            T(head, m ? Lang.T("дари ворона пам'яті") : Lang.T("дари ворона думки"), 16, Brown, F.Italic, TextAlignmentOptions.TopLeft).textWrappingMode = TextWrappingModes.NoWrap;

            int trust = Trust.Level(item);
            List<RavenAbility> circle = new List<RavenAbility>(), rest = new List<RavenAbility>(), shut = new List<RavenAbility>();
            foreach (RavenAbility a in BookOrder())
            {
                if (a.Munin != m) continue;
                // A gift is closed when it is a stub or opens above the current trust; trust is
                // raised to at least 1 here, so level-one gifts show on the ring even at trust
                // zero and are dimmed there instead.
                if (RavenAbilities.Stub(a) || RavenAbilities.UnlockLevel(a) > Mathf.Max(1, trust)) shut.Add(a);
                else if (a.Passive) rest.Add(a); else circle.Add(a);
            }

            RectTransform ring = Rect("Ring", col);
            Fixed(ring.gameObject, -1, RingH);
            float cw, ch;
            List<Vector2> places = RingPlaces(circle.Count, ColumnW, RingH, out cw, out ch);
            DashedRing(ring, (ColumnW - cw) * .5f, (RingH - ch) * .5f);
            Dial(ring, m, item);
            for (int i = 0; i < circle.Count; i++) GiftCard(ring, circle[i], trust, places[i], cw, ch);
            // With nothing passive or closed, no row or group is built below the ring.
            if (rest.Count + shut.Count == 0) return;

            // Up to three passive and closed gifts share one row; more get
            // groups of their own below each other.
            if (rest.Count + shut.Count <= 3)
            {
                RectTransform row = Rect("Rest", col);
                HBox(row, 16, TextAnchor.UpperLeft);
                if (rest.Count > 0) ChipGroup(row, Lang.T("Пасивні"), rest, false, rest.Count);
                if (shut.Count > 0) ChipGroup(row, Lang.T("Закриті"), shut, true, shut.Count);
            }
            else
            {
                // When split, the passive group wraps past three chips per row and the closed
                // group past four.
                if (rest.Count > 0) ChipGroup(col, Lang.T("Пасивні"), rest, false, 3);
                if (shut.Count > 0) ChipGroup(col, Lang.T("Закриті"), shut, true, 4);
            }
        }

        // The gifts, and the largest cards on an ellipse in the ring that leave
        // room around them. Two starting offsets along the ellipse are tried.
        private static List<Vector2> RingPlaces(int n, float W, float H, out float cw, out float ch)
        {
            cw = 140; ch = 118;
            List<Vector2> best = null;
            float bestW = 0;
            foreach (float off in new[] { 0f, .5f })
                for (float s = 140; s >= 88; s -= 2)
                {
                    // Sizes are tried largest first, so once this offset's size is no larger than
                    // the best already found, no smaller one can win and the search stops; the
                    // first offset therefore keeps ties.
                    if (s <= bestW) break;
                    // Height follows width at a fixed ratio, so a 140 wide card is 118 high and an
                    // 88 wide card is 74 high, the same pair used as the fallback below.
                    float e = Mathf.Round(s * .84f);
                    // The radii subtract the card's own size, so a card centred on the ellipse
                    // keeps its outer edge inside the ring's box.
                    List<Vector2> p = Ellipse(n, (W - s) * .5f, (H - e) * .5f, off);
                    if (!RingFits(p, s, e)) continue;
                    best = p; bestW = s; cw = s; ch = e;
                    break;
                }
            // When no size from 140 down to 88 fits, the smallest card is placed anyway at offset
            // zero, even though cards may then touch the dial or each other.
            if (best == null) { cw = 88; ch = 74; best = Ellipse(n, (W - cw) * .5f, (H - ch) * .5f, 0); }
            return best;
        }

        private static List<Vector2> Ellipse(int n, float rx, float ry, float off)
        {
            // By arc length: the path is sampled finely and measured, so the
            // gaps are what the eye sees.
            const int Steps = 720;
            float[] arc = new float[Steps + 1];
            // The path starts at the top, angle zero, where sine gives x 0 and cosine gives y ry;
            // the points placed below use the same formula so they lie on the measured curve.
            Vector2 prev = new Vector2(0, ry);
            for (int j = 1; j <= Steps; j++)
            {
                float a = j * Mathf.PI * 2 / Steps;
                Vector2 c = new Vector2(Mathf.Sin(a) * rx, Mathf.Cos(a) * ry);
                arc[j] = arc[j - 1] + (c - prev).magnitude;
                prev = c;
            }
            List<Vector2> points = new List<Vector2>();
            int cut = 0;
            for (int i = 0; i < n; i++)
            {
                // With an offset of .5 the first card sits half a gap along the path instead of at
                // the top, which can move cards clear of the dial; Max(1, n) guards the division,
                // and with n of zero no point is asked for.
                float want = arc[Steps] * (i + off) / Mathf.Max(1, n);
                while (cut < Steps && arc[cut] < want) cut++;
                float a = cut * Mathf.PI * 2 / Steps;
                points.Add(new Vector2(Mathf.Sin(a) * rx, Mathf.Cos(a) * ry));
            }
            return points;
        }

        // A place fits when the raven in the middle and every card keep to
        // their sides of the ring.
        // Older copy; 003_WeldaVex/src/RavenBook.6.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
        private static bool RingFits(List<Vector2> p, float w, float h)
        {
            for (int i = 0; i < p.Count; i++)
            {
                // A card overlaps the central dial when it is within half its width plus 95 across
                // and within half its height plus ArcSpan up or down; both must hold for a clash.
                if (Mathf.Abs(p[i].x) < w * .5f + 95 && Mathf.Abs(p[i].y) < h * .5f + ArcSpan) return false;
                for (int j = i + 1; j < p.Count; j++)
                    if (Mathf.Abs(p[i].x - p[j].x) < w + 6 && Mathf.Abs(p[i].y - p[j].y) < h + 6) return false;
            }
            return true;
        }

        // The orbit itself, so the eye sees that the gifts circle the raven:
        // a dashed ellipse, not a glow of light.
        private static void DashedRing(RectTransform ring, float rx, float ry)
        {
            Color ink = A(Brown, .32f);
            for (int i = 0; i < 64; i++)
            {
                float a = i * Mathf.PI * 2 / 64;
                Image dash = Img(ring, "Dash", null, ink);
                RectTransform r = dash.rectTransform;
                r.anchorMin = r.anchorMax = r.pivot = new Vector2(.5f, .5f);
                r.sizeDelta = new Vector2(5, 1.6f);
                r.anchoredPosition = new Vector2(Mathf.Sin(a) * rx, Mathf.Cos(a) * ry);
                // This is the tangent of the ellipse at the angle, the derivative of (sin a · rx,
                // cos a · ry), so each dash lies along the curve.
                Vector2 I = new Vector2(Mathf.Cos(a) * rx, -Mathf.Sin(a) * ry);
                r.localRotation = Quaternion.Euler(0, 0, Mathf.Atan2(I.y, I.x) * Mathf.Rad2Deg);
            }
        }

        // The focus of the ring: the oval and its line, the raven's power as a
        // ring filling around it, and the raven's portrait on a dark disc.
        private static void Dial(RectTransform ring, bool m, ItemDrop.ItemData item)
        {
            Image oval = Img(ring, "Oval", BookArt.Circle, new Color(1f, .98f, .92f, .28f));
            Centre(oval.rectTransform, Vector2.zero, new Vector2(196, 136));
            Image line = Img(ring, "OvalLine", BookArt.Ring(.006f), A(Brown, .22f));
            Centre(line.rectTransform, Vector2.zero, new Vector2(196, 136));
            // The ring fills with the raven's current power against its strength.
            Vector2 mark = new Vector2(0, 10);
            Image track = Img(ring, "Track", BookArt.Ring(.09f), A(Brown, .16f));
            Centre(track.rectTransform, mark, new Vector2(104, 104));
            Image fill = Img(ring, "Fill", BookArt.Ring(.09f), BookArt.RavenInk(m));
            Centre(fill.rectTransform, mark, new Vector2(104, 104));
            fill.type = Image.Type.Filled;
            fill.fillMethod = Image.FillMethod.Radial360;
            fill.fillOrigin = (int)Image.Origin360.Top;
            fill.fillClockwise = true;
            Image rim = Img(ring, "Rim", BookArt.Circle, C("#5a3a20"));
            Centre(rim.rectTransform, mark, new Vector2(82, 82));
            Image disc = Img(ring, "Disc", BookArt.Circle, m ? BookArt.MuninDark : BookArt.HuginDark);
            Centre(disc.rectTransform, mark, new Vector2(76, 76));

            Image bird = Img(ring, "Raven", BookArt.Portrait(m) ?? RavenItem.Icon(m), Color.white);
            Centre(bird.rectTransform, mark, new Vector2(ArcSpan, ArcSpan));
            // The sprite is a square with the raven standing in it: fit, not stretch.
            bird.preserveAspect = true;
            TMP_Text words = T(ring, "", 17, Brown, F.Body, TextAlignmentOptions.Center);
            words.textWrappingMode = TextWrappingModes.NoWrap;
            Centre(words.rectTransform, new Vector2(0, -50), new Vector2(190, 24));

            string hex = "#" + ColorUtility.ToHtmlStringRGB(BookArt.RavenInk(m));
            Action show = () =>
            {
                // The action stays in Live after the page is torn down; Unity's null check on
                // destroyed components keeps it from touching them.
                if (fill == null || words == null) return;
                // Strength is floored at 1 so an empty or zero strength cannot divide by zero; a
                // full gauge therefore means power at or above that floor.
                float cur = Power.Get(item), cap = Mathf.Max(1, Trust.Strength(item));
                fill.fillAmount = Mathf.Clamp01(cur / cap);
                words.text = Lang.F("<b><color={0}>{1}</color></b> / {2} сили",
                    hex, Mathf.FloorToInt(cur), Mathf.RoundToInt(cap));
            };
            // Run once now so the gauge is right on the first frame, then on every live refresh.
            show(); Live.Add(show);
            Tip(words.gameObject, () => Lang.F("<b>Сила {0}</b>\n\n{1}",
                Plugin.RavenNameGen(m), Power.Describe(item, m, true)));
            Tip(disc.gameObject, () => Lang.F("<b>Сила {0}</b>\n\n{1}",
                Plugin.RavenNameGen(m), Power.Describe(item, m, true)));
        }

        private static void Centre(RectTransform r, Vector2 pos, Vector2 size)
        {
            r.anchorMin = r.anchorMax = r.pivot = new Vector2(.5f, .5f);
            r.anchoredPosition = pos; r.sizeDelta = size;
        }
#endif

        private static void ChipGroup(Transform parent, string title, List<RavenAbility> list, bool shut, int cols)
        {
            RectTransform grp = Rect(shut ? "Shut" : "Passive", parent);
            VBox(grp, 4, TextAnchor.UpperLeft);
            // Inside a row, each group takes a share of the width by its chip count.
            if (parent.GetComponent<HorizontalLayoutGroup>() != null)
                grp.gameObject.AddComponent<LayoutElement>().flexibleWidth = list.Count;

            T(grp, title, 17, Brown, F.Head, TextAlignmentOptions.TopLeft);
            RectTransform row = Rect("Chips", grp);
            // Few chips sit in one row; more go into a grid of equal cells
            // that fits the column.
            GridLayoutGroup grid = null;
            if (list.Count <= cols)
                HBox(row, 8, TextAnchor.MiddleLeft);
            else
            {
                grid = row.gameObject.AddComponent<GridLayoutGroup>();
                // Cell width splits the column among the columns after the 8 unit gaps, floored to
                // whole units so the row never exceeds the column.
                grid.cellSize = new Vector2(Mathf.Floor((ColumnW - (cols - 1) * 8) / cols), 44);
                grid.spacing = new Vector2(8, 8);
                grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
                grid.constraintCount = cols;
            }
            foreach (RavenAbility a in list)
            {
                // The loop variable is copied so each tooltip closure keeps its own gift under
                // older C# foreach capture rules.
                RavenAbility ab = a;
                RectTransform t = Rect("Chip_" + a.Id, row);
                HBox(t, 6, TextAnchor.MiddleLeft, 8, 8, 5, 5);
                Torn(t, shut ? new Color(.88f, .84f, .76f, .8f) : BookArt.Card, BookArt.CardLine);
                // The grid sizes its cells; where it does not (a short list), the
                // chip still takes a whole cell's shape, not the words' width.
                if (grid == null)
                {
                    LayoutElement cell = t.gameObject.AddComponent<LayoutElement>();
                    cell.minHeight = cell.preferredHeight = 44;
                    cell.flexibleWidth = 1;
                }

                // The rune on its plate.
                RectTransform st = Rect("Icon", t);
                Fixed(st.gameObject, 30, 30);
                Img(st, "Ring", BookArt.Circle, shut ? C("#8a7a5c") : Ink);
                if (shut)
                {
                    // A closed gift: a grey lock over the plate.
                    Image back = Img(st, "Back", BookArt.Circle, C("#6e6252"));
                    Stretch(back.rectTransform, Vector2.zero, Vector2.one, new Vector2(1.5f, 1.5f), new Vector2(-1.5f, -1.5f));
                    Image lock_ = Img(st, "Lock", BookArt.Lock, C("#d8ccb0"));
                    Stretch(lock_.rectTransform, Vector2.zero, Vector2.one, new Vector2(7, 6), new Vector2(-7, -7));
                }
                else
                {
                    Image icon = Img(st, "Icon", AbilityIcons.For(a.Id, a.Munin), Color.white);
                    Stretch(icon.rectTransform, Vector2.zero, Vector2.one, new Vector2(1, 1), new Vector2(-1, -1));
                    icon.preserveAspect = true;
                }

                RectTransform words = Rect("Words", t);
                VBox(words, -2, TextAnchor.MiddleLeft);
                words.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1;
                // A long name shrinks to stay within its chip.
                Shrink(T(words, a.Plain, 15, shut ? Brown : Ink, F.Head, TextAlignmentOptions.CaplineLeft), 11);
                // A closed gift says how far the way in still is.
                if (shut)
                    Shrink(T(words, RavenAbilities.Stub(a) ? Lang.T("в роботі")
                        : Lang.F("рів. {0}", RavenAbilities.UnlockLevel(a)), 13, Muted, F.Italic,
                        TextAlignmentOptions.CaplineLeft), 10);

                Tip(t.gameObject, () => GiftTip(ab));
            }
        }

        // One gift as a card on the ring: the rune above its name, its price
        // and cooldown below.
        // Older copy; 003_WeldaVex/src/RavenBook.6.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
        private static void GiftCard(RectTransform ring, RavenAbility a, int level, Vector2 pos, float w, float h)
        {
            // Every size on the card scales with this ratio, so a 98 wide card draws at 0.7 of the
            // largest.
            float s = w / 140;  // scale against the largest card
            RectTransform c = Rect("Gift_" + a.Id, ring);
            Centre(c, pos, new Vector2(w, h));
            // A card whose key is being captured draws a gold border and a wide prompt plate
            // instead of its key.
            bool waiting = _capturing == a.Id;
            Torn(c, BookArt.Card, waiting ? GoldInk : BookArt.CardLine, waiting ? 2 : 1);
            // No trust yet: the gift is dimmed.
            if (level == 0) c.gameObject.AddComponent<CanvasGroup>().alpha = .55f;

            VBox(c, 2 * s, TextAnchor.UpperCenter, 6, 6, Mathf.RoundToInt(12 * s), 6).childForceExpandWidth = false;
            RectTransform st = Rect("Icon", c);
            // The rune never shrinks below RowGifts, however small the card gets.
            float r = Mathf.Max(RowGifts, RowNorov * s);
            Fixed(st.gameObject, r, r);
            Img(st, "Ring", BookArt.Circle, Ink);
            Image icon = Img(st, "Icon", AbilityIcons.For(a.Id, a.Munin), Color.white);
            Stretch(icon.rectTransform, Vector2.zero, Vector2.one, new Vector2(1, 1), new Vector2(-1, -1));
            icon.preserveAspect = true;

            // The name as large as the width allows, and smaller past it,
            // not cut off with an ellipsis.
            TMP_Text name = T(c, a.Plain, Mathf.Max(13, 17 * s), Ink, F.Head, TextAlignmentOptions.Center);
            name.enableAutoSizing = true; name.fontSizeMin = 11; name.fontSizeMax = Mathf.Max(13, 17 * s);
            name.textWrappingMode = TextWrappingModes.NoWrap;
            Fixed(name.gameObject, w - 14, Mathf.Max(16, 21 * s));
            TMP_Text price = T(c, RavenAbilities.R(a.Cost()) + " · " + RavenAbilities.Span(a.Cooldown()),
                Mathf.Max(11, 13 * s), Brown, F.Body, TextAlignmentOptions.Center);
            price.textWrappingMode = TextWrappingModes.NoWrap;

            // The key on its own plate at the bottom, outside the card's layout.
            KeyboardShortcut key = RavenKeys.Get(a.Id);
            // The plate is shown only while capturing or when a key is bound; an unbound gift
            // shows none.
            if (waiting || key.MainKey != KeyCode.None)
            {
                // While capturing there is no key yet to clash with, so the list stays empty.
                List<string> clashes = waiting ? new List<string>() : RavenKeys.Clashes(a.Id);
                RectTransform plate = Rect("Key", c);
                // Ignoring layout lets the plate hang 9 units below the card's bottom edge without
                // pushing the name and price up.
                plate.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
                plate.anchorMin = plate.anchorMax = plate.pivot = new Vector2(.5f, 0);
                plate.sizeDelta = new Vector2(waiting ? w - 10 : Mathf.Min(w - 24, 70), 22);
                plate.anchoredPosition = new Vector2(0, -9);
                Box(plate, 4, waiting ? C("#3a2c1c") : C("#2a1e12"), waiting ? Gold : C("#5a4a30"), 1);
                // The plate takes no raycasts, so clicks and hovers on it reach the card.
                plate.GetComponent<Image>().raycastTarget = false;
                TMP_Text label = T(plate, (waiting ? Lang.T("Натисни клавішу…") : RavenKeys.Label(key))
                    + (clashes.Count > 0 ? " <color=#FF6B6B><b>!</b></color>" : ""),
                    14, waiting ? Gold : Paper, F.Head, TextAlignmentOptions.Center);
                label.enableAutoSizing = true; label.fontSizeMin = 10; label.fontSizeMax = 14;
                label.textWrappingMode = TextWrappingModes.NoWrap;
                Stretch(label.rectTransform, Vector2.zero, Vector2.one, new Vector2(4, 0), new Vector2(-4, 0));
            }

            // Clicking starts capture for this gift and redraws the current tab so the card shows
            // its waiting state.
            Clickable(c.gameObject, () => { _capturing = a.Id; Show(_tab, true); });
            Tip(c.gameObject, () => GiftTip(a) + "\n\n<color=#8C93A1>"
                + (waiting ? Lang.T("Натисни клавішу (можна з Shift, Ctrl чи Alt) · Esc — скасувати · Backspace — прибрати")
                : key.MainKey == KeyCode.None ? Lang.T("Клік — призначити клавішу.")
                : Lang.F("Клік — змінити клавішу ({0}).", RavenKeys.Label(key))) + "</color>"
                + (!waiting && key.MainKey != KeyCode.None && RavenKeys.Clashes(a.Id).Count > 0
                ? Lang.F("\n\n<color=#FF6B6B>!</color> Також на цій клавіші: {0}. Спрацює і те, і дар — клавіші воронів нічого не забирають у гри й інших модів.",
                    string.Join(", ", RavenKeys.Clashes(a.Id).ToArray())) : ""));

            // The raven's signal on its own card.
            Image d = Img(c, "Dot", BookArt.Circle, DotReady);
            d.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            d.rectTransform.anchorMin = d.rectTransform.anchorMax = d.rectTransform.pivot = new Vector2(1, 1);
            d.rectTransform.sizeDelta = new Vector2(10, 10);
            d.rectTransform.anchoredPosition = new Vector2(-10, -10);
            Image ring2 = Img(d.rectTransform, "Ring", BookArt.Circle, new Color(.227f, .141f, .078f, .5f));
            Stretch(ring2.rectTransform, Vector2.zero, Vector2.one, new Vector2(-1.5f, -1.5f), new Vector2(1.5f, 1.5f));
            // The outline is moved first so the fill, drawn later, sits on top of it.
            ring2.transform.SetAsFirstSibling();
            Image fill = Img(d.rectTransform, "Fill", BookArt.Circle, DotReady);
            Stretch(fill.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            // The dot's own image is made clear; only its outline and fill are seen.
            d.color = new Color(0, 0, 0, 0);
            Action tick = () => { if (d == null) return; int k = RavenSkills.Dot(a);
                // A dot state of 0 hides the dot; 2 shows the waiting colour, 1 the ready colour,
                // anything else the weak colour.
                d.gameObject.SetActive(k != 0); fill.color = k == 2 ? DotWait : k == 1 ? DotReady : DotWeak; };
            tick(); Live.Add(tick);

            // The gift's level as a roman numeral in the card's corner.
            int lvl = GiftUp.Level(a.Id);
            if (lvl > 0)
            {
                TMP_Text n = T(c, GiftUp.Roman(lvl), 15, GoldInk, F.Head, TextAlignmentOptions.TopLeft);
                n.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
                // The numeral ignores layout and is stretched to the card with a 10 by 8 margin,
                // pinning it in the top-left corner.
                Stretch(n.rectTransform, Vector2.zero, Vector2.one, new Vector2(10, 8), new Vector2(-10, -8));
            }
        }

        // A key binding as a small framed button: click it, then press the key.
        private static RectTransform KeyBox(Transform parent, string id)
        {
            bool waiting = _capturing == id;
            KeyboardShortcut cur = RavenKeys.Get(id);
            bool none = cur.MainKey == KeyCode.None;
            RectTransform box = Rect("Key_" + id, parent);
            List<string> clashes = waiting ? new List<string>() : RavenKeys.Clashes(id);
            string name = waiting ? Lang.T("Натисни клавішу…") : none ? "—" : RavenKeys.Label(cur);
            HBox(box, 0, TextAnchor.MiddleCenter, 7, 7, 2, 4);
            Box(box, 5, waiting ? C("#3a2c1c") : new Color(0, 0, 0, 0), waiting ? Gold : C("#5a4a30"), 1.5f);
            // A thin line under the frame, so it reads as a button.
            Image under = Img(box, "Under", BookArt.Round(5, false), C("#5a4a30"));
            under.type = Image.Type.Sliced;
            under.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            under.rectTransform.anchorMin = new Vector2(0, 0);
            under.rectTransform.anchorMax = new Vector2(1, 0);
            under.rectTransform.pivot = new Vector2(.5f, 0);
            under.rectTransform.sizeDelta = new Vector2(0, 3);
            under.rectTransform.anchoredPosition = Vector2.zero;
            TMP_Text txt = T(box, name, 14, waiting ? Gold : Paper, F.Body, TextAlignmentOptions.Center);
            txt.textWrappingMode = TextWrappingModes.NoWrap;

            Fixed(box.gameObject, -1, RowPerks);
            // A minimum width of 28 keeps a short label such as the dash a clickable size.
            box.gameObject.GetComponent<LayoutElement>().minWidth = 28;
            Clickable(box.gameObject, () => { _capturing = id; Show(_tab, true); });
            // Whether capture is on, the key and its clashes are read when the box is built; the
            // tooltip shows that state until the page is redrawn.
            Tip(box.gameObject, () => waiting
                ? Lang.F("<b>Натисни клавішу</b>\nМожна з Shift, Ctrl чи Alt.\n<color={0}>Esc — скасувати · Backspace — прибрати · клік деінде — скасувати</color>", GreyHex)
                : (none ? Lang.T("<b>Клавіша не задана</b>\nКлікни й натисни клавішу.")
                        : Lang.F("<b>{0}</b>\nКлікни, щоб змінити (Backspace у режимі вибору — прибрати).", RavenKeys.Label(cur)))
                + (clashes.Count > 0
                    ? Lang.F("\n\n<color=#FF6B6B>!</color> Також на цій клавіші: {0}. Спрацює і те, і дар — клавіші воронів нічого не забирають у гри й інших модів.",
                        string.Join(", ", clashes.ToArray())) : ""));
            return box;
        }

        // The tooltip of a gift: its name, price, description, how it opens
        // and its golden-rune levels.
        private static string GiftTip(RavenAbility a)
        {
            string s = "<size=20><color=" + RavenHex(a.Munin) + ">" + a.Plain + "</color></size>";
            if (a.Passive)
                s += Lang.F("\n<color={0}>пасивний — діє сам</color>", DimHex);
            else if (!RavenAbilities.Stub(a))
                s += Lang.F("\n<color={0}>−{1} сили{2} · перезарядка {3}{4}</color>", GoldHex,
                    RavenAbilities.R(a.Cost()), Satiety.CostNote(a.Munin), RavenAbilities.Span(a.Cooldown()),
                    a.Lasts() > 0 ? Lang.F(" · діє {0}", RavenAbilities.Span(a.Lasts())) : "");
            s += "\n\n" + a.Long();
            // A gift opens at a level of trust.
            if (!RavenAbilities.Unlocked(a)) s += "\n\n<color=#8C93A1>"
                + (RavenAbilities.Stub(a) ? Lang.T("ще в роботі") : Lang.F("відкриється на {0}-му рівні довіри", RavenAbilities.UnlockLevel(a))) + "</color>";
            else if (Trust.Worn(a.Munin) != null) s += "\n\n" + RavenSkills.Status(a);
            // Its level in golden runes, once any were ever gained.
            if (GiftUp.Upgradable.Contains(a.Id) && RuneBook.Of(Player.m_localPlayer).GoldEver > 0)
            {
                int lv = GiftUp.Level(a.Id);
                s += Lang.F("\n\n<color={0}>Золоті руни: {1}</color>\n", GoldHex,
                        lv > 0 ? Lang.F("рівень {0}", GiftUp.Roman(lv)) : Lang.T("ще нема"))
                    + GiftUp.LevelsText(a.Id);
            }
            return s;
        }
#endif
    }
}
