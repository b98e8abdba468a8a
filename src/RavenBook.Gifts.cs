/*
 * Builds the Unity UI for the book's gift pages: a raven's power orb, groups of ability chips,
 * gift cards and key chips, and the rich-text tooltip each of them shows. Each builder creates
 * child objects under a given parent, and creation order sets draw order, since later siblings
 * paint over earlier ones. Values that change while the page is open are drawn by closures that
 * run once at build time and are then added to Live. Clicking a gift card or key chip stores a
 * gift id in _capturing and calls Show(_tab, true); the waiting checks in GiftCard and KeyBox
 * compare against that same field.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace WeldaVex
{
    /// <summary>
    /// The raven book.
    /// </summary>
    internal static partial class RavenBook
    {
        // ── Orb ring ──

        /// <summary>Ring ceiling: the orb, its leader, its word, everyone's names — never
        /// two names meeting, never a name meeting the orb.</summary>
        private static bool RingFits(List<Vector2> p, float w, float h)
        {
            // Treats the orb as sitting at the origin and each entry of p as the centre of a w×h
            // card, and returns false at the first clash. An empty list passes. With w=140 and
            // h=60, a card at (0,110) clears the orb zone because 110 is not below 60/2+70=100.
            for (int a = 0; a < p.Count; a++)
            {
                // Orb (76) + its 19px leader + gap + word at orb base + headroom.
                if (Mathf.Abs(p[a].x) < w * 0.5f + 95f && Mathf.Abs(p[a].y) < h * 0.5f + 70f) { return false; }
                // Each unordered pair is tested once because b starts after a.
                for (int b = a + 1; b < p.Count; b++)
                {
                    // Two cards clash when their centres are closer than a card plus a 6px gap on
                    // both axes at once. For example, (150,0) and (280,0) are 130 apart, which is
                    // under 146, so they fail.
                    if (Mathf.Abs(p[a].x - p[b].x) < w + 6f && Mathf.Abs(p[a].y - p[b].y) < h + 6f) { return false; }
                }
            }
            return true;
        }

        /// <summary>
        /// Draws an ellipse with radii rx and ry as 64 short dashes. It starts at 12 o'clock (i=0
        /// gives (0, ry)) and goes clockwise, because x uses sin and y uses cos.
        /// </summary>
        private static void DashedRing(RectTransform ring, float rx, float ry)
        {
            Color c = A(Brown, 0.32f);
            for (int i = 0; i < 64; i++)
            {
                // Steps in equal angles of 2π/64, so the dashes are spread evenly by angle, not by
                // arc length; on a flat oval they sit closer together near the long ends.
                float a = i * Mathf.PI * 2f / 64f;
                Image m = Img(ring, "Dash", null, c);
                RectTransform r = m.rectTransform;
                r.anchorMin = r.anchorMax = r.pivot = new Vector2(0.5f, 0.5f);
                r.sizeDelta = new Vector2(5f, 1.6f);
                r.anchoredPosition = new Vector2(Mathf.Sin(a) * rx, Mathf.Cos(a) * ry);
                // This vector is the derivative of the position with respect to a, so it is the
                // tangent of the ellipse. Rotating the 5px-long dash to its angle lays the dash
                // along the curve. At i=16, a=π/2: the dash sits at (rx,0), the tangent is
                // (0,-ry), the angle is -90°, and the dash stands vertical.
                Vector2 radial = new Vector2(Mathf.Cos(a) * rx, -Mathf.Sin(a) * ry);
                r.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(radial.y, radial.x) * Mathf.Rad2Deg);
            }
        }

        /// <summary>
        /// Builds the power orb as layered siblings, each drawn over the previous one: oval backing
        /// and outline, empty track, filled arc, rim, dark disc, raven portrait, then the readout
        /// text. m picks the MuninDark or HuginDark disc, the ink colour and the portrait. item is
        /// copied into it so the closures below hold it.
        /// </summary>
        private static void Dial(RectTransform ring, bool m, ItemDrop.ItemData item)
        {
            ItemDrop.ItemData it = item;
            // Oval backing: 196×136. PNG Circle + scale
            // read as a dot — vector Oval is a true ellipse.
            Image backing = Img(ring, "Oval", BookArt.Circle, new Color(1f, 0.98f, 0.92f, FoldTime));
            // The backing and its outline share one 196×136 centred box, so the line traces the
            // backing's edge.
            Centre(backing.rectTransform, Vector2.zero, new Vector2(196f, 136f));
            Image backRim = Img(ring, "OvalLine", BookArt.Ring(0.006f), A(Brown, 0.22f));
            Centre(backRim.rectTransform, Vector2.zero, new Vector2(196f, 136f));
            // Empty gauge first, then the orb itself.
            Vector2 gaugePos = new Vector2(0f, AlertCorner);
            Image track = Img(ring, "Track", BookArt.Ring(0.09f), A(Brown, 0.16f));
            Centre(track.rectTransform, gaugePos, new Vector2(104f, 104f));
            Image fill = Img(ring, "Fill", BookArt.Ring(0.09f), BookArt.RavenInk(m));
            Centre(fill.rectTransform, gaugePos, new Vector2(104f, 104f));
            // Power = section growing clockwise from 12 o'clock.
            fill.type = Image.Type.Filled;
            // Radial360 from Top, clockwise, so fillAmount 0.25 covers 12 to 3 o'clock.
            fill.fillMethod = Image.FillMethod.Radial360;
            fill.fillOrigin = (int)Image.Origin360.Top;
            fill.fillClockwise = true;
            Image rim = Img(ring, "Rim", BookArt.Circle, C("#5a3a20"));
            Centre(rim.rectTransform, gaugePos, new Vector2(82f, 82f));
            Image disc = Img(ring, "Disc", BookArt.Circle, m ? BookArt.MuninDark : BookArt.HuginDark);
            Centre(disc.rectTransform, gaugePos, new Vector2(76f, 76f));
            // Portrait just inside the disc stroke — readable in the orb body.
            Image image = Img(ring, "Raven", BookArt.Portrait(m) ?? RavenItem.Icon(m), Color.white);
            Centre(image.rectTransform, gaugePos, new Vector2(70f, 70f));
            image.preserveAspect = true;
            // Power readout at the bottom of the ring.
            TMP_Text words = T(ring, "", 17f, Brown, F.Body, TextAlignmentOptions.Center);
            words.textWrappingMode = TextWrappingModes.NoWrap;
            Centre(words.rectTransform, new Vector2(0f, -50f), new Vector2(190f, 24f));
            // The ink colour is turned into an HTML hex string once, so the readout's number can
            // be tinted with a rich-text color tag.
            string hex = "#" + ColorUtility.ToHtmlStringRGB(BookArt.RavenInk(m));
            Action pour = () =>
            {
                // Unity's overloaded == makes destroyed components compare equal to null. A
                // closure still held after its page was torn down therefore returns early instead
                // of touching dead objects.
                if (fill == null || words == null) { return; }
                float p = Power.Get(it);
                // The cap is floored at 1 so p/cap never divides by zero. For example, p=37.6 and
                // strength 50 give fill 0.752 and the text "37 / 50": power is floored, cap is
                // rounded.
                float cap = Mathf.Max(1f, Trust.Strength(it));
                fill.fillAmount = Mathf.Clamp01(p / cap);
                words.text = Lang.F("<b><color={0}>{1}</color></b> / {2} сили", hex, Mathf.FloorToInt(p), Mathf.RoundToInt(cap));
            };
            // Run once now so the first frame is correct, then keep it in Live for later updates.
            pour();
            Live.Add(pour);
            // The readout and the disc get the same tooltip. Its text is built inside a lambda, so
            // it reflects the power description at the moment it is shown.
            Tip(words.gameObject, () => Lang.F("<b>Сила {0}</b>\n\n{1}", Plugin.RavenNameGen(m), Power.Describe(it, m, true)));
            Tip(disc.gameObject, () => Lang.F("<b>Сила {0}</b>\n\n{1}", Plugin.RavenNameGen(m), Power.Describe(it, m, true)));
        }

        /// <summary>
        /// Pins a rect to its parent's centre with a centred pivot, so pos is the offset of its
        /// middle and size is its full width and height.
        /// </summary>
        private static void Centre(RectTransform r, Vector2 pos, Vector2 size)
        {
            r.anchorMin = r.anchorMax = r.pivot = new Vector2(0.5f, 0.5f);
            r.anchoredPosition = pos;
            r.sizeDelta = size;
        }

        /// <summary>
        /// Lays out one titled group of abilities in one of three ways. Badges are a fixed-column
        /// grid of square padlock badges. A list of at most cols items becomes a single
        /// content-sized row. Anything longer becomes a fixed-column grid of equal cells. shut
        /// switches every chip to the locked look.
        /// </summary>
        private static void ChipGroup(Transform parent, string title, List<RavenAbility> list,
            bool shut, int cols, bool badges, float badge = 40f)
        {
            RectTransform group = Rect(shut ? "Shut" : "Passive", parent);
            VBox(group, 4f, TextAnchor.UpperLeft);
            if (parent.GetComponent<HorizontalLayoutGroup>() != null)
            {
                // Only when the groups sit side by side does this apply: plain groups share spare
                // width in proportion to their chip count, so groups of 3 and 1 split it 3:1.
                // Badge groups take none.
                group.gameObject.AddComponent<LayoutElement>().flexibleWidth = badges ? 0f : list.Count;
            }

            if (title != null)
            {
                Fixed(T(group, title, 17f, Brown, F.Head, TextAlignmentOptions.TopLeft).gameObject, -1f, ChipTitleH);
            }

            RectTransform chips = Rect("Chips", group);
            GridLayoutGroup grid = null;
            if (badges)
            {
                grid = chips.gameObject.AddComponent<GridLayoutGroup>();
                grid.cellSize = new Vector2(badge, badge);
                grid.spacing = new Vector2(6f, 6f);
                grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
                grid.constraintCount = cols;
            }
            else if (list.Count <= cols)
            {
                // Pure hug: a fixed-height universal row would float short labels in dead
                // space and bury two-line ones into their neighbours (chips are
                // content-sized).
                HBox(chips, 8f, TextAnchor.MiddleLeft);
            }
            else
            {
                grid = chips.gameObject.AddComponent<GridLayoutGroup>();
                // Cells split ColumnW evenly after the 8px gaps. With a ColumnW of 600 and cols 4,
                // each cell is floor(576/4)=144 wide and ChipH tall.
                grid.cellSize = new Vector2(Mathf.Floor((ColumnW - (cols - 1) * 8f) / cols), ChipH);
                grid.spacing = new Vector2(8f, 6f);
                grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
                grid.constraintCount = cols;
            }

            foreach (RavenAbility a in list)
            {
                // Per-chip copy of the ability for the tooltip closure.
                RavenAbility ab = a;
                RectTransform chip = Rect("Chip_" + a.Id, chips);
                if (badges)
                {
                    Torn(chip, new Color(0.88f, 0.84f, 0.76f, 0.8f), BookArt.CardLine);
                    Image back = Img(chip, "Back", BookArt.Circle, C("#6e6252"));
                    Stretch(back.rectTransform, Vector2.zero, Vector2.one, new Vector2(6f, 6f), new Vector2(-6f, -6f));
                    Image padlock = Img(chip, "Lock", BookArt.Lock, C("#d8ccb0"));
                    Stretch(padlock.rectTransform, Vector2.zero, Vector2.one, new Vector2(12f, 11f), new Vector2(-12f, -12f));
                    // Stub abilities show an ellipsis instead of an unlock level.
                    TMP_Text level = T(chip, RavenAbilities.Stub(a) ? "…" : RavenAbilities.UnlockLevel(a).ToString(),
                        GiftGap, Ink, F.Head, TextAlignmentOptions.BottomRight);
                    Stretch(level.rectTransform, Vector2.zero, Vector2.one, new Vector2(2f, 1f), new Vector2(-4f, -2f));
                    Tip(chip.gameObject, () => GiftTip(ab));
                }
                else
                {
                    // Locked chips get 1px top and bottom padding instead of 4, giving their two
                    // text lines more room.
                    HBox(chip, 6f, TextAnchor.MiddleLeft, 8, 8, shut ? 1 : 4, shut ? 1 : 4);
                    Torn(chip, shut ? new Color(0.88f, 0.84f, 0.76f, 0.8f) : BookArt.Card, BookArt.CardLine);
                    // In the single-row case no grid sizes the chips, so each one gets ChipH
                    // height and an equal share of the row width.
                    if (grid == null)
                    {
                        LayoutElement flex = chip.gameObject.AddComponent<LayoutElement>();
                        flex.minHeight = flex.preferredHeight = ChipH;
                        flex.flexibleWidth = 1f;
                    }

                    RectTransform iconBox = Rect("Icon", chip);
                    Fixed(iconBox.gameObject, 28f, 28f);
                    Img(iconBox, "Ring", BookArt.Circle, shut ? C("#8a7a5c") : Ink);
                    if (shut)
                    {
                        // The locked icon is the same padlock on a dark circle as a badge, inset
                        // 1.5px so the outer ring still shows as a border.
                        Image back = Img(iconBox, "Back", BookArt.Circle, C("#6e6252"));
                        Stretch(back.rectTransform, Vector2.zero, Vector2.one, new Vector2(1.5f, 1.5f), new Vector2(-1.5f, -1.5f));
                        Image padlock = Img(iconBox, "Lock", BookArt.Lock, C("#d8ccb0"));
                        Stretch(padlock.rectTransform, Vector2.zero, Vector2.one, new Vector2(7f, 6f), new Vector2(-7f, -7f));
                    }
                    else
                    {
                        Image glyph = Img(iconBox, "Icon", AbilityIcons.For(a.Id, a.Munin), Color.white);
                        Stretch(glyph.rectTransform, Vector2.zero, Vector2.one, new Vector2(1f, 1f), new Vector2(-1f, -1f));
                        glyph.preserveAspect = true;
                    }

                    RectTransform words = Rect("Words", chip);
                    VBox(words, -2f, TextAnchor.MiddleLeft);
                    words.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
                    TMP_Text te;
                    // The wrapping path is used only for open chips in rows of four or more
                    // columns. Other chips get a single shrinking label with an 11px floor.
                    if (!shut && cols >= 4)
                    {
                        // When a row holds 4 chips the words wrap freely
                        // — each chip grows vertical and fits its column. 10px floor:
                        // small windows otherwise squeeze labels below legibility.
                        te = T(words, a.Plain, 13f, Ink, F.Head, TextAlignmentOptions.MidlineLeft);
                        te.textWrappingMode = TextWrappingModes.Normal;
                        te.overflowMode = TextOverflowModes.Ellipsis;
                        te.enableAutoSizing = true;
                        te.fontSizeMin = 10f;
                        te.fontSizeMax = 13f;
                        // CSS-style hang: descenders overlap into the next line.
                        te.lineSpacing = -8f;
                        // Zero min and preferred width with flexible 1 means the label's width
                        // comes from the chip's spare space, not from its text length. The label
                        // then wraps to fit its column instead of widening it.
                        LayoutElement te_le = te.gameObject.AddComponent<LayoutElement>();
                        te_le.minWidth = 0f;
                        te_le.preferredWidth = 0f;
                        te_le.flexibleWidth = 1f;
                        te_le.preferredHeight = 30f;
                    }
                    else
                    {
                        te = Shrink(T(words, a.Plain, shut ? 14f : 15f, shut ? Brown : Ink,
                            F.Head, TextAlignmentOptions.MidlineLeft), 11f);
                    }

                    if (shut)
                    {
                        // The second line of a locked chip shows either a work-in-progress note
                        // for stubs or the unlock level. Both lines are set to Overflow so they
                        // are not cut off with an ellipsis.
                        TMP_Text note = Shrink(T(words, RavenAbilities.Stub(a) ? Lang.T("в роботі") : Lang.F("рів. {0}", RavenAbilities.UnlockLevel(a)), 11f, Muted, F.Italic, TextAlignmentOptions.MidlineLeft), 10f);
                        te.overflowMode = TextOverflowModes.Overflow;
                        note.overflowMode = TextOverflowModes.Overflow;
                    }

                    Tip(chip.gameObject, () => GiftTip(ab));
                }
            }
        }

        /// <summary>
        /// Builds one gift card centred at pos on the ring. The whole card is the key-rebind
        /// button. level is what the caller passes and only gates dimming and the halo. lvl is the
        /// gift's gold rune level.
        /// </summary>
        private static void GiftCard(RectTransform ring, RavenAbility a, int level, Vector2 pos, float w, float h)
        {
            // Sizes scale against a 140px reference card; below CardCompact the card goes dense.
            float s = w / 140f;
            // Scale example: w=105 gives s=0.75. Fonts and icon then shrink together, each with
            // its own floor.
            bool dense = w < CardCompact;
            RectTransform card = Rect("Gift_" + a.Id, ring);
            Centre(card, pos, new Vector2(w, h));
            // This card is in capture mode when its id is the one last armed by a click. It then
            // gets a 2px gold outline.
            bool waiting = _capturing == a.Id;
            int lvl = GiftUp.Level(a.Id);
            Torn(card, BookArt.Card, waiting ? GoldInk : BookArt.CardLine, waiting ? 2f : 1f);
            // The halo needs both rune 3 and a non-zero level, so a locked card never glows.
            if (lvl >= 3 && level > 0)
            {
                GoldHalo(ring, card, lvl, w, h);
            }

            if (level == 0)
            {
                // Locked gifts: dimmed, like a page that cannot be flipped to yet.
                card.gameObject.AddComponent<CanvasGroup>().alpha = 0.55f;
            }

            ((HorizontalOrVerticalLayoutGroup)VBox(card, 2f * s, TextAnchor.UpperCenter,
                6, 6, Mathf.RoundToInt(GiftGap * s), 6)).childForceExpandWidth = false;
            // Icon, then the centred caption.
            RectTransform iconBox = Rect("Icon", card);
            // The icon side is 46·s, but never below 32, or 26 on dense cards. At s=0.5 that is
            // 23, raised to 26 when dense.
            float iSz = Mathf.Max(dense ? 26f : 32f, 46f * s);
            Fixed(iconBox.gameObject, iSz, iSz);
            Img(iconBox, "Ring", BookArt.Circle, Ink);
            Image glyph = Img(iconBox, "Icon", AbilityIcons.For(a.Id, a.Munin), Color.white);
            Stretch(glyph.rectTransform, Vector2.zero, Vector2.one, new Vector2(1f, 1f), new Vector2(-1f, -1f));
            glyph.preserveAspect = true;
            if (lvl > 0)
            {
                // Paired gifts put the rune badge at bottom centre. Otherwise Munin puts it at the
                // left corner and the other raven at the right.
                GoldBadge(iconBox, iSz, a.Pair ? 0 : (a.Munin ? -1 : 1), lvl);
            }
            TMP_Text te = T(card, a.Plain, Mathf.Max(13f, 17f * s), Ink, F.Head, TextAlignmentOptions.Center);
            te.enableAutoSizing = true;
            te.fontSizeMin = 11f;
            te.fontSizeMax = Mathf.Max(13f, 17f * s);
            te.textWrappingMode = TextWrappingModes.NoWrap;
            // The caption never wraps, and auto-sizing shrinks it down to 11 to fit this fixed
            // box.
            Fixed(te.gameObject, w - TalkHang,
                Mathf.Max(BoardDown, 21f * s));

            // Dense cards drop the cost and cooldown line.
            if (!dense)
            {
                // Cost/cooldown sit lower: tail of the gift label.
                TMP_Text num = T(card, RavenAbilities.R(a.Cost()) + " · " + RavenAbilities.Span(a.Cooldown()),
                    Mathf.Max(11f, 13f * s), Brown, F.Body, TextAlignmentOptions.Center);
                num.textWrappingMode = TextWrappingModes.NoWrap;
            }

            KeyboardShortcut key = RavenKeys.Get(a.Id);
            // The key chip appears only while waiting or when a main key is bound. Unbound cards
            // show none.
            if (waiting || key.MainKey != KeyCode.None)
            {
                // Key chip overlays the card bottom edge instead of stacking a third
                // row. Click-to-capture still fires: the chip takes no raycasts.
                List<string> k = waiting ? new List<string>() : RavenKeys.Clashes(a.Id);
                RectTransform keyBox = Rect("Key", card);
                // ignoreLayout takes the chip out of the card's VBox so it can be placed by hand.
                keyBox.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
                keyBox.anchorMin = keyBox.anchorMax = keyBox.pivot = new Vector2(0.5f, 0f);
                keyBox.sizeDelta = new Vector2(waiting ? w - AlertCorner : Mathf.Min(w - 24f, 70f), ChipTitleH);
                // Bottom-anchored with a bottom pivot, so a -9 offset makes the chip straddle the
                // card's lower edge.
                keyBox.anchoredPosition = new Vector2(0f, -9f);
                Box(keyBox, 4f, waiting ? C("#3a2c1c") : C("#2a1e12"),
                    waiting ? Gold : C("#5a4a30"), 1f);
                // The chip's box does not block raycasts, so clicks on it reach the card's own
                // click handler.
                keyBox.GetComponent<Image>().raycastTarget = false;
                TMP_Text keyLabel = T(keyBox, (waiting ? Lang.T("Натисни клавішу…") : RavenKeys.Label(key))
                    + (k.Count > 0 ? " <color=#FF6B6B><b>!</b></color>" : ""),
                    TalkHang, waiting ? Gold : Paper, F.Head, TextAlignmentOptions.Center);
                keyLabel.enableAutoSizing = true;
                keyLabel.fontSizeMin = AlertCorner;
                keyLabel.fontSizeMax = TalkHang;
                keyLabel.textWrappingMode = TextWrappingModes.NoWrap;
                Stretch(keyLabel.rectTransform, Vector2.zero, Vector2.one, new Vector2(4f, 0f), new Vector2(-4f, 0f));
            }

            // Whole card is the rebind button: click arms capture.
            Clickable(card.gameObject, () => { _capturing = a.Id; Show(_tab, true); });
            // The tooltip is built in the lambda when shown. It adds the capture hint, the rebind
            // hint or the bind hint, plus a clash warning when the bound key is shared.
            Tip(card.gameObject, () => GiftTip(a)
                + "\n\n<color=" + GreyHex + ">" + (waiting
                    ? Lang.T("Натисни клавішу (можна з Shift, Ctrl чи Alt) · Esc — скасувати · Backspace — прибрати")
                    : key.MainKey == KeyCode.None ? Lang.T("Клік — призначити клавішу.") : Lang.F("Клік — змінити клавішу ({0}).", RavenKeys.Label(key)))
                + "</color>"
                + (!waiting && key.MainKey != KeyCode.None && RavenKeys.Clashes(a.Id).Count > 0
                    ? Lang.F("\n\n<color=#FF6B6B>!</color> Також на цій клавіші: {0}. Спрацює і те, і дар — клавіші воронів нічого не забирають у гри й інших модів.", string.Join(", ", RavenKeys.Clashes(a.Id).ToArray()))
                    : ""));
            // Status dot in the top-right corner, kept out of the layout.
            Image dot = Img(card, "Dot", BookArt.Circle, DotReady);
            dot.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            dot.rectTransform.anchorMin = dot.rectTransform.anchorMax = dot.rectTransform.pivot = new Vector2(1f, 1f);
            dot.rectTransform.sizeDelta = new Vector2(AlertCorner, AlertCorner);
            dot.rectTransform.anchoredPosition = new Vector2(-10f, -10f);
            // Border track + fill.
            Image dotTrack = Img(dot.rectTransform, "Ring", BookArt.Circle, new Color(0.227f, 0.141f, 0.078f, 0.5f));
            // Negative min and positive max offsets make the track 1.5px larger than the dot on
            // every side, so it shows as a ring around the fill.
            Stretch(dotTrack.rectTransform, Vector2.zero, Vector2.one, new Vector2(-1.5f, -1.5f), new Vector2(1.5f, 1.5f));
            // Moved to first sibling so the fill, created next, draws on top of it.
            dotTrack.transform.SetAsFirstSibling();
            Image dotFill = Img(dot.rectTransform, "Fill", BookArt.Circle, DotReady);
            Stretch(dotFill.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            // Parent stays transparent; track and fill draw the dot.
            dot.color = new Color(0f, 0f, 0f, 0f);

            // State colours: ready green, cooldown amber and vessel-weak
            // copper; state 0 hides the dot.
            Action refresh = () =>
            {
                // Returns early once Unity has destroyed the dot.
                if (dot == null) { return; }
                int mode = RavenSkills.Dot(a);
                dot.gameObject.SetActive(mode != 0);
                // Mode 2 is DotWait and 1 is DotReady. Any other non-zero value falls through to
                // DotWeak.
                Color want = mode == 2 ? DotWait : mode == 1 ? DotReady : DotWeak;
                dotFill.color = want;
            };
            refresh();
            Live.Add(refresh);
        }

        /// <summary>Gold rune badge on the gift card.</summary>
        private static void GoldBadge(RectTransform icon, float isz, int side, int level)
        {
            // The badge is 42% of the icon, with a 15px floor: a 46px icon gives 19.32, a 30px
            // icon gives 15.
            float s = Mathf.Max(15f, isz * 0.42f);
            RectTransform bx = Rect("Gold", icon);
            bx.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            // Centre bottom for paired gifts; lower corners per raven otherwise.
            bx.anchorMin = bx.anchorMax = new Vector2(
                side == 0 ? 0.5f : (side > 0 ? 0.8f : 0.2f),
                side == 0 ? 0.07f : 0.2f);
            // Centred pivot with zero offset puts the badge's centre exactly on the anchor point
            // chosen above.
            bx.pivot = new Vector2(0.5f, 0.5f);
            bx.sizeDelta = new Vector2(s, s);
            bx.anchoredPosition = Vector2.zero;
            // At rune 3 and above, a glow reaching 0.7·s past each edge is drawn first, so it sits
            // behind the rim.
            if (level >= 3)
            {
                // Halo at rune 3.
                Image glow = Img(bx, "Glow", BookArt.Glow, A(BookArt.Initial, 0.75f));
                Stretch(glow.rectTransform, Vector2.zero, Vector2.one, new Vector2(-s * 0.7f, -s * 0.7f), new Vector2(s * 0.7f, s * 0.7f));
                glow.raycastTarget = false;
            }
            Image rim = Img(bx, "Rim", BookArt.Circle, GoldInk);
            Stretch(rim.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            Image disc = Img(bx, "Disc", BookArt.Circle, C("#2a1e12"));
            // The disc is inset 1.5px inside the rim, leaving a thin gold ring. The numeral is
            // sized at 55% of the badge.
            Stretch(disc.rectTransform, Vector2.zero, Vector2.one, new Vector2(1.5f, 1.5f), new Vector2(-1.5f, -1.5f));
            TMP_Text num = T(bx, "<b>" + GiftUp.Roman(level) + "</b>", s * 0.55f, Gold, F.Head, TextAlignmentOptions.Center);
            num.textWrappingMode = TextWrappingModes.NoWrap;
            num.raycastTarget = false;
            Stretch(num.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            // None of the badge's graphics take raycasts, so clicks and hovers fall through to the
            // card below.
            rim.raycastTarget = disc.raycastTarget = false;
        }

        /// <summary>
        /// Gold rune halo behind a gift card at rune 3.
        /// </summary>
        private static void GoldHalo(RectTransform ring, RectTransform card, int gold, float w, float h)
        {
            // Draws a gold glow behind a card on the ring. The card's rect must already be placed,
            // because its anchors, pivot and position are copied. Below rune 3 nothing is drawn.
            if (gold < 3) { return; }
            Image glow = Img(ring, "GoldGlow_" + card.name, BookArt.Glow, A(GoldInk, 0.26f));
            glow.raycastTarget = false;
            RectTransform r = glow.rectTransform;
            r.anchorMin = card.anchorMin;
            r.anchorMax = card.anchorMax;
            r.pivot = card.pivot;
            r.anchoredPosition = card.anchoredPosition;
            // The glow is 1.45× the card's width and 1.6× its height around the same centre.
            r.sizeDelta = new Vector2(w * 1.45f, h * 1.6f);
            // Inserting at the card's own index pushes the card one place later, so the glow
            // renders behind it.
            glow.transform.SetSiblingIndex(card.GetSiblingIndex());
        }

        /// <summary>
        /// Builds a clickable key chip for one gift id and returns it for the caller to place. It
        /// shows the key label, a dash when unbound, or a prompt while capturing.
        /// </summary>
        private static RectTransform KeyBox(Transform parent, string id)
        {
            bool waiting = _capturing == id;
            KeyboardShortcut k = RavenKeys.Get(id);
            bool none = k.MainKey == KeyCode.None;
            RectTransform w = Rect("Key_" + id, parent);
            List<string> clashes = waiting ? new List<string>() : RavenKeys.Clashes(id);
            string word = waiting ? Lang.T("Натисни клавішу…") : none ? "—" : RavenKeys.Label(k);

            // Key chip with an underline along its bottom edge.
            HBox(w, 0f, TextAnchor.MiddleCenter, 7, 7, 2, 4);
            // The fill is transparent unless waiting; only the outline marks the chip.
            Box(w, 5f, waiting ? C("#3a2c1c") : new Color(0f, 0f, 0f, 0f),
                waiting ? Gold : C("#5a4a30"), 1.5f);
            // A 3px sliced bar stretched along the bottom edge, kept out of the HBox layout.
            Image under = Img(w, "Under", BookArt.Round(5f, false), C("#5a4a30"));
            under.type = Image.Type.Sliced;
            under.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            under.rectTransform.anchorMin = new Vector2(0f, 0f);
            under.rectTransform.anchorMax = new Vector2(1f, 0f);
            under.rectTransform.pivot = new Vector2(0.5f, 0f);
            under.rectTransform.sizeDelta = new Vector2(0f, 3f);
            under.rectTransform.anchoredPosition = Vector2.zero;
            TMP_Text label = T(w, word, TalkHang, waiting ? Gold : Paper, F.Body,
                TextAlignmentOptions.Center);
            label.textWrappingMode = TextWrappingModes.NoWrap;
            // Width -1 is passed for the width; the next line sets a 28px minimum width.
            Fixed(w.gameObject, -1f, 26f);
            w.gameObject.GetComponent<LayoutElement>().minWidth = 28f;
            // Same arming as a gift card: store the id and call Show(_tab, true).
            Clickable(w.gameObject, () => { _capturing = id; Show(_tab, true); });
            // In the tooltip, the waiting, unbound and bound cases are chosen here. The clash list
            // is the one taken at build time.
            Tip(w.gameObject, () => waiting
                ? Lang.F("<b>Натисни клавішу</b>\nМожна з Shift, Ctrl чи Alt.\n<color={0}>Esc — скасувати · Backspace — прибрати · клік деінде — скасувати</color>", GreyHex)
                : (none ? Lang.T("<b>Клавіша не задана</b>\nКлікни й натисни клавішу.")
                    : Lang.F("<b>{0}</b>\nКлікни, щоб змінити (Backspace у режимі вибору — прибрати).", RavenKeys.Label(k)))
                + (clashes.Count > 0
                    ? Lang.F("\n\n<color=#FF6B6B>!</color> Також на цій клавіші: {0}. Спрацює і те, і дар — клавіші воронів нічого не забирають у гри й інших модів.", string.Join(", ", clashes.ToArray()))
                    : ""));
            return w;
        }

        /// <summary>
        /// Builds a gift's tooltip as TextMeshPro rich text. It adds sections in a fixed order:
        /// title, cost line, long text, lock or status, omen text, gold runes.
        /// </summary>
        private static string GiftTip(RavenAbility a)
        {
            string t = "<size=20><color=" + RavenHex(a.Munin) + ">" + a.Plain + "</color></size>";
            bool passive = a.Passive;
            if (passive)
            {
                // Passive gifts show a note instead of a cost line. Stub actives get neither.
                t = t + Lang.F("\n<color={0}>пасивний — діє сам</color>", DimHex);
            }
            else if (!RavenAbilities.Stub(a))
            {
                // The duration part is added only when Lasts() is above zero.
                t = t + Lang.F("\n<color={0}>−{1} сили{2} · перезарядка {3}{4}</color>",
                    GoldHex, RavenAbilities.R(a.Cost()), Satiety.CostNote(a.Munin),
                    RavenAbilities.Span(a.Cooldown()),
                    a.Lasts() > 0f ? Lang.F(" · діє {0}", RavenAbilities.Span(a.Lasts())) : "");
            }
            t = t + "\n\n" + a.Long();
            // Locked gifts show the work-in-progress note or the unlock level. The skill status
            // appears only when unlocked and Trust.Worn returns non-null.
            if (!RavenAbilities.Unlocked(a))
            {
                t = t + "\n\n<color=" + GreyHex + ">" + (RavenAbilities.Stub(a)
                    ? Lang.T("ще в роботі")
                    : Lang.F("відкриється на {0}-му рівні довіри", RavenAbilities.UnlockLevel(a))) + "</color>";
            }
            else if (Trust.Worn(a.Munin) != null)
            {
                t = t + "\n\n" + RavenSkills.Status(a);
            }
            // The omen text needs all three: an omen gift, unlocked, and Omen enabled.
            if (Omen.Is(a) && RavenAbilities.Unlocked(a) && Omen.Enabled)
            {
                t = t + "\n\n" + Omen.TodayText(Player.m_localPlayer);
            }
            // The rune section appears only for upgradable gifts, and only once the local player
            // has ever had gold runes (GoldEver above zero).
            if (GiftUp.Upgradable.Contains(a.Id) && RuneBook.Of(Player.m_localPlayer).GoldEver > 0)
            {
                int cur = GiftUp.Level(a.Id);
                t = t + Lang.F("\n\n<color={0}>Золоті руни: {1}</color>\n", GoldHex,
                    cur > 0 ? Lang.F("рівень {0}", GiftUp.Roman(cur)) : Lang.T("ще нема"))
                    + GiftUp.LevelsText(a.Id, cur);
            }
            return t;
        }
    }
}
