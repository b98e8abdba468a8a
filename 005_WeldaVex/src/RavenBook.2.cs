/*
 * Builds the ravens page of the book: one scrolling column per raven, each filled with the same
 * blocks in the same order, so Munin's record on the left lines up with Hugin's on the right.
 * PageRavens makes both columns through Column, then fills each with RavenPage or, when that
 * raven's item is null, with EmptyPage. RavenPage runs a fixed sequence: header with portrait,
 * name and state line; trust, strength and satiety bars; the boon and bane row; the nature row;
 * the gifts row; a rune divider; and the next card. Values that change while the book is open are
 * wrapped in closures and added to Live, so they can be re-read later without rebuilding the page.
 * Name and FitAround together set a framed initial and the rest of the name on one shared
 * baseline.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace WeldaVex
{
    /// <summary>
    /// The book: the whole record of both ravens at once, in two equal
    /// columns with the same blocks in the same rows, so the two can be
    /// compared at a glance. Each column scrolls on its own.
    /// </summary>
    internal static partial class RavenBook
    {
        /// <summary>
        /// Runs an action that returns a message and shows any non-empty result in the centre of
        /// the screen for the local player. It then always shows the current tab again, even when
        /// there is no player or no text, so that whatever the action changed is redrawn.
        /// </summary>
        private static void Act(Func<String> action)
        {
            var text = action();
            var player = Player.m_localPlayer;

            if (player != null && !String.IsNullOrEmpty(text))
                RavenMsg.Center(player, text, 1);

            Show(_tab, true);
        }

        /// <summary>Shows a message in the centre of the screen.</summary>
        private static void Tell(String message)
        {
            // Does nothing when there is no local player or when the message is null or empty.
            // Unlike Act, it does not redraw the page.
            Player raven = Player.m_localPlayer;
            if (raven != null && !String.IsNullOrEmpty(message))
                RavenMsg.Center(raven, message, 1);
        }

        // Munin's column on the left, Hugin's on the right.
        private static float ColumnX(bool munin)
        {
            // The columns' left edges sit 588 units apart, at 56 and 644.
            return munin ? 56f : 644f;
        }

        // A masked column that scrolls on its own; its content grows
        // downwards as far as it needs.
        private static RectTransform Column(String name, float x, float top, float width,
                                            float spacing)
        {
            // The panel's height is PageBottom minus top, so the column always ends at the page
            // bottom whichever row it starts from.
            var panel = Rect(name, _pages);
            At(panel, x, top, width, PageBottom - top);

            // RectMask2D clips the content to the panel. The fully transparent Image gives the
            // panel a graphic, so pointer and scroll input over its empty parts still reach it.
            panel.gameObject.AddComponent<RectMask2D>();
            panel.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0);

            // The content is anchored to the top edge, stretched across the full width, with its
            // pivot at the top. When the ContentSizeFitter raises its height, it therefore grows
            // downwards from the column's top.
            var inner = Rect("Content", panel);
            inner.anchorMin = new Vector2(0, 1);
            inner.anchorMax = new Vector2(1, 1);
            inner.pivot = new Vector2(0.5f, 1);
            inner.sizeDelta = Vector2.zero;

            VBox(inner, spacing, TextAnchor.UpperLeft, 0, 0, 0, 6);
            inner.gameObject.AddComponent<ContentSizeFitter>().verticalFit =
                ContentSizeFitter.FitMode.PreferredSize;

            // Vertical scrolling only, clamped so the content cannot be dragged past its ends, and
            // without inertia, so scrolling stops as soon as input stops.
            var scroll = panel.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = panel;
            scroll.content = inner;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 50f;
            scroll.inertia = false;
            panel.gameObject.AddComponent<BookScrollGate>().Scroll = scroll;
            return inner;
        }

        /// <summary>
        /// Both ravens at once, no tabbing between them: Munin's record
        /// sits in the left column and Hugin's in the right one, block
        /// for block, so the two are compared at a glance.
        /// </summary>
        private static void PageRavens(ItemDrop.ItemData hugin, ItemDrop.ItemData munin)
        {
            // The true pass comes first, so Munin's column is built before Hugin's. Each pass
            // picks its own item, name and left edge, and a null item gets the empty page instead
            // of a record.
            foreach (bool m in new[] { true, false })
            {
                var item = m ? munin : hugin;
                var col = Column(m ? "Munin" : "Hugin", ColumnX(m), RowNorov, ColumnW, 11);

                if (item != null) RavenPage(col, m, item);
                else              EmptyPage(col, m, true);
            }
        }

        /// <summary>
        /// Every block is added to the column in the same order for both ravens. Keeping that order
        /// is what makes matching blocks fall on the same rows side by side.
        /// </summary>
        private static void RavenPage(RectTransform col, bool m, ItemDrop.ItemData item)
        {
            var p     = Player.m_localPlayer;
            var level = Trust.Level(item);

            var strange = Trust.Stranger(item, p);

            // A raven on the perch is somewhere else, not gone.
            var away    = Trust.Away(item) && !Perches.On(item);

            var top = Rect("Top", col);
            HBox(top, 16f, TextAnchor.MiddleLeft);
            var portrait = Portrait(top, m, RowNext);

            // The else branch means the sleeping tint takes precedence: a level-0 raven is never
            // also given the half-transparent away fade.
            if (level == 0)
                // Still sleeping: the portrait is drained of colour.
                portrait.color = new Color(0.62f, 0.58f, 0.52f, 1f);
            else
                // Away from its owner: the portrait fades.
                if (away) portrait.color = new Color(1, 1, 1, 0.50f);

            var headInfo = Rect("Info", top);
            VBox(headInfo, 2f, TextAnchor.MiddleLeft);
            headInfo.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            // A stranger's raven is written without its nickname, because null is passed in place
            // of the current one.
            Name(headInfo, m, 34f, strange ? null : Nicks.Current(item));

            // Level, rank and the shoulder the raven sits on.
            var meta = T(headInfo,
                "Рівень " + level + "/" + Trust.MaxLevel +
                " · <color=#a07a2a><b>" + Trust.Rank(m, level) + "</b></color> · " +
                (m ? "ліве плече" : "праве плече"),
                15, Ink, F.Italic, TextAlignmentOptions.TopLeft);
            meta.textWrappingMode = TextWrappingModes.NoWrap;

            // StateLine reports through busy whether the state is a bad one, and that chooses the
            // warning colour over the raven's own ink.
            bool busy;
            var words = StateLine(p, m, item, out busy);
            var state = T(headInfo, words, 14,
                busy ? Bad : BookArt.RavenInk(m), F.Body, TextAlignmentOptions.TopLeft);
            state.textWrappingMode = TextWrappingModes.NoWrap;

            // Not yours: no bond, no feeding, no rituals.
            if (strange)
                T(col, "Чужий ворон: його власник — " +
                    (Trust.OwnerName(item) ?? "хтось інший") +
                    ". Довіри, годування й ритуалів з тобою не буде.", 15, Bad, F.Italic, TextAlignmentOptions.TopLeft);

            var meters = Rect("Bars", col);
            VBox(meters, 11f, TextAnchor.UpperLeft);

            // A sleeper has no bond to speak of: one empty bar.
            if (level == 0)
                Meter(meters, "Довіра", () => TrustTip(m, item), () => "спить", () => 0f,
                    "brush-gold", BarKey(m, "Довіра"));
            else
                Meter(meters, "Довіра", () => TrustTip(m, item), () =>
                        Trust.Need(item) > 0f
                            ? Mathf.FloorToInt(Trust.Points(item)) + " / " + Mathf.RoundToInt(Trust.Need(item))
                            : "найвища",
                    () => Trust.Need(item) > 0f ? Trust.Points(item) / Trust.Need(item) : 1f,
                    "brush-gold", BarKey(m, "Довіра"));

            // The fill divides by at least 1, so a strength of 0 does not divide by zero. For
            // example, a power of 30.6 against a strength of 40 reads "30 / 40" with a fill of
            // 0.765.
            Meter(meters, "Сила",
                () => "<b>Сила " + Plugin.RavenName(m) + "а</b>\n\n" + Power.Describe(item, m, true),
                () => Mathf.FloorToInt(Power.Get(item)) + " / " + Mathf.RoundToInt(Trust.Strength(item)),
                () => Power.Get(item) / Mathf.Max(1f, Trust.Strength(item)),
                m ? "brush-munin" : "brush-huginn", BarKey(m, "Сила"));

            // Satiety only for an awake raven of your own.
            if (level > 0 && !strange) SatietyGauge(meters, m, item);

            // Boon and bane share one fixed-height cell, side by side.
            var line = Rect("Perks", col);
            // With childForceExpandWidth off, the two captions take their widths from their own
            // flexibleWidth of 1 and so split the row evenly.
            var perksBox = HBox(line, 16f, TextAnchor.MiddleLeft);
            perksBox.childForceExpandWidth = false;
            // The fixed RowPerks height keeps this row equally tall in both columns, whether it
            // holds the two perks or the placeholder.
            Fixed(((UnityEngine.Component)line).gameObject, -1f, RowPerks);
            string boon, bane;
            // When Perks.Lines returns false, there is no boon or bane yet, and a single
            // placeholder fills the cell instead.
            if (Perks.Lines(item, out boon, out bane))
            {
                string goodText = "<color=#a07a2a><b>Благо</b></color> <color=#2f5a2a>" + boon + "</color>";
                string badText  = "<color=#a07a2a><b>Тягар</b></color> <color=#8E1E1E>" + bane + "</color>";

                // Both captions share one tooltip: both lines together, followed by the general
                // boon-and-bane explanation from PerksTip.
                var goodCaption = Shrink(T(line, goodText, 15, Ink, F.Body, TextAlignmentOptions.TopLeft), 11);
                goodCaption.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
                Tip(goodCaption.gameObject, () => goodText + "\n" + badText + "\n\n" + PerksTip());

                var badCaption = Shrink(T(line, badText, 15, Ink, F.Body, TextAlignmentOptions.TopLeft), 11);
                badCaption.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
                Tip(badCaption.gameObject, () => goodText + "\n" + badText + "\n\n" + PerksTip());
            }
            else
            {
                Shrink(T(line, "Благо й тягар відкриються після покупки.",
                    15, InkSoft, F.Italic, TextAlignmentOptions.TopLeft), 11);
            }

            // The nature row adds nothing for a stranger's raven, so in that column the rows below
            // start higher.
            NorovRow(col, m, item);

            GiftsRow(col, m);
            RuneDivider(col);

            NextCard(col, p, m, item);
        }

        /// <summary>
        /// The shared explanation that is appended to the tooltip of both perk captions.
        /// </summary>
        private static String PerksTip()
        {
            return "<b><color=#E6C77C>Благо й тягар</color></b>\n\nКожен ворон при покупці отримує одне випадкове благо (тобі на користь) і один тягар (тобі на шкоду). Не подобається, що випало? <color=#E6C77C>Камінь долі</color> (у Хальдора) перекине їх наново — тоді зміниться й тягар.";
        }

        /// <summary>
        /// Writes the raven's name as a framed initial followed by the rest of the name, plus an
        /// optional nickname, all on one baseline. For "Hugin", the "H" is set 1.7 times larger
        /// inside a frame, and "ugin" sits beside it.
        /// </summary>
        private static void Name(Transform parent, bool m, float size, Nicks.Nick nick = null)
        {
            var name = Plugin.RavenName(m);

            // The initial sits in a frame of its own; the rest of the name
            // is placed so that its baseline meets the initial's.
            var row = Rect("Name", parent);

            // A name shorter than two letters has no rest to split off, so it is written as one
            // plain piece.
            if (name.Length < 2)
            {
                HBox(row, 0, TextAnchor.LowerLeft);
                var only = T(row, name, size, BookArt.RavenInk(m), F.Head, TextAlignmentOptions.TopLeft);
                only.textWrappingMode = TextWrappingModes.NoWrap;
                return;
            }

            var initial = Rect("Initial", row);
            // A zero anchor and pivot place the frame by its bottom-left corner. The baseline
            // arithmetic below measures from that corner.
            initial.anchorMin = initial.anchorMax = initial.pivot = Vector2.zero;
            Box(initial, 4f, new Color(0.66f, 0.52f, 0.23f, 0.12f), new Color(0.66f, 0.52f, 0.23f, 0.6f), 1.5f);

            var letter = T(initial, name.Substring(0, 1), size * 1.7f, BookArt.Initial,
                F.Head, TextAlignmentOptions.Center);
            letter.textWrappingMode = TextWrappingModes.NoWrap;
            var frameBottom = FitAround(initial, letter, 6f, 4f, 1.5f);

            var rest = T(row, name.Substring(1), size, BookArt.RavenInk(m),
                F.Head, TextAlignmentOptions.BottomLeft);
            rest.textWrappingMode = TextWrappingModes.NoWrap;
            var tail = rest.rectTransform;
            tail.anchorMin = tail.anchorMax = tail.pivot = Vector2.zero;
            // The piece is sized to its preferred width plus 4 and 1.6 times the font size in
            // height. ForceMeshUpdate fills textInfo, so the first line's baseline can be read
            // straight away.
            tail.sizeDelta = new Vector2(Mathf.Ceil(rest.GetPreferredValues().x) + 4, size * 1.6f);
            rest.ForceMeshUpdate();

            // When no line has been laid out, the baseline is estimated as 0.3 times the font
            // size.
            var baseline = rest.textInfo != null && rest.textInfo.lineCount > 0
                ? rest.textInfo.lineInfo[0].baseline : size * 0.3f;
            // With the pivot at the bottom, subtracting this text's baseline from frameBottom puts
            // the two baselines on the same height. For example, a frameBottom of 14 and a
            // baseline of 9 give y = 5. There is a gap of 2 after the frame.
            tail.anchoredPosition = new Vector2(initial.sizeDelta.x + 2f, frameBottom - baseline);
            var width = initial.sizeDelta.x + 2f + tail.sizeDelta.x;

            // The nickname is set at half the name's size, rounded, 10 units after the name. It is
            // placed on the same baseline by the same method, and its width is added to the row's
            // total.
            if (nick != null)
            {
                // Same baseline, written smaller and greyer: the nickname
                // sits beside the name without outshining it.
                var pet = T(row, nick.Name, Mathf.Round(size * 0.5f),
                    A(C(Nicks.PaperHex(nick.K)), 0.75f), F.Italic, TextAlignmentOptions.BottomLeft);
                pet.textWrappingMode = TextWrappingModes.NoWrap;
                var tag = pet.rectTransform;
                tag.anchorMin = tag.anchorMax = tag.pivot = Vector2.zero;
                tag.sizeDelta = new Vector2(Mathf.Ceil(pet.GetPreferredValues().x) + 4, size);
                pet.ForceMeshUpdate();

                var drop = pet.textInfo != null && pet.textInfo.lineCount > 0
                    ? pet.textInfo.lineInfo[0].baseline : size * 0.2f;
                tag.anchoredPosition = new Vector2(width + 10f, frameBottom - drop);
                width += 10f + tag.sizeDelta.x;

                Nicks.Nick taken = nick;
                Tip(pet.gameObject, () => NickTip(taken, true, false, false, null));
            }

            // As wide as all its pieces together, as tall as the initial's frame.
            Fixed(((UnityEngine.Component)row).gameObject, width, initial.sizeDelta.y);
        }

        /// <summary>
        /// Frames one letter around its own ink, with its own margin above
        /// and below, and answers where that ink's baseline lands so the
        /// word beside it can meet the same line.
        /// </summary>
        private static float FitAround(RectTransform frame, TMP_Text letter, float side, float over, float under)
        {
            // The letter's rect is centred and made twice the font size in each direction, so the
            // glyph lays out without clipping before it is measured. ForceMeshUpdate makes
            // textBounds current.
            var box = letter.rectTransform;
            box.anchorMin = box.anchorMax = box.pivot = new Vector2(.5f, .5f);
            box.sizeDelta = new Vector2(letter.fontSize * 2, letter.fontSize * 2);
            letter.ForceMeshUpdate();

            var ink    = letter.textBounds;
            // If the ink bounds are 0.5 or less along either axis, as for a blank glyph, the
            // preferred size stands in for the span and the centre is taken as zero.
            var span   = ink.size.x > .5f && ink.size.y > .5f ? new Vector2(ink.size.x, ink.size.y) : letter.GetPreferredValues();
            var middle = ink.size.x > .5f && ink.size.y > .5f ? new Vector2(ink.center.x, ink.center.y) : Vector2.zero;

            // Shifting the glyph by half the difference of the margins leaves exactly `over` above
            // it and `under` below. With over 4 and under 1.5, drop is -1.25, so the glyph moves
            // down 1.25.
            var drop = (under - over) / 2f;
            box.anchoredPosition = -middle + new Vector2(0, drop);

            var size = new Vector2(
                Mathf.Ceil(span.x + side * 2f),
                Mathf.Ceil(span.y + over + under));
            // The frame wraps the ink with `side` on the left and right and the two margins above
            // and below. For example, ink of 20 by 24 with side 6, over 4 and under 1.5 gives 32
            // by 30 after rounding up.
            frame.sizeDelta = size;
            Fixed(((UnityEngine.Component)frame).gameObject, size.x, size.y);

            // The baseline is read relative to the glyph's centred rect. Removing the ink centre,
            // adding the shift and adding half the frame height converts it to a height above the
            // frame's bottom edge. When no line exists, the bottom of the ink is used instead.
            var line = letter.textInfo != null && letter.textInfo.lineCount > 0
                ? letter.textInfo.lineInfo[0].baseline : ink.min.y;
            return line - middle.y + drop + size.y / 2f;
        }

        /// <summary>
        /// Equal margins above and below, so the glyph is not shifted.
        /// </summary>
        private static float FitAround(RectTransform frame, TMP_Text letter, float side, float over)
        {
            return FitAround(frame, letter, side, over, over);
        }

        /// <summary>
        /// The checks run in priority order and the first match wins: stranger, asleep, on the
        /// perch, away, hungry, attacking, following an order, busy off the shoulder, and finally
        /// on the shoulder. Only the stranger, asleep, away and hungry states set bad to true.
        /// </summary>
        private static String StateLine(Player p, bool m, ItemDrop.ItemData item, out bool bad)
        {
            bad = false;

            // A raven that is not yours says so plainly: there is no bond,
            // no satiety and nothing to give it.
            if (Trust.Stranger(item, p))
            {
                bad = true;
                return "● чужий — власник " + (Trust.OwnerName(item) ?? "інший");
            }

            // Asleep outranks everything else about a raven.
            if (!Trust.Active(item))
            {
                bad = true;
                return "● спить · довіра 0";
            }

            // On the perch it is not at its owner's side at all.
            if (Perches.On(item))
                return "● сидить на жердині · " + Perches.DayText(item);

            if (Trust.Away(item))
            {
                bad = true;
                return "● відлетів — повернеться за ~" + RavenAbilities.Span(Trust.AwayLeft(item));
            }

            // A hungry raven will not follow orders.
            int zone = Satiety.Zone(item);

            // Satiety zones 0 and 1 count as hungry. The raven refuses orders there, and the line
            // names the zone with its words.
            if (zone <= 1)
            {
                bad = true;
                return "● " + Satiety.ZoneWords[zone] + " — накази не виконує";
            }

            // The attack check is skipped when there is no local player.
            if (p != null && Strike.Busy(p, m)) return "● в атаці";

            int order = Orders.Of(p, m);
            // Order 0, and any value outside the names table, falls through to the checks below.
            if (order > 0 && order < Orders.Names.Length)
                return "● виконує «" + Orders.Names[order] + "»";

            String done;
            if (RavenSkills.OffShoulder(p, m, out done))
                return "● " + done;

            return "● на плечі";
        }

        /// <summary>
        /// Stacks four circles in a square that is size plus 12: an ink ring, a band inset by 1, an
        /// ink disc inset by 4, and the raven inset by 6. It uses the item icon when no portrait
        /// art is found. The raven image is returned, so the caller can tint it.
        /// </summary>
        private static Image Portrait(Transform parent, bool m, float size)
        {
            var frame = Rect("Portrait", parent);
            Fixed(frame.gameObject, size + 12, size + 12);

            Img(frame, "Ring", BookArt.Circle, Ink);
            var band = Img(frame, "Band", BookArt.Circle, C("#d8c497"));
            Stretch(band.rectTransform, Vector2.zero, Vector2.one, new Vector2(1, 1), new Vector2(-1, -1));
            var inner = Img(frame, "Inner", BookArt.Circle, Ink);
            Stretch(inner.rectTransform, Vector2.zero, Vector2.one, new Vector2(4, 4), new Vector2(-4, -4));

            var bust = Img(frame, "Raven", BookArt.Portrait(m) ?? RavenItem.Icon(m), Color.white);
            Stretch(bust.rectTransform, Vector2.zero, Vector2.one, new Vector2(6, 6), new Vector2(-6, -6));
            return bust;
        }

        /// <summary>
        /// Nothing is added for a null item or for a stranger's raven.
        /// </summary>
        private static void NorovRow(Transform col, bool m, ItemDrop.ItemData item)
        {
            if (item == null) return;
            if (Trust.Stranger(item, Player.m_localPlayer)) return;           // its nature is its owner's to know

            var row = Rect("Norov", col);
            var line = HBox(row, 8, TextAnchor.MiddleLeft);
            ((UnityEngine.UI.HorizontalOrVerticalLayoutGroup)line).childForceExpandHeight = true;
            Fixed(((UnityEngine.Component)row).gameObject, -1f, RowNorov);

            var caption = T(row, "Норов", 14, Brown, F.Body, TextAlignmentOptions.MidlineLeft);
            Fixed(((UnityEngine.Component)caption).gameObject, 58f, -1f);

            var ch = Norov.CharOf(item);
            var kn = Norov.KnackOf(item);
            var qu = Norov.QuirkOf(item);

            // If any of the three traits is missing, one placeholder takes the row, and Spring
            // fills the rest of it.
            if (ch == null || kn == null || qu == null)
            {
                T(row, "відкриється після покупки", 14, InkSoft, F.Italic, TextAlignmentOptions.MidlineLeft);
                Spring(row);
                return;
            }

            ItemDrop.ItemData it = item;
            Trait(row, 0, ch.Id, ch.Name, () => Norov.CharTip(it));                                         // nature
            Trait(row, 1, kn.Id, kn.Name(m), () => Norov.KnackTip(it, m));                                  // knack
            // While SulkLeft is above zero, the quirk's name carries a red sulking marker.
            Trait(row, 2, qu.Id, qu.Name + (Quirks.SulkLeft(item) > 0f ? " <color=#8E1E1E>(ображений)</color>" : ""),
                () => Norov.QuirkTip(it, m));                                                                // quirk
        }

        // Each kind wears its own ink, so the three chips are told apart
        // without reading.
        private static void Trait(RectTransform row, int kind, String id, String name, Func<String> tip)
        {
            var hue = TraitInk[kind];

            var cell = Rect("Trait", row);
            cell.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;

            // The box is filled with the trait's colour at 7% alpha and bordered with it at 35%
            // alpha.
            Box(cell, 5f, A(hue, .07f), A(hue, .35f), 1f);

            // The stripe along the left edge stays out of the layout.
            var stripe = Img(cell, "Stripe", BookArt.Stripe, hue);
            stripe.type = Image.Type.Sliced;

            // Ignoring layout keeps the VBox from stacking the stripe with the text. It is pinned
            // to the left edge at full height, from x -1 to 5, and inset by 1 at the top and
            // bottom.
            var le = stripe.gameObject.AddComponent<LayoutElement>();
            le.ignoreLayout = true;
            var m = stripe.rectTransform;
            m.anchorMin = new Vector2(0, 0); m.anchorMax = new Vector2(0, 1);
            m.pivot     = new Vector2(0f, 0.5f);
            m.offsetMin = new Vector2(-1f, 1f); m.offsetMax = new Vector2(5f, -1f);

            VBox(cell, 1f, TextAnchor.MiddleLeft, 10, 6, 3, 4);

            Shrink(T(cell, TraitCaption[kind], 13, hue, F.Body, TextAlignmentOptions.TopLeft), 10);

            var vert = Rect("Line", cell);
            HBox(vert, 6f, TextAnchor.MiddleLeft);

            var mark = Rect("Mark", vert);
            Fixed(mark.gameObject, 18, 18);
            // A trait with no icon found gets a drawn mark in its own colour instead.
            var glyph = Norov.Icon(id);
            if (glyph != null)
                Img(mark, "Icon", glyph, Color.white).preserveAspect = true;
            else
                TraitMark(mark, kind, hue);

            var ln = Shrink(T(vert, "<b>" + name + "</b>", 14, hue,
                F.Body, TextAlignmentOptions.TopLeft), 10);
            ln.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;

            Tip(cell.gameObject, tip);
        }

        // One drawn mark per kind where no icon exists: a diamond for the
        // nature (0), a cross for the knack (1), a bar for the quirk (2).
        private static void TraitMark(RectTransform mark, int kind, Color ink)
        {
            Img(mark, "Ring", BookArt.Circle, ink);
            var paper = Img(mark, "Paper", BookArt.Circle, C("#efe2c2"));
            Stretch(paper.rectTransform, Vector2.zero, Vector2.one, new Vector2(1.5f, 1.5f), new Vector2(-1.5f, -1.5f));

            if (kind == 0)
            {
                // A 6.5-unit square turned by 45 degrees draws the diamond.
                var d = Img(mark, "Diamond", null, ink);
                d.rectTransform.anchorMin = d.rectTransform.anchorMax = d.rectTransform.pivot = new Vector2(.5f, .5f);
                d.rectTransform.sizeDelta = new Vector2(6.5f, 6.5f); d.rectTransform.anchoredPosition = Vector2.zero;
                d.rectTransform.localRotation = Quaternion.Euler(0, 0, 45);
            }
            else
            {
                var across = Img(mark, "Across", null, ink);
                across.rectTransform.anchorMin = across.rectTransform.anchorMax = across.rectTransform.pivot = new Vector2(.5f, .5f);
                across.rectTransform.sizeDelta = new Vector2(8f, 1.6f);  across.rectTransform.anchoredPosition = Vector2.zero;

                if (kind == 1)
                {
                    var up = Img(mark, "Up", null, ink);
                    up.rectTransform.anchorMin = up.rectTransform.anchorMax = up.rectTransform.pivot = new Vector2(.5f, .5f);
                    up.rectTransform.sizeDelta = new Vector2(1.6f, 8f);  up.rectTransform.anchoredPosition = Vector2.zero;
                }
            }
        }

        /// <summary>
        /// Lists the raven's gifts as 30-unit icons, each with a tooltip, and a click on any icon
        /// shows tab 1. A gift is listed only when it belongs to this raven, is not a stub, is
        /// unlocked and is not passive, in the order BookOrder gives.
        /// </summary>
        private static void GiftsRow(Transform col, bool m)
        {
            var row = Rect("Gifts", col);
            HBox(row, 6f, TextAnchor.MiddleLeft);
            Fixed(((UnityEngine.Component)row).gameObject, -1f, RowGifts);

            var caption = T(row, "Дари", 14, Brown, F.Body, TextAlignmentOptions.TopLeft);
            Fixed(((UnityEngine.Component)caption).gameObject, 58f, -1f);

            // Every unlocked active gift of this raven, in book order.
            var open = new List<RavenAbility>();
            foreach (var a in BookOrder())
                if (a.Munin == m && !RavenAbilities.Stub(a) && RavenAbilities.Unlocked(a) && !a.Passive)
                    open.Add(a);

            foreach (var a in open)
            {
                var size = 30f;
                var cap  = a;

                var box = Rect("Gift", row);
                Fixed(((UnityEngine.Component)box).gameObject, size, size);

                // The icon sits on an ink plate.
                Img(box, "Ring", BookArt.Circle, Ink);

                var ab = Img(box, "Icon", AbilityIcons.For(a.Id, a.Munin), Color.white);
                Stretch(ab.rectTransform, Vector2.zero, Vector2.one,
                    new Vector2(1f, 1f), new Vector2(-1f, -1f));
                ab.preserveAspect = true;

                Tip(box.gameObject, () => GiftTip(cap));
                Clickable(box.gameObject, () => Show(1));

                // A gift whose Dot is 1 is drawn at full colour, and the others at 45% alpha. The
                // closure runs once now and is then kept in Live, so it re-reads readiness later.
                Action dim = () =>
                {
                    if (ab != null) ab.color = new Color(1f, 1f, 1f,
                        cap.Passive || RavenSkills.Dot(cap) == 1 ? 1f : 0.45f);
                };
                dim();
                Live.Add(dim);
            }

            // With no gifts listed, a note takes their place and the ready count below stays
            // empty.
            if (open.Count == 0) T(row, "ще жодного", 14, InkSoft, F.Italic, TextAlignmentOptions.TopLeft);

            // The count of ready gifts, right-aligned after them.
            Spring(row);
            var ready = T(row, "", 14, Good, F.Body, TextAlignmentOptions.MidlineRight);
            ready.textWrappingMode = TextWrappingModes.NoWrap;

            // Counts the listed gifts whose Dot is 1. For example, three gifts with two of them
            // ready read "2" plus the plural word, and the singular word is used only when exactly
            // one is ready. The null check lets a stale closure do nothing once the text is gone.
            Action count = () =>
            {
                if (ready == null) return;
                int n = 0;
                foreach (var a in open)
                    if (RavenSkills.Dot(a) == 1) n++;
                ready.text = open.Count == 0 ? "" : (n + " " + (n == 1 ? "готовий" : "готові"));
            };
            count();
            Live.Add(count);
        }

        /// <summary>
        /// Two fading lines, each with a flexibleWidth of 1, split the free width evenly around a
        /// widely spaced rune.
        /// </summary>
        private static void RuneDivider(Transform col)
        {
            // Fading lines with a rune between them.
            var row = Rect("Runes", col);
            HBox(row, 10f, TextAnchor.MiddleCenter, 0, 0, 4, 0);

            var left  = Img(row, "Line", BookArt.Fade(true),  new Color(.227f, .141f, .078f, .50f));
            Fixed(left.gameObject, -1f, 1f);
            left.gameObject.GetComponent<LayoutElement>().flexibleWidth = 1f;

            var rune = T(row, "ᚨ", 15, new Color(.478f, .353f, .196f, .70f), F.Rune, TextAlignmentOptions.Center);
            rune.characterSpacing = 40f;
            rune.textWrappingMode = TextWrappingModes.NoWrap;

            var right = Img(row, "Line", BookArt.Fade(false), new Color(.227f, .141f, .078f, .50f));
            Fixed(right.gameObject, -1f, 1f);
            right.gameObject.GetComponent<LayoutElement>().flexibleWidth = 1f;
        }

        /// <summary>
        /// A 4-unit-high tiled dash pattern stretched across the column.
        /// </summary>
        private static void DashedLine(Transform col)
        {
            var dashes = Img(col, "Dashes", BookArt.Dash(true), new Color(.227f, .141f, .078f, .45f));
            dashes.type = Image.Type.Tiled;
            Fixed(dashes.gameObject, -1f, 4f);
        }

        /// <summary>
        /// Heads the tooltip with the raven's current trust level out of the maximum, then explains
        /// how trust grows and how it wanes.
        /// </summary>
        private static String TrustTip(bool m, ItemDrop.ItemData item)
        {
            int level = Trust.Level(item);
            return "<b><color=#E6C77C>Довіра " + Plugin.RavenName(m) + "а</color></b> · рівень " + level + " із " + Trust.MaxLevel +
                   "\n\nРосте, коли годуєш голодного ворона (улюблена їжа — удвічі), коли питаєш його думку (ви ж розмовляєте, до 10 на день) і коли ви разом живете — у мирі й у бою. Коли шкала повна, проведи ритуал біля Жертовних каменів — ворон перейде на новий рівень: більше сили, сильніші дари, нове вбрання." +
                   "\n\nТане, коли ти гинеш, знімаєш ворона з плеча чи він голодує (ситість 0).";
        }

        /// <summary>
        /// One bar: the caption with its tip above, the numbers to its
        /// right, and the brushed bar below.
        /// </summary>
        private static void Meter(Transform parent, String label, Func<String> tip, Func<String> numbers,
            Func<float> value, String brush, String key = null)
        {
            // Builds a caption with an optional tooltip, the numbers aligned right after a Spring,
            // and a bar beneath them. The numbers are read once here for the first draw, then
            // again on every Live refresh, while the fill function and key are passed to BrushBar.
            var root = Rect("Meter", parent);
            VBox(root, 3f, TextAnchor.UpperLeft);

            var head = Rect("Head", root);
            HBox(head, 6f, TextAnchor.MiddleLeft);

            var caption = T(head, "<b>" + label + "</b>", 15, GoldInk, F.Body, TextAlignmentOptions.TopLeft);
            caption.textWrappingMode = TextWrappingModes.NoWrap;
            if (tip != null) Tip(caption.gameObject, tip);
            Spring(head);

            var count = T(head, numbers(), 15, Ink, F.Body, TextAlignmentOptions.MidlineRight);
            count.textWrappingMode = TextWrappingModes.NoWrap;
            // The numbers are refreshed with the other live values.
            Live.Add(() => { if (count != null) count.text = numbers(); });

            BrushBar(root, value, brush, 7f, 11f, null, key);
        }
    }
}
