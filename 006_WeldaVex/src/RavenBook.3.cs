/*
 * Builds parts of the raven book's UI: trait cards, the row of gift icons, rune and dashed
 * dividers, labelled meters with brush-stroke bars, the satiety gauge, and the feeding tooltips
 * and checks. Each widget is built once from the shared layout helpers. Anything that changes over
 * time is supplied as a delegate. Refresh closures run once straight away and are then added to
 * Live so they can be run again later. Tooltip text is built only when Tip or TipIcons calls its
 * closure, and FeedWhyNot's verdict is shared by the feed tooltip and the feed click.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WeldaVex
{
    internal static partial class RavenBook
    {
        #region Всі всі

        /// <summary>
        /// Adds one card to a trait row, tinted by the kind's ink: a stripe down the left edge, the
        /// kind's caption, then an 18×18 mark beside the bold name. The tooltip text comes from the
        /// tip delegate, which runs only when Tip calls it.
        /// </summary>
        static void Trait(RectTransform row, int kind, string id, string name, System.Func<string> tip)
        {
            Color ink = TraitInk[kind];
            var card = Rect("Trait", row);
            card.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            Box(card, 5, A(ink, 0.07f), A(ink, 0.35f), 1f);

            var stripe = Img(card, "Stripe", BookArt.Stripe, ink);
            stripe.type = Image.Type.Sliced;
            // ignoreLayout takes the stripe out of the card's vertical layout, so the anchors
            // below place it instead. It is pinned to the left edge for the full height, from 1 px
            // outside the card to 5 px inside, and inset 1 px at top and bottom.
            stripe.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            stripe.rectTransform.anchorMin = new Vector2(0f, 0f);
            stripe.rectTransform.anchorMax = new Vector2(0f, 1f);
            stripe.rectTransform.pivot = new Vector2(0f, 0.5f);
            stripe.rectTransform.offsetMin = new Vector2(-1f, 1f);
            stripe.rectTransform.offsetMax = new Vector2(5f, -1f);

            VBox(card, 1f, TextAnchor.MiddleLeft, 10, 6, 3, 4);
            Shrink(T(card, TraitCaption[kind], 13, ink, F.Body), 10f);

            var line = Rect("Line", card);
            HBox(line, 6f);
            var mark = Rect("Mark", line);
            Fixed(mark.gameObject, 18f, 18f);
            Sprite icon = Norov.Icon(id);
            // If Norov has an icon for this id it is drawn; if not, TraitMark draws a mark from
            // the kind.
            if (icon != null) Img(mark, "Icon", icon, Color.white).preserveAspect = true;
            else TraitMark(mark, kind, ink);
            var title = Shrink(T(line, "<b>" + name + "</b>", 14, ink, F.Body), 10f);
            title.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;

            Tip(card.gameObject, tip);
        }

        /// <summary>
        /// Draws a ring of ink with a paper-coloured circle inset 1.5 px inside it. Kind 0 adds a
        /// 6.5 px square rotated 45° to make a diamond. Kind 1 adds a horizontal and a vertical
        /// bar, giving a plus. Any other kind gets only the horizontal bar.
        /// </summary>
        static void TraitMark(RectTransform mark, int kind, Color ink)
        {
            Img(mark, "Ring", BookArt.Circle, ink);
            var paper = Img(mark, "Paper", BookArt.Circle, C("#efe2c2"));
            Stretch(paper.rectTransform, Vector2.zero, Vector2.one, new Vector2(1.5f, 1.5f), new Vector2(-1.5f, -1.5f));

            if (kind == 0)
            {
                // Ромб — скошений квадрат на тому ж фіксованому колі.
                var diamond = Img(mark, "Diamond", null, ink);
                diamond.rectTransform.anchorMin = diamond.rectTransform.anchorMax = diamond.rectTransform.pivot = new Vector2(0.5f, 0.5f);
                diamond.rectTransform.sizeDelta = new Vector2(6.5f, 6.5f);
                diamond.rectTransform.anchoredPosition = Vector2.zero;
                diamond.transform.localRotation = Quaternion.Euler(0f, 0f, 45f);
                return;
            }

            // Every kind other than 0 reaches this point, so the 8×1.6 horizontal bar is shared by
            // the plus and the single-bar mark.
            var across = Img(mark, "Across", null, ink);
            across.rectTransform.anchorMin = across.rectTransform.anchorMax = across.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            across.rectTransform.sizeDelta = new Vector2(8f, 1.6f);
            across.rectTransform.anchoredPosition = Vector2.zero;
            if (kind != 1) return;
            var up = Img(mark, "Up", null, ink);
            up.rectTransform.anchorMin = up.rectTransform.anchorMax = up.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            up.rectTransform.sizeDelta = new Vector2(1.6f, 8f);
            up.rectTransform.anchoredPosition = Vector2.zero;
        }
        #endregion

        #region Дари

        /// <summary>
        /// Builds a fixed-height row with a caption, one 30 px icon per gift open to this raven,
        /// and a right-aligned count that is kept current through Live.
        /// </summary>
        static void GiftsRow(Transform col, bool m)
        {
            var row = Rect("Gifts", col);
            HBox(row, 6);
            Fixed(row.gameObject, -1f, RowGifts);

            var cap = T(row, Lang.T("Дари"), 14, Brown, F.Body);
            Fixed(cap.gameObject, 58f, -1f);

            var open = new List<RavenAbility>();
            // BookOrder decides the icon order. The filter keeps abilities that match this raven's
            // Munin flag, are not stubs, are unlocked and are not passive.
            foreach (var a in BookOrder())
                if (a.Munin == m && !RavenAbilities.Stub(a) && RavenAbilities.Unlocked(a) && !a.Passive) open.Add(a);

            foreach (var a in open)
            {
                // Each click, tooltip and refresh closure keeps hold of its own ability through
                // this copy.
                var ab = a;
                var gift = Rect("Gift", row);
                Fixed(gift.gameObject, 30f, 30f);
                Img(gift, "Ring", BookArt.Circle, Ink);
                var icon = Img(gift, "Icon", AbilityIcons.For(a.Id, a.Munin), Color.white);
                Stretch(icon.rectTransform, Vector2.zero, Vector2.one, new Vector2(1f, 1f), new Vector2(-1f, -1f));
                icon.preserveAspect = true;
                Tip(gift.gameObject, () => GiftTip(ab));
                Clickable(gift.gameObject, () => Show(1));
                // The icon is drawn at full alpha when RavenSkills.Dot returns 1 and dims to 0.45
                // otherwise. The null check relies on Unity's overloaded equality, so the closure
                // does nothing once the icon has been destroyed.
                var apply = new System.Action(() =>
                {
                    if (icon != null) icon.color = new Color(1f, 1f, 1f,
                        ab.Passive || RavenSkills.Dot(ab) == 1 ? 1f : 0.45f);
                });
                apply();
                Live.Add(apply);
            }

            // With nothing open, an italic placeholder stands in for the icons.
            if (open.Count == 0)
                T(row, Lang.T("ще жодного"), 14, InkSoft, F.Italic);

            Spring(row);
            var ready = T(row, "", 14, Good, F.Body, TextAlignmentOptions.MidlineRight);
            ready.textWrappingMode = TextWrappingModes.NoWrap;
            // Counts the open gifts whose Dot is 1 and passes that count to Lang.N. The text stays
            // empty when there are no open gifts, so the placeholder appears on its own.
            var tally = new System.Action(() =>
            {
                if (ready == null) return;
                int n = 0;
                foreach (var a in open) if (RavenSkills.Dot(a) == 1) n++;
                ready.text = open.Count == 0 ? "" : Lang.N(n, "");
            });
            tally();
            Live.Add(tally);
        }
        #endregion

        #region Розділювач з рунами

        /// <summary>
        /// Both fading lines have flexible width 1, so they share the space left over equally on
        /// either side of the centred rune text. The text starts empty and uses wide spacing with
        /// no wrapping.
        /// </summary>
        static void RuneDivider(Transform col)
        {
            var row = Rect("Runes", col);
            HBox(row, 10, TextAnchor.MiddleCenter, 0, 0, 4, 0);

            var left = Img(row, "Line", BookArt.Fade(true), new Color(0.227f, 0.141f, 0.078f, 0.5f));
            Fixed(left.gameObject, -1f, 1f);
            left.gameObject.GetComponent<LayoutElement>().flexibleWidth = 1f;

            var runes = T(row, "", 15, new Color(0.478f, 0.353f, 0.196f, 0.7f), F.Rune, TextAlignmentOptions.Center);
            runes.characterSpacing = 40f;
            runes.textWrappingMode = TextWrappingModes.NoWrap;

            var right = Img(row, "Line", BookArt.Fade(false), new Color(0.227f, 0.141f, 0.078f, 0.5f));
            Fixed(right.gameObject, -1f, 1f);
            right.gameObject.GetComponent<LayoutElement>().flexibleWidth = 1f;
        }

        /// <summary>
        /// A tiled image repeats the dash sprite across the whole column width, at a fixed 4 px
        /// height.
        /// </summary>
        static void DashedLine(Transform col)
        {
            var img = Img(col, "Dashes", BookArt.Dash(true), new Color(0.227f, 0.141f, 0.078f, 0.45f));
            img.type = Image.Type.Tiled;
            Fixed(img.gameObject, -1f, 4f);
        }
        #endregion

        #region Довіра

        /// <summary>
        /// Formats the trust tooltip. The gold colour, the raven's name, the current trust level
        /// and Trust.MaxLevel fill placeholders {0} to {3} of the text.
        /// </summary>
        static string TrustTip(bool m, ItemDrop.ItemData item)
        {
            int capped = Trust.Level(item);
            string name = Plugin.RavenNameGen(m);
            return Lang.F("<b><color={0}>Довіра {1}</color></b> · рівень {2} із {3}\n\nРосте, коли годуєш голодного ворона (улюблена їжа — удвічі), коли питаєш його думку (ви ж розмовляєте, до 10 на день) і коли ви разом живете — у мирі й у бою. Коли шкала повна, проведи ритуал біля Жертовних каменів — ворон перейде на новий рівень: більше сили, сильніші дари, нове вбрання.\n\nТане, коли ти гинеш, знімаєш ворона з плеча чи він голодує (ситість 0).",
                GoldHex, name, capped, Trust.MaxLevel);
        }

        /// <summary>
        /// Adds a labelled meter: a header with the bold label and a right-aligned figure, and a
        /// brush bar 7 px high with an 11 px stroke underneath. tip may be null, in which case the
        /// label gets no tooltip. key is passed on to the bar unchanged.
        /// </summary>
        static void Meter(Transform parent, string label, System.Func<string> tip, System.Func<string> numbers,
            System.Func<float> value, string brush, string key = null)
        {
            var col = Rect("Meter", parent);
            VBox(col, 3, TextAnchor.UpperLeft);

            var head = Rect("Head", col);
            HBox(head, 6);
            var name = T(head, "<b>" + label + "</b>", 15, GoldInk, F.Body);
            name.textWrappingMode = TextWrappingModes.NoWrap;
            if (tip != null) Tip(name.gameObject, tip);
            Spring(head);
            // numbers is called once now for the first text and again each time the Live closure
            // runs.
            var num = T(head, numbers(), 15, Ink, F.Body, TextAlignmentOptions.MidlineRight);
            num.textWrappingMode = TextWrappingModes.NoWrap;
            // Unity's overloaded null check stops the closure writing to a text object that has
            // been destroyed.
            Live.Add(() => { if (num != null) num.text = numbers(); });

            BrushBar(col, value, brush, 7f, 11f, null, key);
        }

        /// <summary>
        /// Creates a bar zone of the given height with a 2 px track line along its bottom, then
        /// attaches the stroke. Returns the BookBar so the caller can keep a reference to it.
        /// </summary>
        static BookBar BrushBar(Transform parent, System.Func<float> value, string brush, float height, float stroke,
            System.Func<Sprite> strokeNow, string key = null)
        {
            var zone = Rect("Bar", parent);
            Fixed(zone.gameObject, -1f, height);

            // Трек — рідка лінія.
            var line = Img(zone, "Line", BookArt.Picture("track-line"), Color.white);
            line.rectTransform.anchorMin = new Vector2(0f, 0f);
            line.rectTransform.anchorMax = new Vector2(1f, 0f);
            line.rectTransform.pivot = new Vector2(0.5f, 0f);
            line.rectTransform.sizeDelta = new Vector2(0f, 2f);
            // A -1 offset with a bottom pivot centres the 2 px line on the zone's bottom edge.
            line.rectTransform.anchoredPosition = new Vector2(0f, -1f);

            return Stroke(zone, value, brush, stroke, new Vector2(-2f, -3f), strokeNow, key);
        }

        /// <summary>
        /// Places a sliced brush image at the zone's bottom-left corner, offset by at, with zero
        /// starting width and a height equal to stroke. It then adds a BookBar to the zone and
        /// hands it the value and sprite delegates, the fill, the key and the current _barsAtOnce
        /// setting.
        /// </summary>
        static BookBar Stroke(RectTransform zone, System.Func<float> value, string brush, float stroke, Vector2 at,
            System.Func<Sprite> strokeNow, string key = null)
        {
            var fill = Rect("Stroke", zone);
            fill.anchorMin = fill.anchorMax = fill.pivot = new Vector2(0f, 0f);
            fill.anchoredPosition = at;
            fill.sizeDelta = new Vector2(0f, stroke);
            var f = fill.gameObject.AddComponent<Image>();
            f.sprite = BookArt.Brush(brush);
            f.type = Image.Type.Sliced;
            // The multiplier scales the brush's sliced borders to the stroke height. For example,
            // an 11 px stroke gives 28 / 11 ≈ 2.55, and a 10 px stroke gives 2.8.
            f.pixelsPerUnitMultiplier = 28f / stroke;
            f.raycastTarget = false;

            var bar = zone.gameObject.AddComponent<BookBar>();
            bar.Value = value;
            bar.Fill = fill;
            bar.FillImage = f;
            bar.Stroke = strokeNow;
            bar.Key = key;
            bar.AtOnce = _barsAtOnce;
            // Resume is called only after every field on the bar has been assigned.
            bar.Resume();
            return bar;
        }
        #endregion

        #region Сила

        /// <summary>
        /// Builds a key from the current tab, the raven and a label. For example, a _tab of 2,
        /// munin true and "X" give "2:m:X".
        /// </summary>
        static string BarKey(bool munin, string what) => _tab + ":" + (munin ? "m" : "h") + ":" + what;
        #endregion

        #region Ситість

        /// <summary>
        /// Builds the satiety gauge. It has a header with the zone word and value, a 12 px track
        /// split into four coloured zone segments with a brush stroke over them, a fixed marker at
        /// 15% of the width, and a footer with the favourite-food line and a feed button.
        /// </summary>
        static void SatietyGauge(Transform parent, bool m, ItemDrop.ItemData item)
        {
            var col = Rect("Satiety", parent);
            VBox(col, 3, TextAnchor.UpperLeft);

            var head = Rect("Head", col);
            HBox(head, 6);
            var name = T(head, Lang.T("<b>Ситість</b>"), 15, GoldInk, F.Body);
            name.textWrappingMode = TextWrappingModes.NoWrap;
            Tip(name.gameObject, () => HungerTip(m, item));
            Spring(head);
            var num = T(head, "", 15, Ink, F.Body, TextAlignmentOptions.MidlineRight);
            num.textWrappingMode = TextWrappingModes.NoWrap;
            var sat = item;
            // Scales satiety to 0–1 for the bar; 63 becomes 0.63.
            System.Func<float> norm = () => Satiety.Value(sat) / 100f;
            // Each time this delegate is called it picks the brush again from the current zone, so
            // the stroke's look follows the zone as satiety changes.
            System.Func<Sprite> strokeNow = () => BookArt.Brush(ZoneBrush[Satiety.Zone(sat)]);

            var bar = Rect("Bar", col);
            Fixed(bar.gameObject, -1f, 30f);

            var track = Rect("Track", bar);
            track.anchorMin = new Vector2(0f, 1f);
            track.anchorMax = new Vector2(1f, 1f);
            track.pivot = new Vector2(0.5f, 1f);
            track.sizeDelta = new Vector2(0f, 12f);
            track.anchoredPosition = new Vector2(0f, -1f);
            // Segment z spans from ZoneEdges[z] to ZoneEdges[z + 1] as fractions of the width; an
            // edge value of 40 gives anchor 0.4.
            for (int z = 0; z < 4; z++)
            {
                var seg = Img(track, "Zone", BookArt.Round(2f), A(C(ZoneTrack[z]), 0.55f));
                seg.type = Image.Type.Sliced;
                seg.rectTransform.anchorMin = new Vector2(ZoneEdges[z] / 100f, 0.5f);
                seg.rectTransform.anchorMax = new Vector2(ZoneEdges[z + 1] / 100f, 0.5f);
                // Inner ends are inset 1.5 px, which leaves a 3 px gap between neighbouring
                // segments. The two outer ends stay flush with the track.
                seg.rectTransform.offsetMin = new Vector2(z == 0 ? 0f : 1.5f, -3f);
                seg.rectTransform.offsetMax = new Vector2(z == 3 ? 0f : -1.5f, 3f);
                seg.raycastTarget = true;
                // Both branches give z + 1, so segment 0 shows the tooltip for zone 1 and segment
                // 3 the one for zone 4.
                int zz = z == 0 ? 1 : z + 1;
                Tip(seg.gameObject, () =>
                    "<b><color=" + Satiety.ZoneHex[zz] + ">" + Satiety.ZoneWords[zz] + "</color></b>\n"
                    + Satiety.ZoneText(zz));
            }

            // The starting brush comes from the zone the item is in now, and later changes come
            // through strokeNow.
            Stroke(track, norm, ZoneBrush[Satiety.Zone(item)], 10f, new Vector2(-2f, 1f), strokeNow, BarKey(m, Lang.T("Ситість")));

            {
                // The marker and its label both sit at 15% of the bar's width. This is the same
                // figure that the tooltip calls the point below which the raven is hungry and
                // ignores orders.
                const float mark = 0.15f;
                var here = Img(bar, "Mark", BookArt.Marker, A(Ink, 0.92f));
                here.rectTransform.anchorMin = here.rectTransform.anchorMax = new Vector2(mark, 1f);
                here.rectTransform.pivot = new Vector2(0.5f, 1f);
                here.rectTransform.sizeDelta = new Vector2(8f, 24f);
                here.rectTransform.anchoredPosition = new Vector2(0f, 6f);

                var herelbl = T(bar, RavenAbilities.R(15f), 13, Brown, F.Body, TextAlignmentOptions.Top);
                herelbl.rectTransform.anchorMin = herelbl.rectTransform.anchorMax = new Vector2(mark, 1f);
                herelbl.rectTransform.pivot = new Vector2(0.5f, 1f);
                herelbl.rectTransform.sizeDelta = new Vector2(40f, 16f);
                herelbl.rectTransform.anchoredPosition = new Vector2(0f, -17f);

                Tip(here.gameObject, () => Lang.F("<b>{0}</b> — нижче ворон голодний і не виконує наказів.", RavenAbilities.R(15f)));
            }

            var foot = Rect("Foot", col);
            HBox(foot, 10);
            Fixed(foot.gameObject, -1f, 20f);
            var fav = Shrink(T(foot, "", 14, InkSoft, F.Italic), 11f);
            fav.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            Tip(fav.gameObject, () => Satiety.FavLine(sat, m));

            var feed = T(foot, Lang.T("<b>Чим нагодувати</b>"), 14, GoldInk, F.Body, TextAlignmentOptions.MidlineRight);
            feed.textWrappingMode = TextWrappingModes.NoWrap;
            // The array carries the feed label's rect into the click closure, which uses it as the
            // anchor for the picker.
            var feedAnchor = new RectTransform[] { feed.rectTransform };
            TipIcons(feed.gameObject,
                () => FoodMenuTip(m, item) + "\n\n" + (FeedWhyNot(m, item)
                    ?? Lang.F("<color={0}>Клік — вибрати їжу з сумки.</color>", GoldHex)),
                () => FoodMenuIcons(m, item));
            // On click, FeedWhyNot is run again. Any reason it returns is shown through Tell; if
            // it returns null, the food picker opens.
            Clickable(feed.gameObject, () =>
            {
                var why = FeedWhyNot(m, item);
                if (why != null) Tell(why);
                else FeedPicker(feedAnchor[0], m);
            });

            // Rewrites the header, for example "word · 63 / 100" in the colour of the current
            // zone. It also rewrites the footer, which shows the strike bonus while Strike.FedLeft
            // is above zero and the favourite-food line otherwise.
            var refresh = new System.Action(() =>
            {
                if (num == null) return;
                float val = Satiety.Value(sat);
                int z = Satiety.Zone(val);
                num.text = "<b><color=" + ZoneInk[z] + ">" + Lang.UpperFirst(Satiety.ZoneWords[z]) + " · "
                    + Mathf.RoundToInt(val) + " / 100</color></b>";
                float left = Strike.FedLeft(sat);
                // The non-greedy pattern removes rich-text tags one at a time, so "<b>Bread</b>"
                // becomes "Bread". A null line becomes an empty string.
                string favLine = System.Text.RegularExpressions.Regex.Replace(Satiety.FavLine(sat, m) ?? "", "<.*?>", "");
                fav.text = left > 0f
                    ? Lang.F("<color={0}>удар +{1}% · ще {2}</color>", "#2f5a2a", RavenAbilities.R(Strike.FedPct), RavenAbilities.Clock(left))
                    : favLine;
            });
            refresh();
            Live.Add(refresh);
        }

        /// <summary>
        /// Puts together the satiety tooltip from its sections: the range and decay, one line per
        /// zone from 0 to 4, the food rules, and favourite food.
        /// </summary>
        static string HungerTip(bool m, ItemDrop.ItemData item)
        {
            string raven = Plugin.RavenName(m);
            // The current value, the note about the trait and the daily decay all depend on the
            // item. The trait note appears only when Norov.SatietyMul is below 1.
            string line = Lang.F("<b><color={0}>Ситість</color></b>\n\n{1} має ситість від 0 до 100{2}. Вона тане сама (≈{3} за ігровий день{4}) і від кожного дару ({5}% його ціни в силі). Годувати можна скільки завгодно, аж до 100.\n",
                GoldHex, raven, item != null ? Lang.F(", зараз <color={0}>{1} — {2}</color>", Satiety.ZoneHexOf(item), Mathf.RoundToInt(Satiety.Value(item)), Satiety.ZoneWord(item)) : "",
                RavenAbilities.R(Satiety.PerDay * Norov.SatietyMul(item)),
                Norov.SatietyMul(item) < 1f ? Lang.T(", з хистом «Невибагливий»") : "",
                RavenAbilities.R(Satiety.GiftShare * 100f));
            for (int z = 0; z <= 4; z++) line += "\n• <color=" + Satiety.ZoneHex[z] + ">" + Satiety.ZoneText(z) + "</color>";
            // If item is null, a fixed level table stands in for the food rule. The amount left
            // for today is added only when Trust.Need is above zero.
            line += Lang.F("\n\n<b>Їжа.</b> Що далі від дому здобута, то ситніша: від +15 (Луки) до +35 (Попелясті землі). Раціон залежить від довіри: {0}. Клас — біом походження: від 1 (Луки) до 5 (Попелясті землі). Нижчий або вищий клас ворон відмовиться їсти; їжа не витратиться. Довіру дає лише та частина їжі, що вгамовує справжній голод (нижче {1}); ситому — нуль. За день з їжі — не більше {2} довіри{3}. Нагодований ворон ще й {4} хв б'є на {5}% сильніше.",
                item != null ? Trust.FoodRuleText(Trust.Level(item)) : Lang.T("1–2-й рівні — класи 1–3, 3–5-й — 2–4, 6–7-й — 2–5"),
                RavenAbilities.R(40f),
                RavenAbilities.R(Trust.FoodDailyCap),
                item != null && Trust.Need(item) > 0f ? Lang.F(" (сьогодні лишилось {0})", RavenAbilities.R(Trust.FoodLeftToday(item))) : "",
                RavenAbilities.R(Strike.FedMinutes),
                RavenAbilities.R(Strike.FedPct));
            line += Lang.F("\n\n<b>Улюблена їжа</b> — своя в кожного ворона і спершу прихована. Він натякає на неї, коли просить їсти; а нагодуєш нею — і дізнаєшся напевно. Ситить у {0} раза більше, довіри вдвічі більше, бонус до удару вдвічі довший.", Satiety.Num(Satiety.FavFillMul));
            return line;
        }
        #endregion
        #region Їжа

        /// <summary>
        /// Builds the feeding tooltip: a header with the level's food rule, a count of disliked
        /// foods the raven could eat, one line per edible food with its fill, and the
        /// favourite-food line.
        /// </summary>
        static string FoodMenuTip(bool m, ItemDrop.ItemData item)
        {
            var left = Trust.EdibleFoods(m, item);
            int picky = 0;
            // A food counts towards picky when CanEat allows it but Quirks says the raven dislikes
            // it.
            foreach (var f in Trust.Foods(m)) if (Trust.CanEat(item, f) && Quirks.Dislikes(item, f.Prefab)) picky++;

            string head = Lang.F("<b><color={0}>Чим годувати {1}</color></b> · {2}{3}",
                GoldHex, Plugin.RavenNameGen(m), Trust.FoodRuleText(Trust.Level(item)),
                picky > 0 ? Lang.F("\n<color={0}>Перебірливий: −{1}</color>", QuirkHex, Lang.N(picky, "")) : "");

            // With no edible foods, only the header and a short notice are returned.
            if (left.Count == 0)
                return Lang.F("{0}\n\nЗараз нічого не їсть.", head);
            var lines = new System.Collections.Generic.List<string>();
            foreach (var f in left)
                lines.Add((Satiety.KnownFav(item, f.Prefab) ? "<color=#E6C77C>★</color> " : "") + f.Name
                     + " <color=#E6C77C>+" + Mathf.RoundToInt(f.Fill) + "</color>");
            string tail = Satiety.FavLine(item, m);
            return Lang.F("{0}\n\n{1}{2}\n\n<color={3}>Іконки: яскраві — є в сумці. Число — скільки ситості дає. Клас їжі — біом (1 Луки … 5 Попелясті землі); інший клас ворон не візьме. Довіру їжа дає лише голодному (ситість нижче {4}).</color>",
                head, string.Join("  ·  ", lines.ToArray()), tail.Length > 0 ? "\n\n" + tail : "", GreyHex,
                RavenAbilities.R(40f));
        }

        /// <summary>
        /// Returns one icon per edible food that has an item sprite, sorted by class and then by
        /// points, both ascending. Foods with no sprite are left out.
        /// </summary>
        static List<RavenBookHover.Icon> FoodMenuIcons(bool m, ItemDrop.ItemData item)
        {
            var icons = new List<RavenBookHover.Icon>();
            var p = Player.m_localPlayer;
            var foods = Trust.EdibleFoods(m, item);
            foods.Sort((a, b) => a.Class != b.Class ? a.Class.CompareTo(b.Class) : a.Points.CompareTo(b.Points));
            foreach (var f in foods)
            {
                var sprite = ItemIcon(f.Prefab);
                if (sprite == null) continue;
                icons.Add(new RavenBookHover.Icon
                {
                    Sprite = sprite,
                    // Що лежить у сумці — яскраво.
                    Lit = p != null && Trust.Have(p, f.Prefab) > 0,
                    Star = Satiety.KnownFav(item, f.Prefab)
                });
            }
            return icons;
        }

        /// <summary>
        /// Returns the first reason feeding is blocked, or null if feeding can go ahead. The checks
        /// run in order: no player or raven, sulking, away, off the shoulder, already full, and
        /// nothing suitable in the bag.
        /// </summary>
        static string FeedWhyNot(bool m, ItemDrop.ItemData item)
        {
            var p = Player.m_localPlayer;
            if (p == null || item == null) return Lang.T("Нема кого годувати.");
            string sulk = Quirks.Sulk(p, m);
            if (sulk != null) return Lang.F("{0}: навіть їсти не хоче.", sulk);
            if (Trust.Away(item)) return Lang.F("{0} {1} — нагодуєш, коли повернеться.", Plugin.RavenName(m), Trust.AwayWord(m, item));
            string where;
            if (RavenSkills.OffShoulder(p, m, out where)) return Lang.F("{0} зараз {1} — нагодуєш, коли повернеться.", Plugin.RavenName(m), where);
            // The cut-off is 99.5 rather than 100 because a value like 99.6 already shows as 100 /
            // 100 in the header.
            if (Satiety.Value(item) >= 99.5f) return Lang.T("Ситий по самий дзьоб — більше не влізе.");
            if (BestFood(p, m) == null) return Lang.T("У сумці нема нічого, що він їсть.");
            return null;
        }

        /// <summary>
        /// Passes Trust.Worn for this raven to Satiety.Best, which picks the food the feeding check
        /// looks for in the bag.
        /// </summary>
        static Trust.Food BestFood(Player p, bool m) => Satiety.Best(p, m, Trust.Worn(m));
        #endregion
    }
}
