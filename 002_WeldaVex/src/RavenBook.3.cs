/*
 * Builds pieces of the raven book page: trait cells, the row of gift icons, divider lines,
 * labelled brush meters and the satiety gauge. It also writes the tooltip text for trust, hunger
 * and the feeding menu. Each builder creates child RectTransforms under the parent it is given,
 * using the class's shared layout helpers. Values that change are not fixed at build time: each
 * refresh action runs once right away and is then added to Live. Bars go from Meter or
 * SatietyGauge through Stroke, which attaches a BookBar that reads a value delegate. FeedWhyNot
 * drives both the feed tooltip and the feed click, so the text and the action give the same
 * answer.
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
        private static void Trait(RectTransform row, int kind, string id, string name, Func<string> tip)
        {
            // The kind value indexes both TraitInk and TraitCaption, so it must be a valid index
            // into each table.
            var ink = TraitInk[kind];
            var cell = Rect("Trait", row);
            cell.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            // The cell background and border are the trait's ink at 7% and 35% alpha, so each
            // trait kind gets its own tint.
            Box(cell, 5f, A(ink, 0.07f), A(ink, 0.35f));
            var bar = Img(cell, "Stripe", BookArt.Stripe, ink);
            bar.type = Image.Type.Sliced;
            // The stripe ignores layout so the VBox below does not stack it as a row. Its anchors
            // pin it to the left edge at full height. The offsets make it 6 units wide (from -1 to
            // 5) and inset it by 1 at the top and bottom.
            bar.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            bar.rectTransform.anchorMin = new Vector2(0, 0); bar.rectTransform.anchorMax = new Vector2(0, 1f);
            bar.rectTransform.pivot = new Vector2(0, .5f);
            bar.rectTransform.offsetMin = new Vector2(-1, 1); bar.rectTransform.offsetMax = new Vector2(5, -1);
            VBox(cell, 1f, TextAnchor.MiddleLeft, 10, 6, 3, 4);
            Shrink(T(cell, TraitCaption[kind], 13, ink, F.Body), 10);

            var line = Rect("Line", cell);
            HBox(line, 6, TextAnchor.MiddleLeft);
            var mark = Rect("Mark", line);
            Fixed(mark.gameObject, 18, 18);
            // An icon from Norov takes priority. TraitMark draws a fallback only when Norov.Icon
            // returns null.
            var icon = Norov.Icon(id);
            if (icon != null) Img(mark, "Icon", icon, Color.white).preserveAspect = true;
            else TraitMark(mark, kind, ink);
            var nm = Shrink(T(line, "<b>" + name + "</b>", 14, ink, F.Body), 10);
            // Flexible width lets the name take the space left on the line after the 18×18 mark
            // and the 6-unit spacing.
            nm.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1;

            // The tip delegate is passed on as is, so the text is produced when the tooltip is
            // built, not when the cell is built.
            Tip(cell.gameObject, tip);
        }

        private static void TraitMark(RectTransform mark, int kind, Color ink)
        {
            // An ink circle sits under a paper-coloured circle inset by 1.5, which leaves a
            // 1.5-unit ink ring. The symbol is then drawn on top.
            Img(mark, "Ring", BookArt.Circle, ink);
            var rim = Img(mark, "Paper", BookArt.Circle, C("#efe2c2"));
            Stretch(rim.rectTransform, Vector2.zero, Vector2.one, new Vector2(1.5f, 1.5f), new Vector2(-1.5f, -1.5f));

            if (kind == 0)
            {
                // The image has no sprite, so it draws as a flat ink quad. A 6.5 square turned 45°
                // shows as a diamond.
                var dot = Img(mark, "Diamond", null, ink);
                dot.rectTransform.anchorMin = dot.rectTransform.anchorMax = dot.rectTransform.pivot = new Vector2(.5f, .5f);
                dot.rectTransform.sizeDelta = new Vector2(6.5f, 6.5f);
                dot.rectTransform.anchoredPosition = Vector2.zero;
                dot.rectTransform.localRotation = Quaternion.Euler(0, 0, 45);
                return;
            }

            // Any kind other than 0 gets a horizontal bar of 8×1.6. Kind 1 also gets the vertical
            // bar below, which makes a plus. Every other kind stops at this single bar.
            var mid = Img(mark, "Across", null, ink);
            mid.rectTransform.anchorMin = mid.rectTransform.anchorMax = mid.rectTransform.pivot = new Vector2(.5f, .5f);
            mid.rectTransform.sizeDelta = new Vector2(8f, 1.6f);
            mid.rectTransform.anchoredPosition = Vector2.zero;
            if (kind != 1)
                return;
            var up = Img(mark, "Up", null, ink);
            up.rectTransform.anchorMin = up.rectTransform.anchorMax = up.rectTransform.pivot = new Vector2(.5f, .5f);
            up.rectTransform.sizeDelta = new Vector2(1.6f, 8);
            up.rectTransform.anchoredPosition = Vector2.zero;
        }

        private static void GiftsRow(Transform col, bool m)
        {
            var row = Rect("Gifts", col);
            HBox(row, 6, TextAnchor.MiddleLeft);
            Fixed(row.gameObject, -1, RowGifts);
            var nm = T(row, Lang.T("Дари"), 14, Brown, F.Body);
            Fixed(nm.gameObject, 58, -1);

            // The list is filtered once, at build time. It keeps only this raven's abilities
            // (Munin == m) that are not stubs, are unlocked and are not passive. An ability
            // unlocked later appears only when the row is rebuilt.
            var open = new List<RavenAbility>();
            foreach (var ab in BookOrder())
                if (ab.Munin == m && !RavenAbilities.Stub(ab) && RavenAbilities.Unlocked(ab) && !ab.Passive)
                    open.Add(ab);
            foreach (var ab in open)
            {
                var cell = Rect("Gift", row);
                Fixed(cell.gameObject, 30, 30);
                Img(cell, "Ring", BookArt.Circle, Ink);
                var ic = Img(cell, "Icon", AbilityIcons.For(ab.Id, ab.Munin), Color.white);
                Stretch(ic.rectTransform, Vector2.zero, Vector2.one, new Vector2(1, 1), new Vector2(-1, -1));
                ic.preserveAspect = true;
                // Each lambda captures its own ab from the foreach. Clicking any gift calls
                // Show(1) regardless of which gift it is.
                Tip(cell.gameObject, () => GiftTip(ab));
                Clickable(cell.gameObject, () => Show(1));

                // The icon is at full opacity when RavenSkills.Dot returns 1, and dimmed to 45%
                // otherwise. The null check is Unity's destroyed-object test, so the action does
                // nothing once the icon is gone.
                Action shade = () => { if (ic != null) ic.color = new Color(1, 1, 1, ab.Passive || RavenSkills.Dot(ab) == 1 ? 1f : .45f); };
                shade(); Live.Add(shade);
            }
            // With no open gifts, an italic placeholder is shown instead, and the refresh below
            // leaves the count empty.
            if (open.Count == 0)
                T(row, Lang.T("ще жодного"), 14, InkSoft, F.Italic);
            Spring(row);
            var ready = T(row, "", 14, Good, F.Body, TextAlignmentOptions.MidlineRight);
            ready.textWrappingMode = TextWrappingModes.NoWrap;
            Action refresh = () =>
            {
                if (ready == null) return;
                // n counts the open gifts whose Dot is 1, the same test that lights an icon in
                // shade. The number shown therefore matches the lit icons.
                int n = 0; foreach (var ab in open) if (RavenSkills.Dot(ab) == 1) n++;
                ready.text = open.Count == 0 ? "" : Lang.N(n, "");
            };
            refresh(); Live.Add(refresh);
        }

        private static void RuneDivider(Transform col)
        {
            var row = Rect("Runes", col);
            HBox(row, 10, TextAnchor.MiddleCenter, 0, 0, 4);
            var l1 = Img(row, "Line", BookArt.Fade(true), new Color(.227f, .141f, .078f, 0.5f));
            // Fixed must leave a LayoutElement on the object, or GetComponent returns null here.
            // Both lines have flexible width 1, so they split the width left over around the runes
            // equally.
            Fixed(l1.gameObject, -1, 1); l1.gameObject.GetComponent<LayoutElement>().flexibleWidth = 1;
            var r = T(row, "ᛟᛞᚬ᛫ᚭ᛫ᛟᛞᚬ", 15, new Color(.478f, .353f, .196f, 0.7f), F.Rune, TextAlignmentOptions.Center);
            r.characterSpacing = 40; r.textWrappingMode = TextWrappingModes.NoWrap;
            var l2 = Img(row, "Line", BookArt.Fade(false), new Color(.227f, .141f, .078f, 0.5f));
            Fixed(l2.gameObject, -1, 1); l2.gameObject.GetComponent<LayoutElement>().flexibleWidth = 1;
        }

        private static void DashedLine(Transform col)
        {
            var d = Img(col, "Dashes", BookArt.Dash(true), new Color(.227f, .141f, .078f, 0.45f));
            // A tiled dash sprite repeats across the width instead of stretching, and its height
            // is held at 4.
            d.type = Image.Type.Tiled;
            Fixed(d.gameObject, -1, 4);
        }

        private static string TrustTip(bool m, ItemDrop.ItemData item)
        {
            int lv = Trust.Level(item);
            // The name comes from RavenNameGen(m), the trust level from the item, and the upper
            // bound from Trust.MaxLevel.
            return Lang.F("<b><color={0}>Довіра {1}</color></b> · рівень {2} із {3}\n\nРосте, коли годуєш голодного ворона (улюблена їжа — удвічі), коли питаєш його думку (ви ж розмовляєте, до 10 на день) і коли ви разом живете — у мирі й у бою. Коли шкала повна, проведи ритуал біля Жертовних каменів — ворон перейде на новий рівень: більше сили, сильніші дари, нове вбрання.\n\nТане, коли ти гинеш, знімаєш ворона з плеча чи він голодує (ситість 0).",
                GoldHex, Plugin.RavenNameGen(m), lv, Trust.MaxLevel);
        }

        private static void Meter(Transform parent, string label, Func<string> tip, Func<string> numbers,
            Func<float> value, string brush, string key = null)
        {
            var box = Rect("Meter", parent);
            VBox(box, 3, TextAnchor.UpperLeft);

            var head = Rect("Head", box);
            HBox(head, 6, TextAnchor.MiddleLeft);
            var lbl = T(head, "<b>" + label + "</b>", 15, GoldInk, F.Body);
            lbl.textWrappingMode = TextWrappingModes.NoWrap;
            if (tip != null) Tip(lbl.gameObject, tip);
            Spring(head);
            // numbers() is called once for the starting text. The action added to Live calls it
            // again on every refresh.
            var num = T(head, numbers(), 15, Ink, F.Body, TextAlignmentOptions.MidlineRight);
            num.textWrappingMode = TextWrappingModes.NoWrap;
            Live.Add(() => { if (num != null) num.text = numbers(); });

            // Meter bars always use a 7-unit-tall zone, an 11-unit stroke and no sprite delegate,
            // so their brush never changes after build.
            BrushBar(box, value, brush, 7f, 11f, null, key);
        }

        private static BookBar BrushBar(Transform parent, Func<float> value, string brush, float height, float stroke, Func<Sprite> strokeNow, string key = null)
        {
            var ln = Rect("Bar", parent);
            Fixed(ln.gameObject, -1, height);
            // The track line is anchored across the bottom edge, 2 units high and moved down by 1,
            // so it straddles the bar's base.
            var line = Img(ln, "Line", BookArt.Picture("track-line"), Color.white);
            line.rectTransform.anchorMin = new Vector2(0, 0); line.rectTransform.anchorMax = new Vector2(1, 0);
            line.rectTransform.pivot = new Vector2(.5f, 0);
            line.rectTransform.sizeDelta = new Vector2(0, 2);
            line.rectTransform.anchoredPosition = new Vector2(0, -1);

            // The stroke starts 2 units left of and 3 units below the zone's bottom-left corner,
            // sitting over the track line.
            return Stroke(ln, value, brush, stroke, new Vector2(-2, -3), strokeNow, key);
        }

        private static BookBar Stroke(RectTransform zone, Func<float> value, string brush, float stroke, Vector2 at, Func<Sprite> strokeNow, string key = null)
        {
            var sh = Rect("Stroke", zone);
            // The fill is anchored at the bottom-left and starts with zero width. Its height is
            // the stroke thickness.
            sh.anchorMin = sh.anchorMax = sh.pivot = new Vector2(0, 0);
            sh.anchoredPosition = at;
            sh.sizeDelta = new Vector2(0, stroke);
            var st = sh.gameObject.AddComponent<Image>();
            st.sprite = BookArt.Brush(brush);
            st.type = Image.Type.Sliced;
            // The multiplier scales the sliced brush as if it were drawn 28 units tall. A stroke
            // of 11 gives about 2.55, and a stroke of 10 gives 2.8. Thinner strokes get a larger
            // multiplier and so narrower caps.
            st.pixelsPerUnitMultiplier = 28 / stroke;
            // The stroke takes no raycasts, so tooltips on the zones below it still receive the
            // pointer.
            st.raycastTarget = false;

            var bar = zone.gameObject.AddComponent<BookBar>();
            bar.Value = value; bar.Fill = sh; bar.FillImage = st; bar.Stroke = strokeNow;
            // All fields, including AtOnce copied from _barsAtOnce, are set before Resume is
            // called.
            bar.Key = key; bar.AtOnce = _barsAtOnce; bar.Resume();
            return bar;
        }

        private static string BarKey(bool munin, string what) =>
            _tab + ":" + (munin ? "m" : "h") + ":" + what;

        private static void SatietyGauge(Transform parent, bool m, ItemDrop.ItemData item)
        {
            var gauge = Rect("Satiety", parent);
            VBox(gauge, 3, TextAnchor.UpperLeft);
            var head = Rect("Head", gauge);
            HBox(head, 6, TextAnchor.MiddleLeft);
            var lbl = T(head, Lang.T("<b>Ситість</b>"), 15, GoldInk, F.Body);
            lbl.textWrappingMode = TextWrappingModes.NoWrap;
            Tip(lbl.gameObject, () => HungerTip(m, item));
            Spring(head);
            var num = T(head, "", 15, Ink, F.Body, TextAlignmentOptions.MidlineRight);
            num.textWrappingMode = TextWrappingModes.NoWrap;

            var sat = item;
            // Satiety runs from 0 to 100, and the bar takes 0 to 1. A value of 72 becomes 0.72.
            Func<float> value = () => Satiety.Value(sat) / 100f;
            // The brush is picked again from the current zone whenever the bar asks, so the stroke
            // changes look as satiety crosses a zone edge.
            Func<Sprite> curve = () => BookArt.Brush(ZoneBrush[Satiety.Zone(sat)]);

            var ln = Rect("Bar", gauge);
            Fixed(ln.gameObject, -1, 30);
            var track = Rect("Track", ln);
            track.anchorMin = new Vector2(0, 1); track.anchorMax = new Vector2(1, 1);
            track.pivot = new Vector2(.5f, 1);
            track.sizeDelta = new Vector2(0, 12); track.anchoredPosition = new Vector2(0, -1);

            // Four track segments run between ZoneEdges[z] and ZoneEdges[z + 1], given as
            // percentages, so ZoneEdges needs at least five entries. Inner edges are inset by 1.5
            // to leave a gap. The outer ends stay flush.
            for (int z = 0; z < 4; z++)
            {
                var zn = Img(track, "Zone", BookArt.Round(2.0f, false), A(C(ZoneTrack[z]), 0.55f));
                zn.type = Image.Type.Sliced;
                zn.rectTransform.anchorMin = new Vector2(ZoneEdges[z] / 100, .5f);
                zn.rectTransform.anchorMax = new Vector2(ZoneEdges[z + 1] / 100, .5f);
                zn.rectTransform.offsetMin = new Vector2(z == 0 ? 0 : 1.5f, -3);
                zn.rectTransform.offsetMax = new Vector2(z == 3 ? 0 : -1.5f, 3);
                zn.raycastTarget = true;
                // zz is declared inside the loop so each tooltip keeps its own zone instead of the
                // shared loop variable. The segments map to zones 1 through 4, and zone 0 has no
                // segment of its own.
                int zz = z == 0 ? 1 : z + 1;
                Tip(zn.gameObject, () => "<b><color=" + Satiety.ZoneHex[zz] + ">" + Satiety.ZoneWords[zz] + "</color></b>\n" + Satiety.ZoneText(zz));
            }
            // The first brush comes from the zone at build time. The curve delegate then keeps it
            // current.
            Stroke(track, value, ZoneBrush[Satiety.Zone(item)], 10,
                new Vector2(-2, 1), curve, BarKey(m, Lang.T("Ситість")));

            var mark = Img(ln, "Mark", BookArt.Marker, A(Ink, .92f));
            // The track spans 0 to 100 across the full width, so an anchor of 0.15 places the
            // marker at satiety 15. That value also appears in the label and tooltip, so all three
            // must change together.
            mark.rectTransform.anchorMin = mark.rectTransform.anchorMax = new Vector2(.15f, 1);
            mark.rectTransform.pivot = new Vector2(.5f, 1);
            mark.rectTransform.sizeDelta = new Vector2(8, 24);
            mark.rectTransform.anchoredPosition = new Vector2(0, 6);
            var lim = T(ln, RavenAbilities.R(15f), 13, Brown, F.Body, TextAlignmentOptions.Top);
            lim.rectTransform.anchorMin = lim.rectTransform.anchorMax = new Vector2(.15f, 1);
            lim.rectTransform.pivot = new Vector2(.5f, 1);
            lim.rectTransform.sizeDelta = new Vector2(40, 16);
            lim.rectTransform.anchoredPosition = new Vector2(0, -17);
            Tip(mark.gameObject, () => Lang.F("<b>{0}</b> — нижче ворон голодний і не виконує наказів.", RavenAbilities.R(15)));

            var foot = Rect("Foot", gauge);
            HBox(foot, 10, TextAnchor.MiddleLeft);
            Fixed(foot.gameObject, -1, 20);
            var fav = Shrink(T(foot, "", 14, InkSoft, F.Italic), 11);
            fav.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1;
            Tip(fav.gameObject, () => Satiety.FavLine(item, m));
            var feed = T(foot, Lang.T("<b>Чим нагодувати</b>"), 14, GoldInk, F.Body, TextAlignmentOptions.MidlineRight);
            feed.textWrappingMode = TextWrappingModes.NoWrap;
            // The tooltip adds the FeedWhyNot reason when there is one, and otherwise a click
            // hint. It appends the food icons built by FoodMenuIcons.
            TipIcons(feed.gameObject, () => FoodMenuTip(m, item) + "\n\n" + (FeedWhyNot(m, item) ?? Lang.F("<color={0}>Клік — вибрати їжу з сумки.</color>", GoldHex)),
                () => FoodMenuIcons(m, item));
            var feedAt = new[] { feed.rectTransform };
            Clickable(feed.gameObject, () =>
            {
                // The reason is checked again at click time, not reused from build time. A blocked
                // click shows the reason with Tell, and an allowed one opens the picker at the
                // feed label.
                var why = FeedWhyNot(m, item);
                if (why != null) Tell(why);
                else FeedPicker(feedAt[0], m);
            });

            Action refresh = () =>
            {
                if (num == null) return;
                float v = Satiety.Value(item);
                // This is the float overload of Zone, applied to the value just read. For 72.6 the
                // text ends in "73 / 100".
                int z = Satiety.Zone(v);
                num.text = "<b><color=" + ZoneInk[z] + ">" + Lang.UpperFirst(Satiety.ZoneWords[z]) + " · " + Mathf.RoundToInt(v) + " / 100</color></b>";
                float boost = Strike.FedLeft(item);
                // While a feeding boost lasts, the footer shows the strike bonus and the time
                // left. Otherwise it shows FavLine with every tag removed by the non-greedy
                // pattern, so "<b>x</b>" becomes "x". A null FavLine becomes empty.
                fav.text = boost > 0f
                    ? Lang.F("<color={0}>удар +{1}% · ще {2}</color>", "#2f5a2a", RavenAbilities.R(Strike.FedPct), RavenAbilities.Clock(boost))
                    : System.Text.RegularExpressions.Regex.Replace(Satiety.FavLine(item, m) ?? "", "<.*?>", "");
            };
            refresh(); Live.Add(refresh);
        }

        private static string HungerTip(bool m, ItemDrop.ItemData item)
        {
            string name = Plugin.RavenName(m);
            // item may be null. In that case the current-value clause and the per-item numbers are
            // left out. The daily decay shown is PerDay times Norov.SatietyMul, and the quirk note
            // appears only when that multiplier is below 1.
            string tip = Lang.F("<b><color={0}>Ситість</color></b>\n\n{1} має ситість від 0 до 100{2}. Вона тане сама (≈{3} за ігровий день{4}) і від кожного дару ({5}% його ціни в силі). Годувати можна скільки завгодно, аж до 100.\n", GoldHex, name,
                item != null ? Lang.F(", зараз <color={0}>{1} — {2}</color>", Satiety.ZoneHexOf(item), Mathf.RoundToInt(Satiety.Value(item)), Satiety.ZoneWord(item)) : "",
                RavenAbilities.R(Satiety.PerDay * Norov.SatietyMul(item)), Norov.SatietyMul(item) < 1f ? Lang.T(", з хистом «Невибагливий»") : "", RavenAbilities.R(Satiety.GiftShare * 100f));
            // Кожна зона відразу з тим, що від неї буде.
            for (int z = 0; z <= 4; z++)
                tip += "\n• <color=" + Satiety.ZoneHex[z] + ">" + Satiety.ZoneText(z) + "</color>";
            // The level-based food rule comes from Trust when there is an item, and from fixed
            // text when there is not. The "left today" clause appears only when Trust.Need is
            // above 0. The hunger threshold of 40 is written here and again in FoodMenuTip.
            tip += Lang.F("\n\n<b>Їжа.</b> Що далі від дому здобута, то ситніша: від +15 (Луки) до +35 (Попелясті землі). Раціон залежить від довіри: {0}. Клас — біом походження: від 1 (Луки) до 5 (Попелясті землі). Нижчий або вищий клас ворон відмовиться їсти; їжа не витратиться. Довіру дає лише та частина їжі, що вгамовує справжній голод (нижче {1}); ситому — нуль. За день з їжі — не більше {2} довіри{3}. Нагодований ворон ще й {4} хв б'є на {5}% сильніше.",
                item != null ? Trust.FoodRuleText(Trust.Level(item)) : Lang.T("1–2-й рівні — класи 1–3, 3–5-й — 2–4, 6–7-й — 2–5"),
                RavenAbilities.R(40), RavenAbilities.R(Trust.FoodDailyCap),
                item != null && Trust.Need(item) > 0f ? Lang.F(" (сьогодні лишилось {0})", RavenAbilities.R(Trust.FoodLeftToday(item))) : "",
                RavenAbilities.R(Strike.FedMinutes), RavenAbilities.R(Strike.FedPct));
            // The favourite-food satiety multiplier is taken from Satiety.FavFillMul. The trust
            // and boost multipliers are written only as words in the text.
            tip += Lang.F("\n\n<b>Улюблена їжа</b> — своя в кожного ворона і спершу прихована. Він натякає на неї, коли просить їсти; а нагодуєш нею — і дізнаєшся напевно. Ситить у {0} раза більше, довіри вдвічі більше, бонус до удару вдвічі довший.", Satiety.Num(Satiety.FavFillMul));
            return tip;
        }

        private static string FoodMenuTip(bool m, ItemDrop.ItemData item)
        {
            var edible = Trust.EdibleFoods(m, item);
            int fussy = 0;
            // fussy counts foods the raven could eat by class but that Quirks marks as disliked.
            // It adds a red penalty line under the header.
            foreach (var f in Trust.Foods(m))
                if (Trust.CanEat(item, f) && Quirks.Dislikes(item, f.Prefab)) fussy++;
            string head = Lang.F("<b><color={0}>Чим годувати {1}</color></b> · {2}{3}", GoldHex, Plugin.RavenNameGen(m), Trust.FoodRuleText(Trust.Level(item)),
                fussy > 0 ? Lang.F("\n<color={0}>Перебірливий: −{1}</color>", QuirkHex, Lang.N(fussy, "")) : "");
            // When nothing is edible, only the header and a short line are returned.
            if (edible.Count == 0) return Lang.F("{0}\n\nЗараз нічого не їсть.", head);
            var names = new List<string>();
            // A known favourite gets a star. Each entry shows its fill rounded, so 14.6 shows as
            // "+15".
            foreach (var f in edible)
                names.Add((Satiety.KnownFav(item, f.Prefab) ? "<color=#E6C77C>★</color> " : "") + f.Name + " <color=#E6C77C>+" + Mathf.RoundToInt(f.Fill) + "</color>");
            string fav = Satiety.FavLine(item, m);
            return Lang.F("{0}\n\n{1}{2}\n\n<color={3}>Іконки: яскраві — є в сумці. Число — скільки ситості дає. Клас їжі — біом (1 Луки … 5 Попелясті землі); інший клас ворон не візьме. Довіру їжа дає лише голодному (ситість нижче {4}).</color>",
                head, string.Join("  ·  ", names.ToArray()), fav.Length > 0 ? "\n\n" + fav : "", GreyHex, RavenAbilities.R(40));
        }

        /// <summary>Значки біля виноски — іконки їжі, яку ворон їсть.</summary>
        private static List<RavenBookHover.Icon> FoodMenuIcons(bool m, ItemDrop.ItemData item)
        {
            var icons = new List<RavenBookHover.Icon>();
            var player = Player.m_localPlayer;
            var edible = Trust.EdibleFoods(m, item);
            // Icons are ordered by food class and then by points, both ascending.
            edible.Sort((a, b) => a.Class != b.Class ? a.Class.CompareTo(b.Class) : a.Points.CompareTo(b.Points));
            foreach (var f in edible)
            {
                var spr = ItemIcon(f.Prefab);
                // Foods without an item icon are left out of the icons but still listed in the
                // tooltip text.
                if (spr == null) continue;
                icons.Add(new RavenBookHover.Icon
                {
                    Sprite = spr,
                    Lit = player != null && Trust.Have(player, f.Prefab) > 0,
                    Star = Satiety.KnownFav(item, f.Prefab)
                });
            }
            return icons;
        }

        /// <summary>Чому «нагодувати» зараз неможливо, або null, коли можна відкрити меню. Одна відповідь і для напису, і для виклику.</summary>
        private static string FeedWhyNot(bool m, ItemDrop.ItemData item)
        {
            // The checks run in a fixed order, and the first failure wins. A raven that is sulking
            // and also full reports sulking.
            var player = Player.m_localPlayer;
            if (player == null || item == null) return Lang.T("Нема кого годувати.");
            string sulk = Quirks.Sulk(player, m);
            if (sulk != null) return Lang.F("{0}: навіть їсти не хоче.", sulk);
            if (Trust.Away(item)) return Lang.F("{0} {1} — нагодуєш, коли повернеться.", Plugin.RavenName(m), Trust.AwayWord(m, item));
            string out_;
            if (RavenSkills.OffShoulder(player, m, out out_))
                return Lang.F("{0} зараз {1} — нагодуєш, коли повернеться.", Plugin.RavenName(m), out_);
            // Anything from 99.5 up counts as full. That matches the gauge, which rounds such
            // values to 100.
            if (Satiety.Value(item) >= 99.5f) return Lang.T("Ситий по самий дзьоб — більше не влізе.");
            // Feeding needs at least one item in the bag that Satiety.Best accepts for this
            // raven's worn item.
            if (BestFood(player, m) == null) return Lang.T("У сумці нема нічого, що він їсть.");
            return null;
        }

        private static Trust.Food BestFood(Player p, bool m) => Satiety.Best(p, m, Trust.Worn(m));
    }
}
