/*
 * Builds parts of the raven book's character page with Unity UI and TextMeshPro: the name heading
 * with a framed initial and optional nickname, the portrait, a one-line status, the grid of nature
 * traits plus a habit card, the row of gift icons, rune dividers, and several tooltip texts. Each
 * builder adds child RectTransforms under a given parent through shared helpers (Rect, T, Img,
 * Box, Fixed, Tip) and lets layout groups place them. Text that depends on game state is mostly
 * built lazily inside tooltip lambdas. The gift row registers actions in Live that repaint
 * cooldown fill and the ready count, and each action also runs once immediately. Positions that
 * depend on text are computed only after ForceMeshUpdate, so TextMeshPro bounds and baselines are
 * current.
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
        private static string PerksTip()
        {
            // GoldHex fills both the {0} and {1} placeholders, so the title and both highlighted
            // phrases share one colour.
            return Lang.F("<b><color={0}>Благо й тягар</color></b>\n\nКожен ворон при покупці отримує одне випадкове благо (тобі на користь) і один тягар (тобі на шкоду). Що пасує його норову, випадає частіше. Зрідка благо буває <color={1}>золотим</color> — сильнішим за звичайні. Не подобається, що випало? <color={1}>Камінь долі</color> (у Хальдора) перекине їх наново — тоді зміниться й тягар.", GoldHex, GoldHex);
        }
        /// <summary>
        /// Lays out the name row by hand rather than through a layout group: the first letter is
        /// enlarged 1.7 times inside a framed box, the remaining letters sit on the same baseline
        /// to its right, and an optional nickname follows. The running width x ends up as the row's
        /// fixed width.
        /// </summary>
        private static void Name(Transform parent, bool m, float size, Nicks.Nick nick = null)
        {
            string nm = Plugin.RavenName(m);
            RectTransform line = Rect("Name", parent);
            // An empty or one-letter name skips the framed initial and becomes a single plain
            // label; Substring(0, 1) below would throw on an empty string.
            if (nm.Length < 2)
            {
                HBox(line, 0f, TextAnchor.LowerLeft);
                TMP_Text t = T(line, nm, size, BookArt.RavenInk(m), F.Head, TextAlignmentOptions.TopLeft);
                t.textWrappingMode = TextWrappingModes.NoWrap;
                return;
            }
            // Перша буква рамкою, що влягає рівно щодо контуру літери.
            RectTransform frame = Rect("Initial", line);
            // Zero anchors and pivot make anchoredPosition an offset from the row's bottom-left
            // corner, which the same setup on the rest and nickname labels relies on.
            frame.anchorMin = frame.anchorMax = frame.pivot = Vector2.zero;
            Box(frame, 4f, new Color(0.66f, 0.52f, 0.23f, 0.12f), new Color(0.66f, 0.52f, 0.23f, 0.6f), 1.5f);
            TMP_Text box = T(frame, nm.Substring(0, 1), size * 1.7f, BookArt.Initial, F.Head, TextAlignmentOptions.Center);
            box.textWrappingMode = TextWrappingModes.NoWrap;
            // Pads the initial by 6 on each side, 4 above and 1.5 below, and returns the height of
            // the letter's baseline above the frame's bottom edge.
            float ink = FitAround(frame, box, 6f, 4f, 1.5f);
            TMP_Text rest = T(line, nm.Substring(1), size, BookArt.RavenInk(m), F.Head, TextAlignmentOptions.BottomLeft);
            rest.textWrappingMode = TextWrappingModes.NoWrap;
            RectTransform rr = rest.rectTransform;
            rr.anchorMin = rr.anchorMax = rr.pivot = Vector2.zero;
            // Width is the preferred width rounded up plus 4 units of slack; height is 1.6 times
            // the font size so descenders are not clipped.
            rr.sizeDelta = new Vector2(Mathf.Ceil(rest.GetPreferredValues().x) + 4f, size * 1.6f);
            rest.ForceMeshUpdate();
            // After the forced mesh update, the first line's baseline gives the baseline height
            // inside the label; 0.3 times the size is the fallback when no line was laid out.
            float descent = rest.textInfo != null && rest.textInfo.lineCount > 0
                            ? rest.textInfo.lineInfo[0].baseline : size * 0.3f;
            // Setting y to ink minus the label's own baseline puts both baselines at one height:
            // with ink 20 and a baseline of 8, the label sits at y 12 and its baseline lands at
            // 20.
            rr.anchoredPosition = new Vector2(frame.sizeDelta.x + 2f, ink - descent);
            float x = frame.sizeDelta.x + 2f + rr.sizeDelta.x;
            if (nick != null)
            {
                // The nickname uses half the name size, rounded, in italics, coloured from the
                // nick's kind at 75% alpha.
                TMP_Text nt = T(line, nick.Name, Mathf.Round(size * 0.50f),
                                A(C(Nicks.PaperHex(nick.K)), 0.75f), F.Italic, TextAlignmentOptions.BottomLeft);
                nt.textWrappingMode = TextWrappingModes.NoWrap;
                RectTransform nr = nt.rectTransform;
                nr.anchorMin = nr.anchorMax = nr.pivot = Vector2.zero;
                nr.sizeDelta = new Vector2(Mathf.Ceil(nt.GetPreferredValues().x) + 4f, size);
                nt.ForceMeshUpdate();
                float ndescent = nt.textInfo != null && nt.textInfo.lineCount > 0
                                 ? nt.textInfo.lineInfo[0].baseline : size * 0.2f;
                // The nickname starts AlertCorner after the rest of the name and is
                // baseline-aligned the same way, with 0.2 times the size as the fallback.
                nr.anchoredPosition = new Vector2(x + AlertCorner, ink - ndescent);
                x += AlertCorner + nr.sizeDelta.x;
                Nicks.Nick n = nick;
                // The tooltip text is produced only when the tip is shown, so it reflects the
                // Trust state at that moment.
                Tip(nt.gameObject, () => NickTip(n, true, false, m, Trust.Worn(m)));
            }
            // The row is as wide as everything placed and as tall as the initial's frame.
            Fixed(line.gameObject, x, frame.sizeDelta.y);
        }

        /// <summary>
        /// Uses the same padding above and below the glyph.
        /// </summary>
        private static float FitAround(RectTransform frame, TMP_Text letter, float side, float over)
            => FitAround(frame, letter, side, over, over);
        /// <summary>
        /// Centres the letter on its drawn glyph rather than its text box, sizes the frame to the
        /// glyph plus padding, and returns the baseline's height above the frame bottom for
        /// aligning neighbouring text.
        /// </summary>
        private static float FitAround(RectTransform frame, TMP_Text letter, float side, float over, float under)
        {
            RectTransform lx = letter.rectTransform;
            lx.anchorMin = lx.anchorMax = lx.pivot = new Vector2(0.5f, 0.5f);
            // A square twice the font size lets a single glyph lay out without wrapping before it
            // is measured.
            lx.sizeDelta = new Vector2(letter.fontSize * 2f, letter.fontSize * 2f);
            letter.ForceMeshUpdate();
            Bounds glyph = letter.textBounds;
            // Real glyph bounds are used only when both sides exceed 0.5; a glyph with empty
            // bounds falls back to preferred size and gets no centring offset.
            Vector2 ext = glyph.size.x > 0.5f && glyph.size.y > 0.5f ? new Vector2(glyph.size.x, glyph.size.y) : letter.GetPreferredValues();
            Vector2 mid = glyph.size.x > 0.5f && glyph.size.y > 0.5f
                          ? new Vector2(glyph.center.x, glyph.center.y) : Vector2.zero;
            // With unequal padding the glyph centre must sit below or above the frame centre: over
            // 4 and under 1.5 give a shift of -1.25, moving the letter down.
            float shift = (under - over) / 2f;
            lx.anchoredPosition = -mid + new Vector2(0f, shift);
            // For example, a 20 by 28 glyph with side 6, over 4 and under 1.5 gives a 32 by 34
            // frame, since 33.5 rounds up.
            Vector2 size = new Vector2(Mathf.Ceil(ext.x + side * 2f), Mathf.Ceil(ext.y + over + under));
            frame.sizeDelta = size;
            Fixed(frame.gameObject, size.x, size.y);
            float baseline = letter.textInfo != null && letter.textInfo.lineCount > 0
                             ? letter.textInfo.lineInfo[0].baseline : glyph.min.y;
            // The baseline is in the letter's local space, centred on the frame and offset by -mid
            // plus shift; adding half the frame height converts it to a height above the frame
            // bottom.
            return baseline - mid.y + shift + size.y / 2f;
        }
        /// <summary>
        /// Checks run in priority order and the first match wins: stranger, inactive, on a perch
        /// spot, perched, away, hungry, attacking, following an order, off the shoulder through a
        /// skill, off through a perk, and finally on the shoulder. bad is true only for stranger,
        /// inactive, away and hungry.
        /// </summary>
        private static string StateLine(Player player, bool m, ItemDrop.ItemData item, out bool bad)
        {
            bad = false;
            // If no owner name is available, a generic localized word is shown instead.
            if (Trust.Stranger(item, player)) { bad = true; return Lang.F("● чужий — власник {0}", Trust.OwnerName(item) ?? Lang.T("інший")); }
            if (!Trust.Active(item))    { bad = true; return Lang.T("● спить · довіра 0"); }
            if (Perches.OnSpot(item))   return "● " + Perches.SpotWord(player, m);
            if (Perches.On(item))       return Lang.F("● сидить {0} · {1}", Perches.OnWord(item), Perches.DayText(item));
            // An absence with the reason "post" shows only the away word, without the time until
            // return.
            if (Trust.Away(item))       { bad = true; if (Trust.AwayWhy(item) == "post") return "● " + Trust.AwayWord(m, item); return Lang.F("● {0} — повернеться за ~{1}", Trust.AwayWord(m, item), RavenAbilities.Span(Trust.AwayLeft(item))); }
            int zz = Satiety.Zone(item);
            // Satiety zones 0 and 1 both mean orders are refused; the zone also indexes ZoneWords.
            if (zz <= 1)                { bad = true; return Lang.F("● {0} — накази не виконує", Satiety.ZoneWords[zz]); }
            if (player != null && Strike.Busy(player, m)) return Lang.T("● в атаці");
            int o = Orders.Of(player, m);
            // An order is shown only when its index is a valid slot in Orders.Names; zero or
            // out-of-range values fall through to the next checks.
            if (o != 0 && o > 0 && o < Orders.Names.Length) return Lang.F("● виконує «{0}»", Orders.Names[o]);
            if (RavenSkills.OffShoulder(player, m, out string slept)) return "● " + slept;
            string off = Perks.OffWord(player, m);
            if (off != null)
                return "● " + off;
            return Lang.T("● на плечі");
        }
        /// <summary>
        /// Stacks concentric circles in a square of size plus GiftGap: the outer ring, a light band
        /// inset 1, a dark rim inset 4, and the raven picture inset 6. The picture falls back to
        /// the item icon when there is no portrait sprite, and the raven Image is returned to the
        /// caller.
        /// </summary>
        private static Image Portrait(Transform parent, bool m, float size)
        {
            RectTransform wrap = Rect("Portrait", parent);
            Fixed(wrap.gameObject, size + GiftGap, size + GiftGap);
            Img(wrap, "Ring", BookArt.Circle, Ink);
            Image hankie = Img(wrap, "Band", BookArt.Circle, C("#d8c497"));
            Stretch(hankie.rectTransform, Vector2.zero, Vector2.one, new Vector2(1f, 1f), new Vector2(-1f, -1f));
            Image rim = Img(wrap, "Inner", BookArt.Circle, Ink);
            Stretch(rim.rectTransform, Vector2.zero, Vector2.one, new Vector2(4f, 4f), new Vector2(-4f, -4f));
            Image img = Img(wrap, "Raven", BookArt.Portrait(m) ?? RavenItem.Icon(m), Color.white);
            Stretch(img.rectTransform, Vector2.zero, Vector2.one, new Vector2(6f, 6f), new Vector2(-6f, -6f));
            // A negative x scale mirrors the picture horizontally for this raven.
            if (m) img.rectTransform.localScale = new Vector3(-1f, 1f, 1f);
            return img;
        }
        // ---------- норов ----------
        private static void NatureGrid(Transform col, bool m, ItemDrop.ItemData item)
        {
            // A two-column grid of 238 by 40 cells holds character, knack and quirk cards in that
            // order, then the habit card.
            RectTransform grid = Rect("Nature", col);
            GridLayoutGroup g = grid.gameObject.AddComponent<GridLayoutGroup>();
            g.cellSize = new Vector2(Mathf.Floor(238f), 40f);
            g.spacing = new Vector2(8f, 6f);
            g.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            g.constraintCount = 2;
            Fixed(grid.gameObject, -1f, RowNext);
            Norov.Character ch = Norov.CharOf(item);
            Norov.Knack kn = Norov.KnackOf(item);
            Norov.Quirk q = Norov.QuirkOf(item);
            // If any of the three traits is missing, three placeholder cards without icon or
            // tooltip are shown, but the habit card is still added.
            if (ch == null || kn == null || q == null)
            {
                for (int i = 0; i < 3; i++) Trait(grid, i, null, "<i>" + Lang.T("після покупки") + "</i>", null);
                HabitCard(grid, item);
                return;
            }
            ItemDrop.ItemData it = item;
            bool heWhispers = RavenVoice.Available;
            // The voice suffix on the card is decided once, at build time, while the tooltip
            // rechecks RavenVoice.Available each time it is shown.
            Trait(grid, 0, ch.Id, ch.Name + (heWhispers ? " <size=72%><color=#8A7A62>· " + Lang.T("голос") + "</color></size>" : ""), () => Norov.CharTip(it)
                  + (RavenVoice.Available ? "\n\n" + Lang.T("Говорить уголос — голосом свого характеру.") : "") + ArmTricksTip(it, m));
            Look breed = Breeds.Of(item);
            // The knack card gets a gold frame when the item has a breed, and its tooltip appends
            // the breed text only when Breeds.Tip returns one.
            Trait(grid, 1, kn.Id, kn.Name(m), () => { string b = Breeds.Tip(it); return Norov.KnackTip(it, m) + (b != null ? "\n\n" + b : ""); }, breed != null);
            // A sulk marker in BadHex is appended while Quirks.SulkLeft is above zero.
            Trait(grid, 2, q.Id, q.Name + (Quirks.SulkLeft(item) > 0f ? Lang.F(" <color={0}>(ображений)</color>", BadHex) : ""), () => Norov.QuirkTip(it, m));
            HabitCard(grid, item);
        }
        private static string ArmTricksTip(ItemDrop.ItemData item, bool m)
        {
            string at = ArmTricks.Known(item, m);
            // Returns an empty string when no arm tricks are known, so appending it to a tooltip
            // changes nothing.
            return at == null ? "" : "\n\n" + Lang.F("<b>На руці:</b> {0}.", at);
        }
        /// <summary>
        /// Evaluated on every access and indexed by the trait kind, 0 to 2, in Trait.
        /// </summary>
        private static string[] TraitCaption { get { return Lang.Arr(TraitCaptionSrc); } }

        /// <summary>
        /// The card colour comes from TraitInk[kind]; a gold card uses BreedGold for both fill and
        /// frame, otherwise the frame is transparent. The emblem is the Norov icon when the id and
        /// sprite exist, otherwise a drawn TraitMark.
        /// </summary>
        private static RectTransform Trait(RectTransform parent, int kind, string id, string name, Func<string> tip, bool gold = false)
        {
            Color ink = TraitInk[kind];
            RectTransform card = TraitCard(parent, ink, gold ? A(BreedGold, 0.2f) : A(TraitFill, 0.45f),
                gold ? A(BreedGold, 0.85f) : new Color(0f, 0f, 0f, 0f), false);
            RectTransform mark = Rect("Mark", card);
            Fixed(mark.gameObject, 24f, 24f);
            Sprite emblem = id != null ? Norov.Icon(id) : null;
            if (emblem != null)
            {
                Image img = Img(mark, "Icon", emblem, UnityEngine.Color.white);
                img.preserveAspect = true;
            }
            else TraitMark(mark, kind, ink);
            TraitWords(card, TraitCaption[kind], "<b>" + name + "</b>", ink);
            if (tip != null) Tip(card.gameObject, tip);
            return card;
        }

        /// <summary>
        /// Makes a framed card with an accent stripe on its left and a horizontal layout for its
        /// contents; a dashed card gets dashed top, bottom and right edges in half-alpha ink.
        /// </summary>
        private static RectTransform TraitCard(RectTransform parent, UnityEngine.Color ink,
                                               UnityEngine.Color fill, UnityEngine.Color frame, bool dashed)
        {
            RectTransform card = Rect("Trait", parent);
            Box(card, 3f, fill, frame, 1.5f);
            if (dashed)
            {
                Color di = A(ink, 0.5f);
                DashEdge(card, true, new Vector2(0f, 1f), new Vector2(1f, 1f), di);
                DashEdge(card, true, new Vector2(0f, 0f), new Vector2(1f, 0f), di);
                DashEdge(card, false, new Vector2(1f, 0f), new Vector2(1f, 1f), di);
            }
            Image stripe = Img(card, "Stripe", BookArt.Stripe, ink);
            stripe.type = Image.Type.Sliced;
            // ignoreLayout keeps the stripe out of the card's horizontal layout, so it does not
            // take a slot before the mark and words.
            stripe.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            stripe.rectTransform.anchorMin = new Vector2(0f, 0f);
            stripe.rectTransform.anchorMax = new Vector2(0f, 1f);
            stripe.rectTransform.pivot = new Vector2(0f, 0.5f);
            // The stripe spans the full height and runs from 1 unit left of the edge to 4 units
            // inside it.
            stripe.rectTransform.offsetMin = new Vector2(-1f, 0f);
            stripe.rectTransform.offsetMax = new Vector2(1f + 3f, 0f);
            HBox(card, 8f, TextAnchor.MiddleLeft, BadgeCols, 8, 2, 2);
            return card;
        }
        private static void DashEdge(RectTransform card, bool across, Vector2 min, Vector2 max, UnityEngine.Color c)
        {
            // across selects a horizontal dash sprite; otherwise the dash runs vertically.
            Image d = Img(card, "Dash", BookArt.Dash(across), c);
            d.type = Image.Type.Tiled;
            // A multiplier of 2 draws each tile at half its normal size, so the dashes repeat more
            // densely.
            d.pixelsPerUnitMultiplier = 2f;
            d.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            d.rectTransform.anchorMin = min; d.rectTransform.anchorMax = max;
            // Each dash line is 2 units thick around its edge; horizontal lines begin 3 units in
            // from the left.
            d.rectTransform.offsetMin = across ? new Vector2(3f, -1f) : new Vector2(-1f, 0f);
            d.rectTransform.offsetMax = across ? new Vector2(0f, 1f) : new Vector2(1f, 0f);
        }
        private static RectTransform TraitWords(RectTransform card, string caption, string name, UnityEngine.Color ink)
        {
            RectTransform words = Rect("Words", card);
            VBox(words, 0f, TextAnchor.MiddleLeft);
            // A flexible width of 1 with zero minimum and preferred width makes the words take
            // only the space left over by the mark and notches.
            LayoutElement le = words.gameObject.AddComponent<LayoutElement>();
            le.flexibleWidth = 1f;
            le.minWidth = 0f;
            le.preferredWidth = 0f;
            Shrink(T(words, caption, 11f, TraitCap, F.Body, TextAlignmentOptions.TopLeft), AlertCorner);
            Shrink(T(words, name, TalkHang, ink, F.Body, TextAlignmentOptions.TopLeft), 11f);
            return words;
        }
        /// <summary>
        /// Shows one round icon for each gift of this raven that is not paired, not a stub,
        /// unlocked and not passive, in book order, followed by a spring and a clickable ready
        /// counter.
        /// </summary>
        private static void GiftsRow(Transform col, bool m)
        {
            RectTransform grid = Rect("Gifts", col);
            HBox(grid, 6f, TextAnchor.MiddleLeft);
            Fixed(grid.gameObject, -1f, 36f);
            TMP_Text head = T(grid, Lang.T("Дари"), 15f, Brown, F.Body, TextAlignmentOptions.MidlineLeft);
            Fixed(head.gameObject, 52f, -1f);
            var open = new List<RavenAbility>();
            foreach (RavenAbility r in BookOrder())
                if (r.Munin == m && !r.Pair && !RavenAbilities.Stub(r) && RavenAbilities.Unlocked(r) && !r.Passive) open.Add(r);
            // Icons shrink to share 336 units: 8 gifts give floor(42) - 6 = 36, capped at CDot;
            // Max(1, ...) avoids dividing by zero when there are none.
            float dotSize = Mathf.Min(CDot, Mathf.Floor(336f / Mathf.Max(1, open.Count)) - 6f);
            foreach (RavenAbility r in open)
            {
                RavenAbility dr = r;
                RectTransform cell = Rect("Gift", grid);
                Fixed(cell.gameObject, dotSize, dotSize);
                Img(cell, "Ring", BookArt.Circle, Ink);
                Image ic = Img(cell, "Icon", AbilityIcons.For(r.Id, r.Munin), Color.white);
                Stretch(ic.rectTransform, Vector2.zero, Vector2.one, new Vector2(1f, 1f), new Vector2(-1f, -1f));
                ic.preserveAspect = true;
                int tierGift = GiftUp.Level(r.Id);
                // A dark radial overlay filled clockwise from the top shows how much of the
                // cooldown remains.
                Image cool = Img(cell, "Cool", BookArt.Circle, new Color(0.08f, 0.055f, 0.04f, 0.6f));
                Stretch(cool.rectTransform, Vector2.zero, Vector2.one, new Vector2(2f, 2f), new Vector2(-2f, -2f));
                cool.type = Image.Type.Filled;
                cool.fillMethod = Image.FillMethod.Radial360;
                cool.fillOrigin = (int)Image.Origin360.Top;
                cool.fillClockwise = true;
                // A gold badge marks a gift whose upgrade level is above zero, on the side chosen
                // by which raven this is.
                if (tierGift > 0) GoldBadge(cell, dotSize, m ? -1 : 1, tierGift);
                Tip(cell.gameObject, () => GiftTip(dr));
                Clickable(cell.gameObject, () => Show(1));
                Action paint = () =>
                {
                    // A destroyed Unity object compares equal to null, so the repaint stops doing
                    // anything once the page is gone.
                    if (ic == null) return;
                    bool isReady = RavenSkills.Dot(dr) == 1;
                    ic.color = isReady ? Color.white : new Color(0.70f, 0.67f, 0.62f, 0.55f);
                    float left = RavenSkills.LeftOf(dr.Id);
                    // The fill is the remaining time over the full cooldown: 30 seconds left of
                    // 120 gives 0.25; Max(1, ...) guards a zero cooldown.
                    cool.fillAmount = left > 0f ? Mathf.Clamp01(left / Mathf.Max(1f, RavenSkills.CooldownSeconds(dr.Id))) : 0f;
                };
                // The paint runs once now so the first frame is correct, then is registered for
                // later repaints.
                paint();
                Live.Add(paint);
            }
            if (open.Count == 0)
            {
                T(grid, Lang.T("ще жодного"), TalkHang, InkSoft, F.Italic, TextAlignmentOptions.MidlineLeft);
            }
            Spring(grid);
            TMP_Text ready = T(grid, "", TalkHang, InkSoft, F.Body, TextAlignmentOptions.MidlineRight);
            ready.textWrappingMode = TextWrappingModes.NoWrap;
            Action count = () =>
            {
                if (ready == null) return;
                int up = 0;
                foreach (RavenAbility r in open) if (RavenSkills.Dot(r) == 1) up++;
                // The counter counts gifts whose dot state is 1 and stays blank when there are no
                // gifts.
                ready.text = open.Count == 0 ? "" : Lang.N(up, "") + " ›";
            };
            count();
            Live.Add(count);
            // The counter opens page 1 only when there is at least one gift.
            if (open.Count > 0) Clickable(ready.gameObject, () => Show(1));
        }
        private static void RuneDivider(Transform col, bool small = false)
        {
            RectTransform row = Rect("Runes", col);
            // The small divider uses a GiftGap gap, 70 units of side padding and a fixed height;
            // the large one uses an AlertCorner gap and 4 units on the third padding argument.
            HBox(row, small ? GiftGap : AlertCorner, TextAnchor.MiddleCenter,
                 small ? 70 : 0, small ? 70 : 0, small ? 0 : 4, 0);
            if (small) Fixed(row.gameObject, -1f, TalkHang);
            Image left = Img(row, "Line", BookArt.Fade(true), new Color(0.227f, 0.141f, 0.078f, 0.5f));
            Fixed(left.gameObject, -1f, 1f);
            // Both fading lines have flexible width 1, so they share the row equally around the
            // rune.
            left.GetComponent<LayoutElement>().flexibleWidth = 1f;
            TMP_Text rune = T(row, small ? "ᚷ" : "ᚷ", small ? 13f : 15f,
                              new Color(0.478f, 0.353f, 0.196f, 0.7f), F.Rune, TextAlignmentOptions.Center);
            rune.characterSpacing = small ? 30f : 40f;
            rune.textWrappingMode = TextWrappingModes.NoWrap;
            Image right = Img(row, "Line", BookArt.Fade(false), new Color(0.227f, 0.141f, 0.078f, 0.5f));
            Fixed(right.gameObject, -1f, 1f);
            right.GetComponent<LayoutElement>().flexibleWidth = 1f;
        }
        /// <summary>
        /// Shows one of three states: established habits, strongest first; a habit still forming
        /// while fewer than MaxOn exist; or none yet. Colour, fill, dashed edges, the icon glyph
        /// and the notch count all follow that state.
        /// </summary>
        private static void HabitCard(RectTransform grid, ItemDrop.ItemData item)
        {
            ItemDrop.ItemData it = item;
            // Habits are read only for an active item that already has a character; otherwise the
            // list stays empty.
            bool growing = item != null && Trust.Active(item) && Norov.CharOf(item) != null;
            var ones = growing ? Habits.Now(item) : new List<Habits.Def>();
            // Sorting by descending lean puts the strongest habit at ones[0], which the caption
            // and notches show.
            ones.Sort((a, b) => Habits.LeanOf(it, b.Id).CompareTo(Habits.LeanOf(it, a.Id)));
            Habits.Def rising = growing && ones.Count < Habits.MaxOn ? Habits.Rising(item) : null;
            bool has = ones.Count > 0, forming = !has && rising != null;
            Color leaf = has ? C(HabitHex) : forming ? C(HabitRisingHex) : TraitCap;
            // Only a card without an established habit gets dashed edges.
            RectTransform card = TraitCard(grid, leaf, has ? A(TraitFill, 0.45f)
                                                  : forming ? A(TraitFill, 0.25f) : new Color(0f, 0f, 0f, 0f),
                                                  new Color(0f, 0f, 0f, 0f), !has);
            RectTransform mark = Rect("Mark", card);
            Fixed(mark.gameObject, 24f, 24f);
            Img(mark, "Ring", BookArt.Circle, leaf);
            Image paper = Img(mark, "Paper", BookArt.Circle, C("#efe2c2"));
            Stretch(paper.rectTransform, Vector2.zero, Vector2.one, new Vector2(1.5f, 1.5f), new Vector2(-1.5f, -1.5f));
            TMP_Text runeK = T(mark, has || forming ? "ᛃ" : "?", has || forming ? 15f : BoardDown,
                               leaf, has || forming ? F.Rune : F.Head, TextAlignmentOptions.Center);
            Stretch(runeK.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            string cap = has ? Lang.T("Звичка") : forming ? Lang.T("Звичка · назріває") : Lang.T("Звичка");
            string who = has ? "<b>" + ones[0].Name + "</b>" : forming ? "<b><i>" + rising.Name + "</i></b>" : "<b><i>" + Lang.T("ще не набув") + "</i></b>";
            TraitWords(card, cap, who, leaf);
            if (has || forming)
            {
                // An established habit shows 3 notches filled by DotsOf, a forming one 4 filled by
                // BarOf; with 2 dots out of 3, two notches use the leaf colour and one is faint
                // brown.
                int dots = has ? Habits.DotsOf(item, ones[0].Id) : Habits.BarOf(item, rising.Id), full = has ? 3 : 4;
                RectTransform row = Rect("Notches", card);
                HBox(row, 3f, TextAnchor.MiddleCenter);
                for (int d = 0; d < full; d++)
                {
                    RectTransform mk = Rect("Notch", row);
                    Fixed(mk.gameObject, 3f, 14f);
                    Image img = mk.gameObject.AddComponent<Image>();
                    img.sprite = BookArt.RoundFine(1.5f);
                    img.type = Image.Type.Sliced;
                    img.color = d < dots ? leaf : A(Brown, 0.2f);
                    img.raycastTarget = false;
                    mk.localRotation = Quaternion.Euler(0f, 0f, -12f);
                }
            }
            // The badge counts the habits beyond the one shown: with 3 habits it reads +2.
            if (ones.Count > 1)
            {
                RectTransform badge = Rect("More", card);
                Fixed(badge.gameObject, 24f, 16f);
                Box(badge, 8f, C("#C9A24A"), new Color(0f, 0f, 0f, 0f), 0f);
                TMP_Text more = T(badge, "<b>+" + (ones.Count - 1) + "</b>", 11f, C("#2A1E14"),
                                  F.Body, TextAlignmentOptions.Center);
                Stretch(more.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            }
            Tip(card.gameObject, () =>
            {
                // With no habit and none forming, the tip explains habits; otherwise it lists
                // every established habit, then the forming one.
                if (!has && !forming) return Habits.Explain(it);
                var parts = new List<string>();
                foreach (Habits.Def d in ones) parts.Add(Habits.Tip(it, d, true, "#2f5a2a", BadHex));
                if (rising != null) parts.Add(Habits.Tip(it, rising, false, "#2f5a2a", BadHex));
                return string.Join("\n\n", parts.ToArray());
            });
        }
        /// <summary>
        /// Draws a fallback emblem: a ring with a paper centre, then a rotated square for kind 0, a
        /// plus sign for kind 1, or a single horizontal bar for any other kind.
        /// </summary>
        private static void TraitMark(RectTransform mark, int kind, UnityEngine.Color ink)
        {
            Img(mark, "Ring", BookArt.Circle, ink);
            Image paper = Img(mark, "Paper", BookArt.Circle, C("#efe2c2"));
            Stretch(paper.rectTransform, Vector2.zero, Vector2.one, new Vector2(1.5f, 1.5f), new Vector2(-1.5f, -1.5f));
            if (kind == 0)
            {
                Image ring = Img(mark, "Diamond", null, ink);
                ring.rectTransform.anchorMin = ring.rectTransform.anchorMax = ring.rectTransform.pivot = new Vector2(0.5f, 0.5f);
                ring.rectTransform.sizeDelta = new Vector2(8.5f, 8.5f);
                ring.rectTransform.anchoredPosition = Vector2.zero;
                ring.rectTransform.localRotation = Quaternion.Euler(0f, 0f, 45f);
                return;
            }
            Image bar = Img(mark, "Across", null, ink);
            bar.rectTransform.anchorMin = bar.rectTransform.anchorMax = bar.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            bar.rectTransform.sizeDelta = new Vector2(10.5f, 2f);
            bar.rectTransform.anchoredPosition = Vector2.zero;
            if (kind != 1) return;
            Image up = Img(mark, "Up", null, ink);
            up.rectTransform.anchorMin = up.rectTransform.anchorMax = up.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            up.rectTransform.sizeDelta = new Vector2(2f, 10.5f);
            up.rectTransform.anchoredPosition = Vector2.zero;
        }

        // ---------- контроль і дані ----------
        private static string TrustTip(bool m, ItemDrop.ItemData item)
        {
            // The level and Trust.MaxLevel fill the heading, and the name from Plugin.RavenNameGen
            // is placed in the title.
            int lv = Trust.Level(item);
            return Lang.F("<b><color={0}>Довіра {1}</color></b> · рівень {2} із {3}\n\nРосте, коли годуєш голодного ворона (улюблена їжа — удвічі), коли питаєш його думку (ви ж розмовляєте, до 10 на день) і коли ви разом живете — у мирі й у бою. Коли шкала повна, проведи ритуал біля Жертовних каменів — ворон перейде на новий рівень: більше сили, сильніші дари, нове вбрання.\n\nТане, коли ти гинеш, знімаєш ворона з плеча чи він голодує (ситість 0).", GoldHex, Plugin.RavenNameGen(m), lv, Trust.MaxLevel);
        }
    }
}
